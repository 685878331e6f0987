/*
 * State of a reservation's payments, shown as ReservationDto.PaymentStatus.
 */
namespace Melteria.Ris.Enums;

public enum ReservationPaymentStatusEnum
{
    Active = 0,
    Refunded = 1
}
