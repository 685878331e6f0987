namespace Melteria.Ris.Enums;

/// <summary>
/// Shares its values with ServiceStatusEnum, so a service status reads under the
/// "ReservationStatusEnum:{n}" localization key.
/// </summary>
public enum ReservationStatusEnum
{
    Pending = 0,
    Confirmed = 1,
    EXIST = 2,
    Ordered = 3,
    Cancelled = 4,
    ServiceCancelled = 5
}
