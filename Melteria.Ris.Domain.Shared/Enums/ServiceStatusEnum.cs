namespace Melteria.Ris.Enums;

/// <summary>
/// Status of one reserved service, with the values of ReservationStatusEnum.
/// </summary>
public enum ServiceStatusEnum
{
    Pending = ReservationStatusEnum.Pending,
    Confirmed = ReservationStatusEnum.Confirmed,
    EXIST = ReservationStatusEnum.EXIST,
    Ordered = ReservationStatusEnum.Ordered,
    Cancelled = ReservationStatusEnum.Cancelled,
    ServiceCancelled = ReservationStatusEnum.ServiceCancelled
}
