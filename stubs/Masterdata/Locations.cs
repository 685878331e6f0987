// Stand-in for the maker's Masterdata module: branches, rooms, tenants and local users, read from
// the in-memory seed ("branches", "rooms", "tenants", "localUsers").
using FluentResults;
using Melteria.Masterdata.Common;
using Melteria.Shared.Common;
using Melteria.Stubs;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;

namespace Melteria.Masterdata.Common
{
    /// <summary>
    /// The id and name of a related masterdata record (a modality's room, a room's branch...).
    /// </summary>
    public class LookupDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Day follows DayOfWeek (Sunday 0); Start and End are "HH:mm".
    /// </summary>
    public class WorkingTimeDto
    {
        public byte Day { get; set; }
        public string Start { get; set; }
        public string End { get; set; }
    }

    internal static class WorkingTimes
    {
        /// <summary>
        /// Whether a window covers the time of day; an end at or before the start runs past
        /// midnight.
        /// </summary>
        public static bool Covers(IEnumerable<WorkingTimeDto> times, DateTime at)
        {
            var time = at.TimeOfDay;
            var day = (byte)at.DayOfWeek;
            var previousDay = (byte)(((int)at.DayOfWeek + 6) % 7);
            foreach (var wt in times ?? Enumerable.Empty<WorkingTimeDto>())
            {
                var start = TimeSpan.Parse(wt.Start);
                var end = TimeSpan.Parse(wt.End);
                if (end > start)
                {
                    if (wt.Day == day && start <= time && time < end) return true;
                }
                else if ((wt.Day == day && time >= start) || (wt.Day == previousDay && time < end))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

namespace Melteria.Masterdata.Branch
{
    public class BranchWorkingTimeDto : WorkingTimeDto
    {
    }

    public class MapsLocationDto
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class BranchDto
    {
        public Guid Id { get; set; }
        public Guid? TenantId { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public MapsLocationDto MapsLocation { get; set; }
        public List<BranchWorkingTimeDto> WorkingTimes { get; set; } = new();
    }

    /// <summary>
    /// Whole hours of the opening span; an end at or before the start runs past midnight.
    /// </summary>
    public class BranchWorkingHoursDto
    {
        public int StartHour { get; set; }
        public int EndHour { get; set; }
    }

    public interface IBranchAppService : IApplicationService
    {
        Task<ResultDto<BranchDto>> GetAsync(Guid id);

        Task<ResultDto<List<BranchDto>>> GetListByIdsAsync(List<Guid> ids);

        Task<Result<BranchWorkingHoursDto>> GetBranchAndRoomWorkingHoursForDayAsync(Guid branchId, List<Guid> roomIds);
    }

    public class BranchAppService : ApplicationService, IBranchAppService
    {
        private readonly SeedStore _store;

        public BranchAppService(SeedStore store)
        {
            _store = store;
        }

        private List<BranchDto> Branches => _store.List<BranchDto>("branches");

        public Task<ResultDto<BranchDto>> GetAsync(Guid id)
        {
            return SeedStore.Found(Branches.FirstOrDefault(b => b.Id == id), $"Branch {id} not found");
        }

        public Task<ResultDto<List<BranchDto>>> GetListByIdsAsync(List<Guid> ids)
        {
            return Task.FromResult(Result.Ok(Branches.Where(b => ids.Contains(b.Id)).ToList()).ToResultDto());
        }

        /// <summary>
        /// The opening span of today (clinic clock) over the branch and the given rooms: the
        /// earliest start and the latest end among their windows for today's weekday.
        /// </summary>
        public Task<Result<BranchWorkingHoursDto>> GetBranchAndRoomWorkingHoursForDayAsync(Guid branchId, List<Guid> roomIds)
        {
            var branch = Branches.FirstOrDefault(b => b.Id == branchId);
            if (branch == null)
            {
                return Task.FromResult(Result.Fail<BranchWorkingHoursDto>($"Branch {branchId} not found"));
            }

            var day = (byte)Clock.Now.DayOfWeek;
            var rooms = _store.List<Room.RoomDto>("rooms").Where(r => roomIds.Contains(r.Id) && r.Branch?.Id == branchId);
            var windows = branch.WorkingTimes.Cast<WorkingTimeDto>()
                .Concat(rooms.SelectMany(r => r.WorkingTimes))
                .Where(w => w.Day == day)
                .Select(w => (Start: TimeSpan.Parse(w.Start), End: TimeSpan.Parse(w.End)))
                .ToList();
            if (windows.Count == 0)
            {
                return Task.FromResult(Result.Fail<BranchWorkingHoursDto>($"Branch {branch.Name} is closed today"));
            }

            // A window past midnight ends the span on its end hour the next day.
            var overnight = windows.Where(w => w.End <= w.Start).ToList();
            var lastEnd = overnight.Count > 0 ? overnight.Max(w => w.End) : windows.Max(w => w.End);
            var endHour = lastEnd.Minutes == 0 && lastEnd.Hours > 0 ? lastEnd.Hours - 1 : lastEnd.Hours;
            return Task.FromResult(Result.Ok(new BranchWorkingHoursDto
            {
                StartHour = windows.Min(w => w.Start).Hours,
                EndHour = endHour
            }));
        }
    }
}

namespace Melteria.Masterdata.Room
{
    public class RoomWorkingTimeDto : WorkingTimeDto
    {
    }

    public class RoomDto
    {
        public Guid Id { get; set; }
        public Guid? TenantId { get; set; }
        public string Name { get; set; }
        public LookupDto Branch { get; set; }
        public int MaxCapcityPerHour { get; set; }
        public bool AllowOverBooking { get; set; }
        public int? OverBookingNumber { get; set; }
        public decimal? TargetCash { get; set; }
        public decimal? TargetInsurance { get; set; }
        public List<RoomWorkingTimeDto> WorkingTimes { get; set; } = new();
    }

    public interface IRoomAppService : IApplicationService
    {
        Task<ResultDto<RoomDto>> GetAsync(Guid id);

        Task<ResultDto<List<RoomDto>>> GetByIdsAsync(List<Guid> ids);

        Task<ResultDto<List<RoomDto>>> GetBranchesRoomsAsync(List<Guid> branchIds);

        Task<ResultDto<bool>> HasAnyOpenRoomsInBranchesAsync(Dictionary<Guid, List<Guid>> branchRooms, DateTime date);
    }

    public class RoomAppService : ApplicationService, IRoomAppService
    {
        private readonly SeedStore _store;

        public RoomAppService(SeedStore store)
        {
            _store = store;
        }

        private List<RoomDto> Rooms => _store.List<RoomDto>("rooms");

        public Task<ResultDto<RoomDto>> GetAsync(Guid id)
        {
            return SeedStore.Found(Rooms.FirstOrDefault(r => r.Id == id), $"Room {id} not found");
        }

        public Task<ResultDto<List<RoomDto>>> GetByIdsAsync(List<Guid> ids)
        {
            return Task.FromResult(Result.Ok(Rooms.Where(r => ids.Contains(r.Id)).ToList()).ToResultDto());
        }

        /// <summary>Rooms of the listed branches; a null or empty list means every branch (the dashboards send it so).</summary>
        public Task<ResultDto<List<RoomDto>>> GetBranchesRoomsAsync(List<Guid> branchIds)
        {
            var all = branchIds == null || branchIds.Count == 0;
            return Task.FromResult(Result.Ok(Rooms.Where(r => r.Branch != null && (all || branchIds.Contains(r.Branch.Id))).ToList()).ToResultDto());
        }

        /// <summary>
        /// True when one of the listed rooms of a branch is open at the date and time: by its own
        /// working times, or by its branch's when the room has none; else a failure naming the branches.
        /// </summary>
        public Task<ResultDto<bool>> HasAnyOpenRoomsInBranchesAsync(Dictionary<Guid, List<Guid>> branchRooms, DateTime date)
        {
            var branches = _store.List<Branch.BranchDto>("branches");
            foreach (var (branchId, roomIds) in branchRooms)
            {
                var branch = branches.FirstOrDefault(b => b.Id == branchId);
                foreach (var room in Rooms.Where(r => roomIds.Contains(r.Id)))
                {
                    var times = room.WorkingTimes.Count > 0
                        ? room.WorkingTimes.Cast<WorkingTimeDto>()
                        : branch?.WorkingTimes ?? Enumerable.Empty<WorkingTimeDto>();
                    if (WorkingTimes.Covers(times, date))
                    {
                        return Task.FromResult(Result.Ok(true).ToResultDto());
                    }
                }
            }
            var closed = string.Join(", ", branchRooms.Keys.Select(id => branches.FirstOrDefault(b => b.Id == id)?.Name ?? id.ToString()));
            return Task.FromResult(Result.Fail<bool>($"No listed room of {closed} is open at {date:yyyy-MM-dd HH:mm}.").ToResultDto());
        }
    }
}

namespace Melteria.Masterdata.Tenant
{
    public class TenantLookupDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public interface ITenantLookupAppService : IApplicationService
    {
        Task<TenantLookupDto> FindAsync(Guid id);
    }

    public class TenantLookupAppService : ApplicationService, ITenantLookupAppService
    {
        private readonly SeedStore _store;

        public TenantLookupAppService(SeedStore store)
        {
            _store = store;
        }

        public Task<TenantLookupDto> FindAsync(Guid id)
        {
            return Task.FromResult(_store.List<TenantLookupDto>("tenants").FirstOrDefault(t => t.Id == id));
        }
    }
}

namespace Melteria.Masterdata.LocalUser
{
    public class LocalUserDto
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public bool IsMedicalStaff { get; set; }
    }

    public class LocalUserGetListDto : PagedAndSortedResultRequestDto
    {
        public List<Guid> Ids { get; set; }
        public bool OnlyMedicalStaff { get; set; }
    }

    public interface ILocalUserLookupAppService : IApplicationService
    {
        Task<PagedResultDto<LocalUserDto>> GetLocalUsersListAsync(LocalUserGetListDto input);
    }

    public class LocalUserLookupAppService : ApplicationService, ILocalUserLookupAppService
    {
        private readonly SeedStore _store;

        public LocalUserLookupAppService(SeedStore store)
        {
            _store = store;
        }

        public Task<PagedResultDto<LocalUserDto>> GetLocalUsersListAsync(LocalUserGetListDto input)
        {
            var users = _store.List<LocalUserDto>("localUsers")
                .Where(u => input.Ids == null || input.Ids.Count == 0 || input.Ids.Contains(u.Id))
                .Where(u => !input.OnlyMedicalStaff || u.IsMedicalStaff)
                .OrderBy(u => u.Name);
            return Task.FromResult(users.ToPage(input));
        }
    }
}
