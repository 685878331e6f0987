namespace Melteria.Ris.Enums;

/// <summary>
/// The order is significant: handlers compare with &lt; and &gt;= Performed.
/// BUDGET_CANCELLED and NOT_DONE are the other terminal states: no revenue is recognized for them.
/// </summary>
public enum OrderServiceStatusEnum
{
    PendingApproval = 0,
    AvailableForSchedule = 1,
    Scheduled = 2,
    Arrived = 3,
    ArrivedForQueue = 4,
    Performed = 5,
    Reported = 6,
    ServiceCancelled = 7,
    BUDGET_CANCELLED = 8,
    NOT_DONE = 9
}
