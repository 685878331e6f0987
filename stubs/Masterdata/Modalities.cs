// Stand-in for the maker's Masterdata module: modalities (with their group, room and branch), their
// performer and procedure schedules, and the change events it publishes; read from the in-memory
// seed ("modalities", "modalityPerformerSchedules", "modalityProcedureSchedules").
using FluentResults;
using Melteria.Masterdata.Common;
using Melteria.Shared.Common;
using Melteria.Stubs;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Masterdata.Modality
{
    public class ModalityDto
    {
        public Guid Id { get; set; }
        public Guid? TenantId { get; set; }
        public string Name { get; set; }
        public string AEtitle { get; set; }
        public LookupDto Group { get; set; }
        public LookupDto Room { get; set; }
        public LookupDto Branch { get; set; }
        public bool IsScheduleActive { get; set; }
        public bool AllowMixedScheduleReservation { get; set; }
        public decimal PatientMaxWeight { get; set; }
        public decimal PatientMaxWaistSize { get; set; }
    }

    public class ModalityGetListDto : PagedAndSortedResultRequestDto
    {
        public Guid? RoomId { get; set; }
        public Guid? BranchId { get; set; }
    }

    public interface IModalityAppService : IApplicationService
    {
        Task<ResultDto<ModalityDto>> GetAsync(Guid id);

        Task<ResultDto<PagedResultDto<ModalityDto>>> GetListAsync(ModalityGetListDto input);

        Task<ResultDto<List<ModalityDto>>> GetListByModalityGroupAsync(List<Guid> modalityGroupIds);
    }

    public class ModalityAppService : ApplicationService, IModalityAppService
    {
        private readonly SeedStore _store;

        public ModalityAppService(SeedStore store)
        {
            _store = store;
        }

        private List<ModalityDto> Modalities => _store.List<ModalityDto>("modalities");

        public Task<ResultDto<ModalityDto>> GetAsync(Guid id)
        {
            return SeedStore.Found(Modalities.FirstOrDefault(m => m.Id == id), $"Modality {id} not found");
        }

        public Task<ResultDto<PagedResultDto<ModalityDto>>> GetListAsync(ModalityGetListDto input)
        {
            var page = Modalities
                .Where(m => !input.RoomId.HasValue || m.Room?.Id == input.RoomId)
                .Where(m => !input.BranchId.HasValue || m.Branch?.Id == input.BranchId)
                .OrderBy(m => m.Name)
                .ToPage(input);
            return Task.FromResult(Result.Ok(page).ToResultDto());
        }

        /// <summary>
        /// The modalities of the given groups; an empty list gives every modality.
        /// </summary>
        public Task<ResultDto<List<ModalityDto>>> GetListByModalityGroupAsync(List<Guid> modalityGroupIds)
        {
            var modalities = Modalities
                .Where(m => modalityGroupIds == null || modalityGroupIds.Count == 0 || (m.Group != null && modalityGroupIds.Contains(m.Group.Id)))
                .OrderBy(m => m.Name)
                .ToList();
            return Task.FromResult(Result.Ok(modalities).ToResultDto());
        }
    }

    public class ModalityChangedDistributedEto
    {
        public Guid? TenantId { get; set; }
        public Guid ModalityId { get; set; }
    }

    /// <summary>
    /// A performer or procedure schedule of the modality changed.
    /// </summary>
    public class ModalityScheduleChangedDistributedEto
    {
        public Guid? TenantId { get; set; }
        public Guid ModalityId { get; set; }
    }
}

namespace Melteria.Masterdata.ModalityPerformerSchedule
{
    /// <summary>
    /// Day follows DayOfWeek (Sunday 0); the window is [Start, End).
    /// </summary>
    public class ModalityPerformerScheduleDto
    {
        public Guid Id { get; set; }
        public Guid ModalityId { get; set; }
        public Guid PerformingPhysicianId { get; set; }
        public string PerformerName { get; set; }
        public byte Day { get; set; }
        public TimeSpan Start { get; set; }
        public TimeSpan End { get; set; }
        public int MaxCapacityPerDay { get; set; }
    }

    public class ModalityPerformerScheduleGetListDto : PagedAndSortedResultRequestDto
    {
        public Guid? ModalityId { get; set; }
    }

    public interface IModalityPerformerScheduleAppService : IApplicationService
    {
        Task<ResultDto<PagedResultDto<ModalityPerformerScheduleDto>>> GetListAsync(ModalityPerformerScheduleGetListDto input);
    }

    public class ModalityPerformerScheduleAppService : ApplicationService, IModalityPerformerScheduleAppService
    {
        private readonly SeedStore _store;

        public ModalityPerformerScheduleAppService(SeedStore store)
        {
            _store = store;
        }

        public Task<ResultDto<PagedResultDto<ModalityPerformerScheduleDto>>> GetListAsync(ModalityPerformerScheduleGetListDto input)
        {
            var page = _store.List<ModalityPerformerScheduleDto>("modalityPerformerSchedules")
                .Where(s => !input.ModalityId.HasValue || s.ModalityId == input.ModalityId)
                .OrderBy(s => s.Day).ThenBy(s => s.Start)
                .ToPage(input);
            return Task.FromResult(Result.Ok(page).ToResultDto());
        }
    }
}

namespace Melteria.Masterdata.ModalityProcedureSchedule
{
    /// <summary>
    /// Day follows DayOfWeek (Sunday 0); the window is [Start, End).
    /// </summary>
    public class ModalityProcedureScheduleDto
    {
        public Guid Id { get; set; }
        public Guid ModalityId { get; set; }
        public Guid ServiceId { get; set; }
        public string ServiceName { get; set; }
        public byte Day { get; set; }
        public TimeSpan Start { get; set; }
        public TimeSpan End { get; set; }
        public int MaxCapacityPerHour { get; set; }
    }

    public class ModalityProcedureScheduleGetListDto : PagedAndSortedResultRequestDto
    {
        public Guid? ModalityId { get; set; }
    }

    public interface IModalityProcedureScheduleAppService : IApplicationService
    {
        Task<ResultDto<PagedResultDto<ModalityProcedureScheduleDto>>> GetListAsync(ModalityProcedureScheduleGetListDto input);
    }

    public class ModalityProcedureScheduleAppService : ApplicationService, IModalityProcedureScheduleAppService
    {
        private readonly SeedStore _store;

        public ModalityProcedureScheduleAppService(SeedStore store)
        {
            _store = store;
        }

        public Task<ResultDto<PagedResultDto<ModalityProcedureScheduleDto>>> GetListAsync(ModalityProcedureScheduleGetListDto input)
        {
            var page = _store.List<ModalityProcedureScheduleDto>("modalityProcedureSchedules")
                .Where(s => !input.ModalityId.HasValue || s.ModalityId == input.ModalityId)
                .OrderBy(s => s.Day).ThenBy(s => s.Start)
                .ToPage(input);
            return Task.FromResult(Result.Ok(page).ToResultDto());
        }
    }
}
