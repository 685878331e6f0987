/*
 * Gathers every dashboard figure into one payload, so a single response can fill the whole
 * dashboard. The list and object members start as empty instances, so an unfilled section
 * serializes as empty rather than null. The nested types are flat rows, one per chart point, and
 * the worklist section reuses WorkListDirDto from OrderService.
 */
using Melteria.Ris.OrderService;
using Melteria.Ris.Reports;

namespace Melteria.Ris.Dashboard;

public class RisDashboardDataDto
{
    public List<TargetChartDto> BranchTargets { get; set; } = new();
    /// <summary>
    /// TargetRevenue and TargetAchievementPercentage are headline totals held beside the per-branch
    /// rows in BranchTargets.
    /// </summary>
    public decimal TargetRevenue { get; set; }
    public decimal TargetAchievementPercentage { get; set; }
    public List<UtilizationChartDto> ModalityUtilization { get; set; } = new();
    /// <summary>
    /// Unlike the nested UtilizationHeatMapChartDto, each heat-map cell here is flattened to one
    /// branch name and one hour label.
    /// </summary>
    public List<HeatMapCellDto> UtilizationHeatMap { get; set; } = new();
    public List<RoomPerformanceChartDto> RoomPerformance { get; set; } = new();
    public List<PaymentTypeSummaryDto> PaymentMethods { get; set; } = new();
    /// <summary>Orders of the current week.</summary>
    public int TodayOrdersCount { get; set; }
    /// <summary>Orders of the previous week.</summary>
    public int YesterdayOrdersCount { get; set; }
    public List<OrderStatusCountDto> OrdersByStatus { get; set; } = new();
    public decimal TodayRevenue { get; set; }
    public List<DailyRevenueDto> RevenueTrend { get; set; } = new();
    public int ActiveReservationsCount { get; set; }
    public ReservationWalkInDto ReservationsVsWalkIns { get; set; } = new();
    public List<WorkListDirDto> WorkList { get; set; } = new();
    public List<ServiceVolumeDto> TopServices { get; set; } = new();
    public List<BranchAchievementDto> TopBranches { get; set; } = new();
    public List<ModalityWorkloadDto> ModalityWorkload { get; set; } = new();
    public OrderCompletionRateDto OrderCompletionRate { get; set; } = new();
}

public class HeatMapCellDto
{
    public string BranchName { get; set; }
    /// <summary>"HH:00"</summary>
    public string HourSlot { get; set; }
    public decimal UtilizationPercentage { get; set; }
}

public class RoomPerformanceChartDto
{
    public Guid RoomId { get; set; }
    public string RoomName { get; set; }
    public decimal TargetCash { get; set; }
    public decimal TargetInsurance { get; set; }
    public decimal AchievedCashPercentage { get; set; }
    public decimal AchievedInsurancePercentage { get; set; }
    public decimal RoomUtilizationPercentage { get; set; }
    public int ReservationsCount { get; set; }
}

public class OrderStatusCountDto
{
    public string Status { get; set; }
    public int Count { get; set; }
}

public class DailyRevenueDto
{
    /// <summary>"yyyy-MM-dd"</summary>
    public string Date { get; set; }
    public decimal Revenue { get; set; }
}

public class ReservationWalkInDto
{
    /// <summary>
    /// Reservations and walk-ins are two independent counts; their sum is not stored.
    /// </summary>
    public int Reservations { get; set; }
    public int WalkIns { get; set; }
}

public class ServiceVolumeDto
{
    public string ServiceName { get; set; }
    public int Count { get; set; }
}

public class BranchAchievementDto
{
    public string BranchName { get; set; }
    /// <summary>
    /// AchievementPct is a decimal percentage with no range enforced here.
    /// </summary>
    public decimal AchievementPct { get; set; }
}

public class ModalityWorkloadDto
{
    public string ModalityName { get; set; }
    public decimal UtilizationPct { get; set; }
}

public class OrderCompletionRateDto
{
    /// <summary>
    /// Completed, Total and Percentage are separate settable values, and nothing here keeps
    /// Percentage consistent with the two counts, so whoever fills this must set all three.
    /// </summary>
    public int Completed { get; set; }
    public int Total { get; set; }
    public decimal Percentage { get; set; }
}
