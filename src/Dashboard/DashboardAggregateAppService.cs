/*
 * Builds one weekly dashboard snapshot by calling several application services and the order query
 * source, filling a single RisDashboardDataDto. GetDashboardDataAsync works out a Saturday-based
 * seven-day window, then runs each loader in turn, one awaited after another, and each loader
 * writes its own part of the shared DTO. Most loaders skip a failed call instead of stopping, so
 * one failing source leaves its section partial or unset while the rest still fill. Order matters
 * in two places: LoadOrdersDataAsync returns the walk-in count that LoadReservationsDataAsync
 * needs, and ComputeDerivedData must run last because it reads branch targets, modality
 * utilization and order statuses filled earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.Masterdata.Modality;
using Melteria.Masterdata.Room;
using Melteria.Ris.Enums;
using Melteria.Ris.Order;
using Melteria.Ris.OrderService;
using Melteria.Ris.Reports;
using Melteria.Ris.Reservation;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;

namespace Melteria.Ris.Dashboard;

public class DashboardAggregateAppService :
    ApplicationService,
    IDashboardAggregateAppService
{
    /// <summary>
    /// Services injected through the constructor; every loader reads one or more of them and none
    /// is reassigned after construction.
    /// </summary>
    private readonly IDashboardAppService _dashboardAppService;
    private readonly IReservationAppService _reservationAppService;
    private readonly IReportsAppService _reportsAppService;
    private readonly IOrderServiceAppService _orderServiceAppService;
    private readonly IModalityAppService _modalityAppService;
    private readonly IRoomAppService _roomAppService;
    private readonly IOrderManager _orderManager;

    public DashboardAggregateAppService(
        IDashboardAppService dashboardAppService,
        IReservationAppService reservationAppService,
        IReportsAppService reportsAppService,
        IOrderServiceAppService orderServiceAppService,
        IModalityAppService modalityAppService,
        IRoomAppService roomAppService,
        IOrderManager orderManager)
    {
        _dashboardAppService = dashboardAppService;
        _reservationAppService = reservationAppService;
        _reportsAppService = reportsAppService;
        _orderServiceAppService = orderServiceAppService;
        _modalityAppService = modalityAppService;
        _roomAppService = roomAppService;
        _orderManager = orderManager;
    }

    /// <summary>
    /// Always returns a successful result, because each loader handles its own failures by skipping
    /// or returning early. A null branchIds list becomes empty, which the loaders treat as no
    /// branch filter.
    /// </summary>
    public async Task<ResultDto<RisDashboardDataDto>> GetDashboardDataAsync(DateTime date, List<Guid> branchIds)
    {
        var dto = new RisDashboardDataDto();

        var weekStart = GetWeekStart(date);
        // weekEnd is the next Saturday at midnight and is used as an exclusive upper bound in the
        // order queries.
        var weekEnd = weekStart.AddDays(7);
        var prevWeekStart = weekStart.AddDays(-7);
        // The seven dates from Saturday to Friday; the per-day loaders make one service call per
        // entry.
        var weekDays = Enumerable.Range(0, 7).Select(i => weekStart.AddDays(i)).ToList();

        var effectiveBranchIds = branchIds ?? new List<Guid>();
        // The group list is fetched once and shared by the utilization and heat-map loaders.
        var modalityGroupIds = await GetModalityGroupIdsAsync();

        await LoadBranchTargetsAsync(dto, weekDays, effectiveBranchIds);
        await LoadModalityUtilizationAsync(dto, weekDays, modalityGroupIds);
        await LoadHeatMapAsync(dto, weekDays, effectiveBranchIds, modalityGroupIds);
        await LoadRoomPerformanceAsync(dto, weekDays, effectiveBranchIds);

        await LoadPaymentMethodsAsync(dto, weekStart, weekEnd);

        // Must run before LoadReservationsDataAsync, which takes this count as input.
        var walkInsCount = await LoadOrdersDataAsync(dto, weekStart, weekEnd, prevWeekStart, effectiveBranchIds);

        await LoadRevenueTrendAsync(dto, weekStart);
        await LoadReservationsDataAsync(dto, weekStart, weekEnd, effectiveBranchIds, walkInsCount);
        await LoadWorkListAsync(dto, effectiveBranchIds);

        // Runs last because it only reshapes data the loaders above have already put on the DTO.
        ComputeDerivedData(dto);

        return Result.Ok(dto).ToResultDto();
    }

    /// <summary>
    /// Moves the date back to the most recent Saturday (or keeps it if it is Saturday) and drops
    /// the time of day.
    /// </summary>
    private static DateTime GetWeekStart(DateTime date)
    {
        // Adding 7 before the modulo keeps the difference non-negative; for a Wednesday (3) this
        // is (3 - 6 + 7) % 7 = 4, so the week starts four days earlier, and a Saturday gives 0.
        var diff = ((int)date.DayOfWeek - (int)DayOfWeek.Saturday + 7) % 7;
        return date.Date.AddDays(-diff);
    }

    /// <summary>(1) Get all modality groups.</summary>
    private async Task<List<Guid>> GetModalityGroupIdsAsync()
    {
        // Collects group ids from the modalities returned for an empty group filter; a failed call
        // yields an empty list, which makes the utilization loader add nothing and the heat-map
        // loader return at once.
        var allModalitiesResult = await _modalityAppService.GetListByModalityGroupAsync(new List<Guid>());
        if (allModalitiesResult.IsFailed) return new List<Guid>();

        // Modalities without a group are skipped and shared groups are kept once.
        return allModalitiesResult.Value
            .Where(m => m.Group != null)
            .Select(m => m.Group.Id)
            .Distinct()
            .ToList();
    }

    /// <summary>(2) Branch targets (one call per day of week).</summary>
    private async Task LoadBranchTargetsAsync(RisDashboardDataDto dto, List<DateTime> weekDays, List<Guid> branchIds)
    {
        // Per-branch running totals across the seven daily calls, keyed by branch id; the first
        // row seen for a branch sets its name.
        var acc = new Dictionary<Guid, TargetChartDto>();

        foreach (var day in weekDays)
        {
            var targetsResult = await _dashboardAppService.GetTargetsListAsync(day, branchIds);
            // A failed day is skipped, so the totals then cover only the days that succeeded.
            if (!targetsResult.IsSuccess) continue;

            foreach (var t in targetsResult.Value)
            {
                if (!acc.TryGetValue(t.BranchId, out var a))
                {
                    a = new TargetChartDto { BranchId = t.BranchId, BranchName = t.BranchName };
                    acc[t.BranchId] = a;
                }
                a.TargetCash += t.TargetCash;
                a.TargetInsurance += t.TargetInsurance;
                a.NonAchievedCash += t.NonAchievedCash;
                a.NonAchievedInsurance += t.NonAchievedInsurance;
            }
        }

        dto.BranchTargets = acc.Values.ToList();
        dto.TargetRevenue = dto.BranchTargets.Sum(b => b.TargetCash + b.TargetInsurance);
        // Achieved amount is derived as target minus non-achieved, summed over branches.
        var achievedCash = dto.BranchTargets.Sum(b => b.TargetCash - b.NonAchievedCash);
        var achievedInsurance = dto.BranchTargets.Sum(b => b.TargetInsurance - b.NonAchievedInsurance);
        // With no targets the percentage is left unset instead of dividing by zero. Example: cash
        // target 1000 with 200 not achieved and insurance target 500 with 100 not achieved gives
        // (800 + 400) / 1500 = 80%.
        if (dto.TargetRevenue > 0)
        {
            // Achievement % = achieved revenue / target revenue
            dto.TargetAchievementPercentage = Math.Round((achievedCash + achievedInsurance) / dto.TargetRevenue * 100, 2);
        }
    }

    /// <summary>(3) Modality utilization (7 days x N groups).</summary>
    private async Task LoadModalityUtilizationAsync(RisDashboardDataDto dto, List<DateTime> weekDays, List<Guid> modalityGroupIds)
    {
        // Totals per modality across all days and all groups, so a modality's figures sum the
        // counts over the week.
        var acc = new Dictionary<Guid, UtilizationChartDto>();

        foreach (var day in weekDays)
        {
            foreach (var groupId in modalityGroupIds)
            {
                // One call per day per group, so seven days with three groups make 21 calls.
                var utilizationResult = await _dashboardAppService.GetUtilizationListAsync(day, groupId);
                if (!utilizationResult.IsSuccess || utilizationResult.Value == null) continue;

                foreach (var u in utilizationResult.Value)
                {
                    if (!acc.TryGetValue(u.ModalityId, out var a))
                    {
                        a = new UtilizationChartDto { ModalityId = u.ModalityId, ModalityName = u.ModalityName };
                        acc[u.ModalityId] = a;
                    }
                    a.ReservationsCount += u.ReservationsCount;
                    a.Total += u.Total;
                }
            }
        }

        // Recalculate per-modality utilization % = reservations / capacity for the period
        foreach (var a in acc.Values)
        {
            // The percentage is rebuilt from summed counts rather than averaging daily
            // percentages, so busy days weigh more; 30 reservations against a total of 40 gives
            // 75%.
            a.UtilizationPercentage = a.Total > 0 ? Math.Round((decimal)a.ReservationsCount / a.Total * 100, 2) : 0;
        }

        dto.ModalityUtilization = acc.Values.ToList();
    }

    /// <summary>(4) Utilization heat map (7 days, aggregated by branch + hour).</summary>
    private async Task LoadHeatMapAsync(RisDashboardDataDto dto, List<DateTime> weekDays, List<Guid> branchIds, List<Guid> modalityGroupIds)
    {
        // Without groups there is nothing to ask for, so the heat map is left unset.
        if (modalityGroupIds.Count == 0) return;

        // One cell per branch and hour of day, summing reservations and capacity over all seven
        // days; the stored name is the latest one seen for that branch.
        var cells = new Dictionary<(Guid branchId, int hour), (string name, int reservations, decimal capacity)>();

        foreach (var day in weekDays)
        {
            var heatMapInput = new GetHeatMapList
            {
                Date = day,
                BranchIds = branchIds.Count > 0 ? branchIds : null,
                ModalityGroupIds = modalityGroupIds
            };

            var heatMapResult = await _dashboardAppService.GetUtilizationHeatMapListAsync(heatMapInput);
            if (!heatMapResult.IsSuccess) continue;

            foreach (var branch in heatMapResult.Value)
            {
                foreach (var slot in branch.HourSlots)
                {
                    var key = (branch.BranchId, slot.Time.Hour);
                    // When the key is new, TryGetValue leaves c at its default, so the sums start
                    // from zero.
                    cells.TryGetValue(key, out var c);
                    cells[key] = (branch.BranchName,
                                  c.reservations + slot.ReservationsCount,
                                  c.capacity + slot.TotalCapacity);
                }
            }
        }

        // Cells are sorted by branch name, then hour, and the hour is shown as a two-digit "HH:00"
        // label. Utilization is summed reservations over summed capacity, and zero capacity gives
        // 0.
        dto.UtilizationHeatMap = cells
            .OrderBy(kv => kv.Value.name)
            .ThenBy(kv => kv.Key.hour)
            .Select(kv => new HeatMapCellDto
            {
                BranchName = kv.Value.name,
                HourSlot = $"{kv.Key.hour:00}:00",
                UtilizationPercentage = kv.Value.capacity > 0
                    ? Math.Round((decimal)kv.Value.reservations / kv.Value.capacity * 100, 2)
                    : 0
            })
            .ToList();
    }

    /// <summary>(5) Room performance (one call per day for all rooms).</summary>
    private async Task LoadRoomPerformanceAsync(RisDashboardDataDto dto, List<DateTime> weekDays, List<Guid> branchIds)
    {
        // The room list supplies both the ids sent to the target service and the names used for
        // display; a failed call or an empty list leaves room performance unset.
        var roomsResult = await _roomAppService.GetBranchesRoomsAsync(branchIds);
        if (roomsResult.IsFailed) return;

        var rooms = roomsResult.Value;
        if (rooms == null || rooms.Count == 0) return;

        var roomIds = rooms.Select(r => r.Id).ToList();
        var roomNames = rooms.ToDictionary(r => r.Id, r => r.Name);

        // Per-room weekly totals; achieved amounts are kept as money, and sumUtil with countUtil
        // form a running average.
        var acc = new Dictionary<Guid, (decimal targetCash, decimal targetInsurance, decimal achievedCash, decimal achievedInsurance, int reservations, decimal sumUtil, int countUtil)>();

        foreach (var day in weekDays)
        {
            var roomTargetsResult = await _dashboardAppService.GetRoomTargetsListAsync(day, roomIds);
            if (!roomTargetsResult.IsSuccess) continue;

            foreach (var rt in roomTargetsResult.Value)
            {
                // A new room starts from the default tuple of zeros, and because the tuple is a
                // value type it must be written back to the dictionary after updating.
                acc.TryGetValue(rt.RoomId, out var a);
                a.targetCash += rt.TargetCash;
                a.targetInsurance += rt.TargetInsurance;
                // Convert percentage back to money for correct averaging
                a.achievedCash += rt.AchievedCashPercentage / 100 * rt.TargetCash;
                // Example: 80% achieved on a cash target of 1000 adds 800, so rooms with larger
                // targets weigh more when the weekly percentage is formed.
                a.achievedInsurance += rt.AchievedInsurancePercentage / 100 * rt.TargetInsurance;
                a.reservations += rt.ReservationsCount;
                // Only days with positive utilization count toward the average, so a day at 0%
                // does not pull the average down.
                if (rt.RoomUtilizationPercentage > 0) { a.sumUtil += rt.RoomUtilizationPercentage; a.countUtil++; }
                acc[rt.RoomId] = a;
            }
        }

        // A room id missing from the room list is shown by its id string. Achieved percentages
        // divide summed achieved money by summed target; a target of 1000 at 80% plus 500 at 50%
        // gives (800 + 250) / 1500 = 70%.
        dto.RoomPerformance = acc.Select(kv => new RoomPerformanceChartDto
        {
            RoomId = kv.Key,
            RoomName = roomNames.TryGetValue(kv.Key, out var rn) ? rn : kv.Key.ToString(),
            TargetCash = kv.Value.targetCash,
            TargetInsurance = kv.Value.targetInsurance,
            AchievedCashPercentage = kv.Value.targetCash > 0 ? Math.Round(kv.Value.achievedCash / kv.Value.targetCash * 100, 2) : 0,
            AchievedInsurancePercentage = kv.Value.targetInsurance > 0 ? Math.Round(kv.Value.achievedInsurance / kv.Value.targetInsurance * 100, 2) : 0,
            RoomUtilizationPercentage = kv.Value.countUtil > 0 ? Math.Round(kv.Value.sumUtil / kv.Value.countUtil, 2) : 0,
            ReservationsCount = kv.Value.reservations
        }).ToList();
    }

    /// <summary>(6) Payment methods (7-day range).</summary>
    private async Task LoadPaymentMethodsAsync(RisDashboardDataDto dto, DateTime dateStart, DateTime dateEnd)
    {
        // Only the week range is sent, with no branch filter.
        var input = new GetPaymentsByTypeInputDto
        {
            FromDate = dateStart,
            ToDate = dateEnd
        };

        var paymentsResult = await _reportsAppService.GetPaymentsByTypeAsync(input);
        if (paymentsResult.IsSuccess)
        {
            // On failure PaymentMethods is left as it was.
            dto.PaymentMethods = paymentsResult.Value;
        }
    }

    /// <summary>(7) Orders: current week, previous week, by status, revenue, walk-ins (5 queries via IOrderManager).</summary>
    private async Task<int> LoadOrdersDataAsync(RisDashboardDataDto dto, DateTime weekStart, DateTime weekEnd, DateTime prevWeekStart, List<Guid> branchIds)
    {
        // Both week queries are built from the same source and only run when a count or list call
        // executes them.
        var queryableResult = await _orderManager.GetQueryableAsync();
        var queryable = queryableResult.Value;

        if (queryable == null) return 0;

        var currentWeekQuery = queryable.Where(o => o.OrderDate >= weekStart && o.OrderDate < weekEnd);
        var previousWeekQuery = queryable.Where(o => o.OrderDate >= prevWeekStart && o.OrderDate < weekStart);

        if (branchIds.Count > 0)
        {
            // An order matches when at least one of its services belongs to a requested branch.
            currentWeekQuery = currentWeekQuery.Where(o => o.Services.Any(s => branchIds.Contains(s.BranchId)));
            previousWeekQuery = previousWeekQuery.Where(o => o.Services.Any(s => branchIds.Contains(s.BranchId)));
        }

        // The current-week count is stored in TodayOrdersCount and the previous-week count in
        // YesterdayOrdersCount.
        dto.TodayOrdersCount = await AsyncExecuter.CountAsync(currentWeekQuery);
        dto.YesterdayOrdersCount = await AsyncExecuter.CountAsync(previousWeekQuery);

        var ordersByStatus = await AsyncExecuter.ToListAsync(
            currentWeekQuery
                .GroupBy(o => o.Status)
                .Select(g => new { Status = g.Key, Count = g.Count() }));

        // Status becomes its name through ToString, and ComputeDerivedData later matches that name
        // against "Completed".
        dto.OrdersByStatus = ordersByStatus.Select(x => new OrderStatusCountDto
        {
            Status = x.Status.ToString(),
            Count = x.Count
        }).ToList();

        // Each line item contributes quantity times the sum of insurance and patient amounts, e.g.
        // 2 × (150 + 50) = 400.
        var lineItemRevenues = await AsyncExecuter.ToListAsync(
            currentWeekQuery.SelectMany(o => o.OrderMoney.OrderServiceLineItems
                .Select(li => li.Quantity * (li.UnitServicePrice.InsuranceAmount.Amount +
                              li.UnitServicePrice.PatientAmount.Amount))));
        dto.TodayRevenue = lineItemRevenues.Sum();

        // All() is true for an order with no services, so such an order counts as a walk-in too.
        var walkInsCount = await AsyncExecuter.CountAsync(
            currentWeekQuery.Where(o => o.Services.All(s => s.ReservationId == null)));

        return walkInsCount;
    }

    /// <summary>(8) Revenue trend (7 days, one query, grouped per day in memory).</summary>
    private async Task LoadRevenueTrendAsync(RisDashboardDataDto dto, DateTime weekStart)
    {
        var queryableResult = await _orderManager.GetQueryableAsync();
        var queryable = queryableResult.Value;
        if (queryable == null) return;

        // The window is rebuilt from weekStart and filters on order date only, with no branch
        // filter.
        var weekEnd = weekStart.AddDays(7);
        // Materialize all line items for the week
        var dailyRevenue = await AsyncExecuter.ToListAsync(
            queryable
                .Where(o => o.OrderDate >= weekStart && o.OrderDate < weekEnd)
                .SelectMany(o => o.OrderMoney.OrderServiceLineItems
                    .Select(li => new
                    {
                        OrderDate = o.OrderDate,
                        Revenue = li.Quantity * (li.UnitServicePrice.InsuranceAmount.Amount +
                                  li.UnitServicePrice.PatientAmount.Amount)
                    })));

        // Days are grouped in memory, so a day with no line items still appears with revenue 0
        // because Sum of nothing is 0.
        dto.RevenueTrend = Enumerable.Range(0, 7).Select(i =>
        {
            var day = weekStart.AddDays(i);
            return new DailyRevenueDto
            {
                Date = day.ToString("yyyy-MM-dd"),
                Revenue = dailyRevenue.Where(d => d.OrderDate.Date == day.Date).Sum(d => d.Revenue)
            };
        }).ToList();
    }

    /// <summary>(9) Reservations this week + walk-ins count.</summary>
    private async Task LoadReservationsDataAsync(RisDashboardDataDto dto, DateTime weekStart, DateTime weekEnd, List<Guid> branchIds, int walkInsCount)
    {
        // MaxResultCount is 1 because only TotalCount is read. The upper bound is weekEnd minus
        // one second, Friday 23:59:59, so the next Saturday is excluded, and an empty branch list
        // is sent as null.
        var input = new ReservationGetListDto
        {
            ReservationDateFrom = weekStart.ToString("yyyy-MM-dd HH:mm:ss"),
            ReservationDateTo = weekEnd.AddSeconds(-1).ToString("yyyy-MM-dd HH:mm:ss"),
            BranchIds = branchIds.Count > 0 ? branchIds : null,
            MaxResultCount = 1
        };

        var reservationsResult = await _reservationAppService.GetListAsync(input);
        // A failed call counts as zero reservations, which also sets the active-reservations
        // figure.
        var reservationCount = reservationsResult.IsSuccess ? (int)reservationsResult.Value.TotalCount : 0;

        dto.ActiveReservationsCount = reservationCount;
        dto.ReservationsVsWalkIns = new ReservationWalkInDto
        {
            Reservations = reservationCount,
            WalkIns = walkInsCount
        };
    }

    /// <summary>(10) Work list queue + top services.</summary>
    private async Task LoadWorkListAsync(RisDashboardDataDto dto, List<Guid> branchIds)
    {
        // A branch filter is sent only when exactly one branch is selected; with none or several
        // the work list is not narrowed by branch.
        var input = new WorkListGetListDto
        {
            MaxResultCount = 10,
            Sorting = "CreationDate desc",
            BranchId = branchIds.Count == 1 ? branchIds[0] : null
        };

        var workListResult = await _orderServiceAppService.GetWorkListListAsync(input);
        if (workListResult.IsSuccess)
        {
            dto.WorkList = workListResult.Value.Items.ToList();
            // Top services are counted within the newest ten work-list items only, not across all
            // of them, and sorted by count, highest first.
            dto.TopServices = dto.WorkList
                .GroupBy(w => w.ServiceName)
                .Select(g => new ServiceVolumeDto { ServiceName = g.Key, Count = g.Count() })
                .OrderByDescending(s => s.Count)
                .Take(10)
                .ToList();
        }
    }

    /// <summary>(11) Compute derived data: TopBranches, ModalityWorkload, OrderCompletionRate.</summary>
    private void ComputeDerivedData(RisDashboardDataDto dto)
    {
        // Each branch gets the same achieved-over-target ratio as the overall figure, with 0 when
        // its target is zero, and branches are ranked highest first.
        dto.TopBranches = dto.BranchTargets
            .Select(b => new BranchAchievementDto
            {
                BranchName = b.BranchName,
                AchievementPct = (b.TargetCash + b.TargetInsurance) > 0
                    ? Math.Round(((b.TargetCash - b.NonAchievedCash)
                       + (b.TargetInsurance - b.NonAchievedInsurance))
                       / (b.TargetCash + b.TargetInsurance) * 100, 2)
                    : 0
            })
            .OrderByDescending(b => b.AchievementPct)
            .ToList();

        dto.ModalityWorkload = dto.ModalityUtilization
            .Select(m => new ModalityWorkloadDto { ModalityName = m.ModalityName, UtilizationPct = m.UtilizationPercentage })
            .ToList();

        // A missing "Completed" status counts as 0; with 3 completed of 12 orders the rate is 25%,
        // and with no orders it is 0.
        var completedCount = dto.OrdersByStatus.FirstOrDefault(s => s.Status == "Completed")?.Count ?? 0;
        var totalOrders = dto.OrdersByStatus.Sum(s => s.Count);
        dto.OrderCompletionRate = new OrderCompletionRateDto
        {
            Completed = completedCount,
            Total = totalOrders,
            Percentage = totalOrders > 0
                ? Math.Round((decimal)completedCount / totalOrders * 100, 2)
                : 0
        };
    }
}
