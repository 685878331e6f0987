namespace Melteria.Ris.Enums;

/// <summary>
/// Shares its values with ServiceStatusEnum, so a service status reads under the
/// "ReservationStatusEnum:{n}" localization key. Order is the spelling some callers use for Ordered.
/// </summary>
public enum ReservationStatusEnum
{
    Pending = 0,
    Confirmed = 1,
    EXIST = 2,
    Ordered = 3,
    Order = Ordered,
    Cancelled = 4,
    ServiceCancelled = 5
}
