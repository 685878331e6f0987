/*
 * Currency-tagged amount with value equality over amount and currency.
 */
using System;
using System.Collections.Generic;
using Melteria.Ris.Enums;
using System.Text.Json.Serialization;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris;

/// <summary>
/// An amount in one currency. Arithmetic keeps the left operand's currency.
/// </summary>
public class Money : ValueObject
{
    [JsonInclude]
    public decimal Amount { get; private set; }

    [JsonInclude]
    public Currency Currency { get; private set; }

    /// <summary>
    /// Lets System.Text.Json build an instance and fill the private setters marked JsonInclude.
    /// </summary>
    [JsonConstructor]
    private Money()
    {
    }

    public Money(decimal amount, Currency currency)
    {
        Amount = amount;
        Currency = currency;
    }

    public static Money Zero(Currency currency = Currency.Egp) => new(0, currency);

    /// <summary>
    /// Amounts are added as plain numbers: 100 Egp + 5 Usd gives 105 Egp.
    /// </summary>
    public static Money operator +(Money left, Money right) => new(left.Amount + right.Amount, left.Currency);

    public static Money operator -(Money left, Money right) => new(left.Amount - right.Amount, left.Currency);

    public static Money operator *(Money money, decimal factor) => new(money.Amount * factor, money.Currency);

    /// <summary>
    /// Decimal equality compares value, so 1.0 Egp equals 1.00 Egp, while 1 Egp differs from 1 Usd.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return Amount;
        yield return Currency;
    }
}
