/*
 * Currencies a Money can carry; Egp is zero, hence the default.
 */
namespace Melteria.Ris.Enums;

public enum Currency
{
    Egp = 0,
    Usd = 1,
    Eur = 2
}
