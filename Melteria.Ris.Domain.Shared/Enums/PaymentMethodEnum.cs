/*
 * How a payment was made; Cash is the zero default.
 */
namespace Melteria.Ris.Enums;

public enum PaymentMethodEnum
{
    Cash = 0,
    Card = 1,
    BankTransfer = 2,
    Insurance = 3,
    Patient = 4
}
