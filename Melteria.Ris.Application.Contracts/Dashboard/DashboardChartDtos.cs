/*
 * Plain data shapes for dashboard charts and room schedule windows. They hold values only and
 * compute nothing, so every total and percentage arrives already filled in by whatever builds
 * them. Heat-map requests go in as GetHeatMapList and come back as per-branch
 * UtilizationHeatMapChartDto rows, each holding hourly HourSlotDto entries.
 */
namespace Melteria.Ris.Dashboard;

public class TargetChartDto
{
    public Guid BranchId { get; set; }
    public string BranchName { get; set; }
    public decimal TargetCash { get; set; }
    public decimal TargetInsurance { get; set; }
    public decimal NonAchievedCash { get; set; }
    public decimal NonAchievedInsurance { get; set; }
}

public class UtilizationChartDto
{
    public Guid ModalityId { get; set; }
    public string ModalityName { get; set; }
    public int ReservationsCount { get; set; }
    public decimal Total { get; set; }
    public decimal UtilizationPercentage { get; set; }
}

public class GetHeatMapList
{
    public DateTime Date { get; set; }
    /// <summary>
    /// BranchIds has no initializer, unlike ModalityGroupIds, so it is null unless the caller sets
    /// it.
    /// </summary>
    public List<Guid> BranchIds { get; set; }
    public List<Guid> ModalityGroupIds { get; set; } = new();
}

public class UtilizationHeatMapChartDto
{
    public Guid BranchId { get; set; }
    public string BranchName { get; set; }
    public List<HourSlotDto> HourSlots { get; set; } = new();
}

public class HourSlotDto
{
    /// <summary>
    /// TimeOnly holds no date, so a slot is tied to a day only through the request that produced
    /// it.
    /// </summary>
    public TimeOnly Time { get; set; }
    public decimal TotalCapacity { get; set; }
    public int ReservationsCount { get; set; }
    public decimal UtilizationPercentage { get; set; }
}

public class RoomTargetsDto
{
    public Guid RoomId { get; set; }
    public decimal TargetCash { get; set; }
    public decimal TargetInsurance { get; set; }
    public decimal AchievedCashPercentage { get; set; }
    public decimal AchievedInsurancePercentage { get; set; }
    public decimal RoomUtilizationPercentage { get; set; }
    public int ReservationsCount { get; set; }
}

public class RoomScheduleWindowsDto
{
    public Guid RoomId { get; set; }
    /// <summary>
    /// ModalityId is nullable, so a room may carry windows with no modality set.
    /// </summary>
    public Guid? ModalityId { get; set; }
    public bool IsScheduleActive { get; set; }
    public bool AllowMixedScheduleReservation { get; set; }
    public List<PerformerWindowDto> PerformerWindows { get; set; } = new();
    public List<ProcedureWindowDto> ProcedureWindows { get; set; } = new();
}

public class PerformerWindowDto
{
    public Guid PerformingPhysicianId { get; set; }
    public string PerformerName { get; set; }
    /// <summary>"HH:mm"</summary>
    public string Start { get; set; }
    /// <summary>"HH:mm"</summary>
    public string End { get; set; }
    /// <summary>
    /// Performer capacity is counted per day, while ProcedureWindowDto counts per hour, so the two
    /// limits cannot be compared directly.
    /// </summary>
    public int MaxCapacityPerDay { get; set; }
}

public class ProcedureWindowDto
{
    public Guid ServiceId { get; set; }
    public string ServiceName { get; set; }
    /// <summary>"HH:mm"</summary>
    public string Start { get; set; }
    /// <summary>"HH:mm"</summary>
    public string End { get; set; }
    public int MaxCapacityPerHour { get; set; }
}
