using System.Collections.Generic;
using Melteria.Ris.Enums;
using System.Text.Json.Serialization;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris;

/// <summary>
/// A reduction of a patient amount. Value is the reduction in money; the kind is the subclass.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(EmptyDiscount), "none")]
[JsonDerivedType(typeof(ValueDiscount), "value")]
[JsonDerivedType(typeof(PercentageDiscount), "percentage")]
public abstract class Discount : ValueObject
{
    [JsonInclude]
    public Money Value { get; protected set; }

    [JsonInclude]
    public string DiscountComment { get; protected set; }

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return GetType();
        yield return Value;
        yield return DiscountComment;
    }
}

public class EmptyDiscount : Discount
{
    public static Discount Zero => new EmptyDiscount() { Value = Money.Zero(), DiscountComment = string.Empty };
}

public class ValueDiscount : Discount
{
    public static ValueDiscount Create(decimal value, string comment)
    {
        return new ValueDiscount { Value = new Money(value, Currency.Egp), DiscountComment = comment };
    }
}

public class PercentageDiscount : Discount
{
    /// <summary>
    /// The discount is the given percentage of the base amount, in its currency.
    /// </summary>
    public static PercentageDiscount Create(decimal percentage, Money baseAmount, string comment)
    {
        return new PercentageDiscount
        {
            Value = baseAmount * (percentage / 100m),
            DiscountComment = comment
        };
    }
}
