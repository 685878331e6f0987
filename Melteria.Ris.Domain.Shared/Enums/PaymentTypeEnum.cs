/*
 * Kinds of payment row; Payment is zero and AddOrderPayment's default.
 */
namespace Melteria.Ris.Enums;

public enum PaymentTypeEnum
{
    Payment = 0,
    Initial = 1,
    Collection = 2,
    Complete = 3,
    Refund = 4,
    Downpayment = 5,
    ReservationDownpayment = 6
}
