/*
 * Payment progress of an order; Unknown is the zero default.
 */
namespace Melteria.Ris.Enums;

public enum OrderPaymentStatusEnum
{
    Unknown = 0,
    PartiallyPaid = 1,
    Paid = 2
}
