namespace Melteria.Ris.Enums;

/// <summary>
/// The order is significant: handlers compare with &lt; and &gt;= AvailableForSchedule.
/// Cancelled and CANCEL are the spellings some callers use for ServiceCancelled.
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
    Cancelled = ServiceCancelled,
    CANCEL = ServiceCancelled
}
