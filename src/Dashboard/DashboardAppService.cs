/*
 * Builds the dashboard's chart data from one day's orders and the masterdata for branches, rooms
 * and modalities. It produces revenue against cash and insurance targets per branch or per room,
 * booked services against capacity per modality, per-hour load per branch, and each room's
 * schedule windows for the weekday. Each public method loads masterdata through the app services
 * and returns the errors of the first failed load. It then pulls the day's orders through the
 * order manager's queryable and reduces them in private helpers. Every query against the order
 * manager uses the half-open window from the given date to one day later, and the class keeps no
 * state between calls beyond the injected services.
 */
using Melteria.Masterdata.Branch;
using Melteria.Masterdata.Modality;
using Melteria.Masterdata.Room;
using Melteria.Ris.Order;
using Melteria.Ris.OrderService;
using Melteria.Ris.Reservation;
using Melteria.Shared.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Melteria.Ris.Enums;
using Volo.Abp.Features;
using Melteria.Ris.Caching;
using FluentResults;


namespace Melteria.Ris.Dashboard
{
    /// <summary>
    /// Application service whose dependencies arrive through the primary constructor; the read-only
    /// fields below hold them for the methods.
    /// </summary>
    public class DashboardAppService(IModalityAppService modalityAppService,
        IRoomAppService roomAppService,
        IBranchAppService branchAppService,
        IOrderServiceManager orderServiceManager,
        IOrderManager orderManager,
        IReservationManager reservationManager,
        ICachedMasterdataService cachedMasterdata) : ApplicationService, IDashboardAppService
    {
        private readonly IModalityAppService ModalityAppService = modalityAppService;
        private readonly IRoomAppService RoomAppService = roomAppService;
        private readonly IBranchAppService BranchAppService = branchAppService;
        private readonly IOrderServiceManager OrderServiceManager = orderServiceManager;
        private readonly IOrderManager OrderManager = orderManager;
        private readonly IReservationManager ReservationManager = reservationManager;
        private readonly ICachedMasterdataService CachedMasterdata = cachedMasterdata;

        // Retrieves target lists (with targets and achieved amounts) by branches and date
        public async Task<ResultDto<List<TargetChartDto>>> GetTargetsListAsync(DateTime date, List<Guid> branchIds)
        {
            // Loads every room of the requested branches. These rooms supply both the grouping and
            // the targets, so a branch with no rooms yields no chart entry.
            var roomsResult = await RoomAppService.GetBranchesRoomsAsync(branchIds);
            if (roomsResult.IsFailed)
                return Result.Fail<List<TargetChartDto>>(roomsResult.Errors).ToResultDto();

            // Both lookups read the same day window. The first maps each branch to the ids of
            // services ordered that day. The second is every line item of that day's orders across
            // all branches, which is filtered per branch below.
            var branchServices = await GetBranchesOrderServices(date, branchIds);            
            var orderedServicesLineItems = await GetOrderServicesLineItemsAsync(date);

            // Rooms without a branch are dropped by the Where, so group.Key.Value is never read
            // from a null key.
            List<TargetChartDto> result = roomsResult.Value
                .GroupBy(r => r.Branch?.Id)
                .Where(g => g.Key.HasValue)
                .Select(group =>
                {
                    // Gather all OrderServices belonging to the actual rooms within this branch
                    List<Guid> branchServicesIds = branchServices
                        .Where(s => s.Key == group.Key.Value)
                        .SelectMany(s => s.Value)
                        .ToList();

                    // Keeps only line items whose ServiceId is in this branch's list, so amounts
                    // from other branches' services are excluded.
                    List<OrderServiceLineItem> branchServicesLineItems = [.. orderedServicesLineItems.Where(s => branchServicesIds.Contains(s.ServiceId))];
                    return GetTargetChartDto(branchServicesLineItems, group);                    

                })
                .ToList();
            
            return Result.Ok(result).ToResultDto();
        }

        // Retrieves utilization rates (appointments Vs max capacity) by modality and date
        public async Task<ResultDto<List<UtilizationChartDto>>> GetUtilizationListAsync(DateTime date, Guid modalityGroupId)
        {
            // Loads the modalities of the single group; each one becomes at most one chart row.
            var modalitiesResult = await ModalityAppService.GetListByModalityGroupAsync(new List<Guid> { modalityGroupId });
            if (modalitiesResult.IsFailed) return Result.Fail<List<UtilizationChartDto>>(modalitiesResult.Errors).ToResultDto();

            // Only modalities with a room contribute room ids, and Distinct keeps a room shared by
            // several modalities from being requested twice.
            var roomIds = modalitiesResult.Value.Where(m => m.Room != null).Select(m => m.Room.Id).Distinct().ToList();
            var roomsResult = await RoomAppService.GetByIdsAsync(roomIds);
            if (roomsResult.IsFailed) return Result.Fail<List<UtilizationChartDto>>(roomsResult.Errors).ToResultDto();

            // Branch ids come from every modality, including modalities without a room.
            var branchIds = modalitiesResult.Value.Select(m => m.Branch.Id).Distinct().ToList();
            var branchesResult = await BranchAppService.GetListByIdsAsync(branchIds);
            if (branchesResult.IsFailed) return Result.Fail<List<UtilizationChartDto>>(branchesResult.Errors).ToResultDto();

            // Ordered services are looked up for all modalities of the group, including those
            // later dropped for lacking a room or working hours.
            var orderedServices = await GetModalitiesOrderServices(date, modalitiesResult.Value.Select(s => s.Id).ToList());
            var utilitiesList = GetUtilizationChartDto(modalitiesResult.Value, roomsResult.Value, branchesResult.Value, orderedServices, date);
            return Result.Ok(utilitiesList).ToResultDto();
        }

        public async Task<ResultDto<List<UtilizationHeatMapChartDto>>> GetUtilizationHeatMapListAsync(GetHeatMapList input)
        {
            // Unlike the single-group chart, this takes a list of modality groups and an optional
            // branch filter.
            var modalitiesResult = await ModalityAppService.GetListByModalityGroupAsync(input.ModalityGroupIds);
            if (modalitiesResult.IsFailed) return Result.Fail<List<UtilizationHeatMapChartDto>>(modalitiesResult.Errors).ToResultDto();

            // WhereIf applies the branch filter only when BranchIds holds at least one id. When
            // BranchIds is null or empty, rooms of all branches are kept.
            var roomIds = modalitiesResult.Value
                .Where(m => m.Room != null)
                .WhereIf(input.BranchIds != null && input.BranchIds.Count > 0, r => input.BranchIds.Contains(r.Branch.Id))
                .Select(m => m.Room.Id).Distinct().ToList();

            var roomsResult = await RoomAppService.GetByIdsAsync(roomIds);
            if (roomsResult.IsFailed) return Result.Fail<List<UtilizationHeatMapChartDto>>(roomsResult.Errors).ToResultDto();

            // The orders are not narrowed by branch here. Per-branch counting happens in
            // GetHourSlotList, which matches each service's BranchId.
            var orders = await GetModalitiesOrders(input.Date, modalitiesResult.Value.Select(s => s.Id).ToList());
            var utilitiesList = await GetUtilizationHeatMapChartDto(roomsResult.Value, orders);
            return Result.Ok(utilitiesList).ToResultDto();
        }

        // Retrieves target lists (with targets and achieved amounts) by rooms and date
        public async Task<ResultDto<List<RoomTargetsDto>>> GetRoomTargetsListAsync(DateTime date, List<Guid> roomIds)
        {
            // Get Rooms entities
            var roomsResult = await RoomAppService.GetByIdsAsync(roomIds);
            if (roomsResult.IsFailed)
                return Result.Fail<List<RoomTargetsDto>>(roomsResult.Errors).ToResultDto();

            // Three reads feed the per-room rows: service ids per room from the day's orders,
            // reservation counts per room from the reservation manager, and every line item of the
            // day's orders.
            var roomsServices = await GetRoomsOrderServices(date, roomIds);
            var roomReservationCounts = await ReservationManager.GetRoomReservationsCountAsync(roomIds, date);
            var orderedServicesLineItems = await GetOrderServicesLineItemsAsync(date);

            var result = roomsResult.Value.Select(room =>
            {
                // A room with no ordered services or no reservations that day falls back to an
                // empty list and zero. It still gets a row, with zero achieved amounts.
                var roomServicesIds = roomsServices.Value.GetValueOrDefault(room.Id, []);
                var roomServicesLineItems = orderedServicesLineItems.Where(s => roomServicesIds.Contains(s.ServiceId)).ToList();
                var roomReservationsCount = roomReservationCounts.Value.GetValueOrDefault(room.Id, 0);
                return GetRoomTargetsDto(date, roomServicesLineItems, room, roomReservationsCount);
            })
            .ToList();

            return Result.Ok(result).ToResultDto();
        }

        /// <summary>
        /// Builds one entry per distinct room id. When scheduling applies to the room's modality,
        /// the entry also carries that weekday's performer and procedure windows.
        /// </summary>
        public async Task<ResultDto<List<RoomScheduleWindowsDto>>> GetRoomScheduleWindowsAsync(
            DateTime date,
            List<Guid> roomIds)
        {
            // DayOfWeek counts from Sunday as 0 to Saturday as 6, and schedule slots are matched
            // against this byte.
            var day = (byte)date.DayOfWeek;
            var result = new List<RoomScheduleWindowsDto>();

            // Per-tenant feature gate.
            var schedulingEnabled = await FeatureChecker.IsEnabledAsync("ModalityScheduling.Enable");

            // Distinct drops repeated room ids, so each room produces one entry.
            foreach (var roomId in roomIds.Distinct())
            {
                // A room without a modality is still added, with only RoomId filled and ModalityId
                // null.
                var modalityId = await ResolveModalityIdAsync(roomId);
                var dto = new RoomScheduleWindowsDto
                {
                    RoomId = roomId,
                    ModalityId = modalityId,
                };

                if (modalityId.HasValue)
                {
                    // Resolve the modality-level schedule gate + mixed flag from cache.
                    var modality = await CachedMasterdata.GetModalityAsync(modalityId.Value);
                    // Schedules count as active only when the tenant feature is on and the
                    // modality itself has scheduling active. AllowMixedScheduleReservation is
                    // copied either way.
                    dto.IsScheduleActive = schedulingEnabled && modality.IsScheduleActive;
                    dto.AllowMixedScheduleReservation = modality.AllowMixedScheduleReservation;

                    // Slots for other weekdays are dropped, and Start and End become hour-minute
                    // strings through ToHhMm.
                    if (dto.IsScheduleActive)
                    {
                        var performerSchedule = await CachedMasterdata.GetPerformerScheduleAsync(modalityId.Value);
                        dto.PerformerWindows = performerSchedule.Slots
                            .Where(s => s.Day == day)
                            .Select(s => new PerformerWindowDto
                            {
                                PerformingPhysicianId = s.PerformingPhysicianId,
                                PerformerName = s.PerformerName,
                                Start = ToHhMm(s.Start),
                                End = ToHhMm(s.End),
                                MaxCapacityPerDay = s.MaxCapacityPerDay,
                            })
                            .ToList();
                    }

                    // Procedure windows use the same gate and weekday filter as performer windows,
                    // but carry a capacity per hour instead of per day.
                    if (dto.IsScheduleActive)
                    {
                        var procSchedule = await CachedMasterdata.GetProcedureScheduleAsync(modalityId.Value);
                        dto.ProcedureWindows = procSchedule.Slots
                            .Where(s => s.Day == day)
                            .Select(s => new ProcedureWindowDto
                            {
                                ServiceId = s.ServiceId,
                                ServiceName = s.ServiceName,
                                Start = ToHhMm(s.Start),
                                End = ToHhMm(s.End),
                                MaxCapacityPerHour = s.MaxCapacityPerHour,
                            })
                            .ToList();
                    }
                }

                result.Add(dto);
            }

            return Result.Ok(result).ToResultDto();
        }

        /// <summary>
        /// Formats a TimeSpan as zero-padded hours and minutes, so 9:05 becomes 09:05. Hours come
        /// from TotalHours, so a span of 1 day 2 hours 30 minutes gives 26:30 rather than wrapping.
        /// </summary>
        private static string ToHhMm(TimeSpan t) => $"{(int)t.TotalHours:D2}:{t.Minutes:D2}";

        // Room-to-modality lookup via the masterdata AppService.
        private async Task<Guid?> ResolveModalityIdAsync(Guid roomId)
        {
            // Asks for a single modality filtered by room, so only the first one returned is used.
            // A null Value, null Items or an empty page gives null.
            var page = await ModalityAppService.GetListAsync(new ModalityGetListDto { RoomId = roomId, MaxResultCount = 1 });
            return page.Value?.Items?.FirstOrDefault()?.Id;
        }

        /// <summary>
        /// Returns the branch's working hours on the weekday of date. It returns 0 when there are
        /// no working times or none is set for that weekday.
        /// </summary>
        private decimal GetWorkingHoursForDate(List<BranchWorkingTimeDto> workingTimes, DateTime date)
        {
            if (workingTimes == null || !workingTimes.Any())
                return 0;

            byte dayOfWeek = (byte)date.DayOfWeek;
            var wt = workingTimes.FirstOrDefault(wt => wt.Day == dayOfWeek);
            if (wt == null)
                return 0;

            // Start and End are strings parsed as TimeSpan values such as 08:00, and
            // TimeSpan.Parse throws on a malformed string. Equal values give 0 hours, which
            // callers treat as a closed day.
            var start = TimeSpan.Parse(wt.Start);
            var end = TimeSpan.Parse(wt.End);
            // When the end is earlier than the start, the time runs past midnight and a day is
            // added to the end. For example, 20:00 to 04:00 is 8 hours.
            if (end < start)
            {
                end = end.Add(TimeSpan.FromDays(1));
            }
            decimal hours = (decimal)(end - start).TotalHours;
            return hours;
        }

        /// <summary>
        /// Orders are selected by OrderDate in the half-open window from date to date plus one day,
        /// so an order exactly at the next midnight belongs to the next day. The date is used as
        /// given, so a time of day on it moves the window's start.
        /// </summary>
        private async Task<Dictionary<Guid, List<Guid>>> GetBranchesOrderServices(DateTime date, List<Guid> branchIds)
        {
            DateTime startDate = date;
            DateTime endDate = startDate.AddDays(1);
            // The order ids are materialized first and then passed to the order service manager,
            // which maps each requested branch to the ids of services on those orders.
            List<Guid> ordersInDateRangeIds = (await OrderManager.GetQueryableAsync()).Value.Where(o => o.OrderDate >= startDate && o.OrderDate < endDate).Select(o => o.Id).ToList();
            var branchServices = (await OrderServiceManager.GetBranchOrderedServiceAsync(branchIds, ordersInDateRangeIds)).Value;
            return branchServices;
        }

        /// <summary>
        /// Uses the same day window as GetBranchesOrderServices but is keyed by room, and returns
        /// the Result so callers read its Value.
        /// </summary>
        private async Task<Result<Dictionary<Guid, List<Guid>>>> GetRoomsOrderServices(DateTime date, List<Guid> roomIds)
        {            
            DateTime startDate = date;
            DateTime endDate = startDate.AddDays(1);
            List<Guid> ordersInDateRangeIds = (await OrderManager.GetQueryableAsync()).Value.Where(o => o.OrderDate >= startDate && o.OrderDate < endDate).Select(o => o.Id).ToList();
            var roomServices = (await OrderServiceManager.GetRoomsOrderedServicesAsync(roomIds, ordersInDateRangeIds)).Value;
            return roomServices;
        }
        /// <summary>
        /// Uses the same day window and returns the ordered-service entities of those orders for
        /// the given modalities. The caller excludes cancelled ones when counting.
        /// </summary>
        private async Task<List<OrderServiceEntity>> GetModalitiesOrderServices(DateTime date, List<Guid> modalitiesIds)
        {
            DateTime startDate = date;
            DateTime endDate = startDate.AddDays(1);
            List<Guid> ordersInDateRangeIds = (await OrderManager.GetQueryableAsync()).Value.Where(o => o.OrderDate >= startDate && o.OrderDate < endDate).Select(o => o.Id).ToList();
            var orderedServices = (await OrderServiceManager.GetModalitiesOrderedServiceAsync(modalitiesIds, ordersInDateRangeIds)).Value;
            return orderedServices;
        }

        /// <summary>
        /// Returns the whole orders of the day that have at least one service in the given
        /// modalities. The hour of each order's OrderDate later places it in an hour slot.
        /// </summary>
        private async Task<List<OrderEntity>> GetModalitiesOrders(DateTime date, List<Guid> modalitiesIds)
        {
            DateTime startDate = date;
            DateTime endDate = startDate.AddDays(1);
            var ordersInDateRange = (await OrderManager.GetQueryableAsync()).Value.Where(o => o.OrderDate >= startDate && o.OrderDate < endDate && o.Services.Any(s => modalitiesIds.Contains(s.ModalityId))).ToList();
            return ordersInDateRange;
        }


        /// <summary>
        /// Collects the priced line items of every order in the day window, across all branches and
        /// rooms. Callers narrow them by service id.
        /// </summary>
        private async Task<List<OrderServiceLineItem>> GetOrderServicesLineItemsAsync(DateTime date)
        {            
            DateTime startDate = date;
            DateTime endDate = startDate.AddDays(1);

            var orderServiceLineItemsInDateRange = (await OrderManager.GetQueryableAsync()).Value
                .Where(o => o.OrderDate >= startDate && o.OrderDate < endDate)
                .SelectMany(o => o.OrderMoney.OrderServiceLineItems)
                .ToList();
            
            return orderServiceLineItemsInDateRange;
        }

        /// <summary>
        /// Achieved amounts are quantity times unit amount, summed over the line items and split
        /// into insurance and patient (cash) parts. For example, a line item with quantity 2 and a
        /// patient amount of 50 adds 100 to actual cash. Targets are summed over the branch's
        /// rooms.
        /// </summary>
        private TargetChartDto GetTargetChartDto(List<OrderServiceLineItem> branchServicesLineItems, IGrouping<Guid?, RoomDto> group)
        {
            decimal actualInsurance = branchServicesLineItems.Sum(s => s.Quantity * s.UnitServicePrice.InsuranceAmount.Amount);
            decimal actualCash = branchServicesLineItems.Sum(s => s.Quantity * s.UnitServicePrice.PatientAmount.Amount);
            decimal targetCash = (decimal)group.Sum(r => r.TargetCash);
            decimal targetInsurance = (decimal)group.Sum(r => r.TargetInsurance);
                        
            // The branch name comes from the first room in the group, whose Branch is non-null
            // because of the filter in GetTargetsListAsync. With a cash target of 1000 and 1200
            // achieved, NonAchievedCash is -200.
            var result = new TargetChartDto
            {
                BranchId = group.Key.Value,
                BranchName = group.First().Branch.Name,
                TargetCash = targetCash,
                TargetInsurance = targetInsurance,
                NonAchievedInsurance = targetInsurance - actualInsurance, // Can be negative, means has been achieved
                NonAchievedCash = targetCash - actualCash, // Can be negative, means has been achieved
            };

            return result;
        }


        /// <summary>
        /// Produces one row per modality that has a loaded branch, a loaded room and working hours
        /// on the date. AsParallel is used without AsOrdered, so rows need not follow the order of
        /// the modalities.
        /// </summary>
        private List<UtilizationChartDto> GetUtilizationChartDto(List<ModalityDto> modalities, List<RoomDto> rooms, List<BranchDto> branches, List<OrderServiceEntity> orderedServices, DateTime date)
        {
            var result = modalities
                .AsParallel()
                .Select(modality =>
                {  
                    // Modalities with no room, whose branch or room is not among the loaded lists,
                    // or whose branch has no hours that day, are left out of the result.
                    var branch = branches.Find(b => b.Id == modality.Branch.Id);
                    if (branch == null) return null;

                    var room = rooms.Find(b => b.Id == modality.Room?.Id);
                    if (room == null) return null;

                    // Working hours come from the branch, while capacity per hour comes from the
                    // room.
                    decimal workingHours = GetWorkingHoursForDate(branch.WorkingTimes, date);
                    if (workingHours <= 0) return null; // Skip modalities with no working hours
                    
                    // Services with status ServiceCancelled are not counted.
                    int modalityOrderServices = orderedServices.Count(os => os.Modality.Id == modality.Id && os.OrderServiceStatus != OrderServiceStatusEnum.ServiceCancelled);
                    decimal total = workingHours * room.MaxCapcityPerHour;
                    // For example, 8 working hours and a room capacity of 4 per hour give a total
                    // of 32, and 10 non-cancelled services give 31.25 percent. Nothing caps the
                    // value, so it exceeds 100 when services outnumber capacity.
                    decimal utilizationPercentage = total > 0 ? Math.Round((decimal)modalityOrderServices / total * 100, 2) : 0;

                    return new UtilizationChartDto
                    {
                        ModalityId = modality.Id,
                        ModalityName = modality.Name,
                        ReservationsCount = modalityOrderServices,
                        Total = total,
                        UtilizationPercentage = utilizationPercentage
                    };
                })
                .Where(item => item != null)
                .ToList();

            return result;
        }

        private async Task<List<UtilizationHeatMapChartDto>> GetUtilizationHeatMapChartDto(List<RoomDto> rooms, List<OrderEntity> orders)
        {
            // The key pairs branch id and name so both are at hand when each branch row is built.
            var roomsByBranch = rooms.GroupBy(r => new { r.Branch.Id, r.Branch.Name }).ToDictionary(g => g.Key, g => g.ToList());
            // Starts one task per branch, and each task builds that branch's hour slots.
            // Task.WhenAll runs them concurrently and returns the results in the same order as the
            // groups.
            var tasks = roomsByBranch.Select(async branchGroup =>
            {
                Guid branchId = branchGroup.Key.Id;
                var branchName = branchGroup.Key.Name;
                var branchRooms = branchGroup.Value;
                // Branch capacity per hour is the sum over its rooms, so rooms with 4 and 6 per
                // hour give 10.
                decimal totalMaxCapcityPerHour = branchRooms.Sum(r => r.MaxCapcityPerHour);

                var hourSlots = await GetHourSlotList(totalMaxCapcityPerHour, branchId, orders).ConfigureAwait(false);

                return new UtilizationHeatMapChartDto
                {
                    BranchId= branchId,
                    BranchName = branchName,
                    HourSlots = hourSlots
                };
            });

            var utilitiesList = await Task.WhenAll(tasks).ConfigureAwait(false);
            return [..utilitiesList];
        }       

        private async Task<List<HourSlotDto>> GetHourSlotList(decimal maxCapacityPerHour , Guid branchId, List<OrderEntity> orders)
        {
            // Working hours for the day come from the branch app service, given the branch and
            // every room used by any of the orders across all branches. If that call is not
            // successful, the branch gets no hour slots.
            var workingHoursResult = await BranchAppService.GetBranchAndRoomWorkingHoursForDayAsync(branchId, orders.SelectMany(x => x.Services.Select(s => s.RoomId)).Distinct().ToList()).ConfigureAwait(false);
            if (!workingHoursResult.IsSuccess)
            {
                return [];
            }

            var workingHours = workingHoursResult.ValueOrDefault;
            List<int> hourRange;

            // An end hour not after the start hour is treated as running past midnight. For
            // example, start 20 and end 4 give hours 20 to 23 followed by 0 to 4.
            if (workingHours.EndHour <= workingHours.StartHour)
            {
                var firstPart = Enumerable.Range(workingHours.StartHour, 24 - workingHours.StartHour);
                var secondPart = Enumerable.Range(0, workingHours.EndHour + 1);
                hourRange = firstPart.Concat(secondPart).ToList();
            }
            else
            {
                // Otherwise both ends are included, so start 8 and end 17 give ten hours, 8
                // through 17.
                hourRange = Enumerable.Range(workingHours.StartHour, workingHours.EndHour - workingHours.StartHour + 1).ToList();
            }


            // Slots are computed in parallel and then sorted by Time, so past-midnight hours come
            // first. A range of 20 to 4 is returned as 0 to 4 followed by 20 to 23.
            var hourSlots = hourRange
                .AsParallel()
                .Select(hour =>
                {
                    // hour % 24 keeps the value within a valid TimeOnly hour.
                    TimeOnly currentHour = new(hour % 24, 0);
                    // An order is placed in a slot by the hour of its OrderDate, and each of its
                    // services in this branch counts once. Services of the same order in other
                    // branches are ignored.
                    int reservationCounts = orders
                        .Where(o => o.OrderDate.Hour == currentHour.Hour)
                            .SelectMany(o => o.Services)
                            .Count(os => os.BranchId == branchId);

                    // For example, 3 services in a slot with a branch capacity of 12 give 25
                    // percent. A capacity of zero gives 0 instead of dividing.
                    decimal utilizationPercentage = maxCapacityPerHour > 0
                    ? Math.Round((decimal)reservationCounts / maxCapacityPerHour * 100, 2) : 0;

                    return new HourSlotDto
                    {
                        Time = currentHour,
                        TotalCapacity = maxCapacityPerHour,
                        ReservationsCount = reservationCounts,
                        UtilizationPercentage = utilizationPercentage
                    };
                })
                .OrderBy(h => h.Time)
                .ToList();
            
           return hourSlots;
        }

        /// <summary>
        /// Achieved percentages are actual over target times 100, rounded to two places, and a
        /// target of 0 or less gives 0. For example, a cash target of 2000 with 500 achieved gives
        /// 25.
        /// </summary>
        private RoomTargetsDto GetRoomTargetsDto(DateTime date, List<OrderServiceLineItem> roomServicesLineItems, RoomDto room, int roomReservationsCount)
        {
            decimal actualInsurance = roomServicesLineItems.Sum(s => s.Quantity * s.UnitServicePrice.InsuranceAmount.Amount);
            decimal actualCash = roomServicesLineItems.Sum(s => s.Quantity * s.UnitServicePrice.PatientAmount.Amount);
            decimal targetCash = (decimal)room.TargetCash;
            decimal targetInsurance = (decimal)room.TargetInsurance;

            var dto = new RoomTargetsDto
            {
                RoomId = room.Id,
                TargetCash = targetCash,
                TargetInsurance = targetInsurance,
                AchievedCashPercentage = targetCash > 0 ? Math.Round(actualCash / targetCash * 100, 2) : 0,
                AchievedInsurancePercentage = targetInsurance > 0 ? Math.Round(actualInsurance / targetInsurance * 100, 2) : 0,
                RoomUtilizationPercentage = GetUtilizationPercentage(room, roomReservationsCount, date),
                ReservationsCount = roomReservationsCount
            };

            return dto;
        }

        private decimal GetUtilizationPercentage(RoomDto room, int roomReservationsCount, DateTime date)
        {

            // Unlike the modality chart, this uses the room's own working times, and the count
            // comes from reservations rather than ordered services. For example, 6 hours at 5 per
            // hour is a total of 30, and 12 reservations give 40 percent.
            decimal workingHours = GetRoomWorkingHoursForDate(room.WorkingTimes, date);
            if (workingHours <= 0) return 0; // Skip rooms with no working hours

            decimal total = workingHours * room.MaxCapcityPerHour;
            decimal utilizationPercentage = total > 0 ? Math.Round((decimal)roomReservationsCount / total * 100, 2) : 0;

            return utilizationPercentage;
        }

        /// <summary>
        /// Follows GetWorkingHoursForDate for room working times, returning 0 when there is no
        /// entry for the date's weekday.
        /// </summary>
        private decimal GetRoomWorkingHoursForDate(List<RoomWorkingTimeDto> workingTimes, DateTime date)
        {
            if (workingTimes == null || !workingTimes.Any())
                return 0;

            byte dayOfWeek = (byte)date.DayOfWeek;
            var wt = workingTimes.FirstOrDefault(wt => wt.Day == dayOfWeek);
            if (wt == null)
                return 0;

            var start = TimeSpan.Parse(wt.Start);
            var end = TimeSpan.Parse(wt.End);
            // Same past-midnight rule as for branch working times. 21:00 to 03:00 is 6 hours.
            if (end < start)
            {
                end = end.Add(TimeSpan.FromDays(1));
            }
            decimal hours = (decimal)(end - start).TotalHours;
            return hours;
        }
    }
}
