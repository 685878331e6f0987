using System;
using System.Collections.Generic;
using System.Linq;
using Melteria.Ris.OrderService;
using Melteria.Ris.Enums;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Ris.Order;

/// <summary>
/// The money record of an order. The totals are kept stored, recomputed whenever lines, the
/// extra discount or the paid amount change, so queries can filter on them.
/// </summary>
public class OrderMoneyEntity : AuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public Guid OrderId { get; private set; }
    public Guid? UserShiftId { get; private set; }
    public List<OrderServiceLineItem> OrderServiceLineItems { get; private set; } = new();
    public Discount ExtraDiscount { get; private set; }

    /// <summary>Patient plus insurance amounts of all lines, before discounts.</summary>
    public Money OrderTotalSales { get; private set; }
    public Money OrderInsuranceTotalAmount { get; private set; }
    /// <summary>Patient amounts of all lines, before discounts.</summary>
    public Money OrderPatientTotalAmount { get; private set; }
    /// <summary>Patient amounts after line and extra discounts.</summary>
    public Money OrderPatientNetTotalAmount { get; private set; }
    /// <summary>Line discounts plus the extra discount.</summary>
    public Money TotalDiscount { get; private set; }
    /// <summary>What the patient owes in total: the patient net total.</summary>
    public Money OrderNetTotal { get; private set; }
    public Money PaidAmount { get; private set; }
    public Money RemainingAmount { get; private set; }

    private OrderMoneyEntity()
    {
    }

    public static OrderMoneyEntity Create(Guid id, Guid orderId, Guid? tenantId, IEnumerable<OrderServiceLineItem> lineItems, Guid? userShiftId, Discount extraDiscount)
    {
        var money = new OrderMoneyEntity
        {
            Id = id,
            OrderId = orderId,
            TenantId = tenantId,
            UserShiftId = userShiftId,
            ExtraDiscount = extraDiscount ?? EmptyDiscount.Zero,
            PaidAmount = Money.Zero()
        };
        money.OrderServiceLineItems.AddRange(lineItems);
        money.Recalculate();
        return money;
    }

    public void AddServiceLines(IEnumerable<OrderServiceLineItem> lineItems)
    {
        OrderServiceLineItems.AddRange(lineItems);
        Recalculate();
    }

    public void RemoveServiceLine(Guid serviceId)
    {
        OrderServiceLineItems.RemoveAll(l => l.ServiceId == serviceId);
        Recalculate();
    }

    public void ChangeUserShift(Guid? userShiftId)
    {
        if (userShiftId.HasValue)
        {
            UserShiftId = userShiftId;
        }
    }

    /// <summary>A positive amount is a payment, a negative one a refund.</summary>
    public void AddPaidAmount(Money amount)
    {
        PaidAmount += amount;
        Recalculate();
    }

    /// <summary>
    /// Every total is a new Money: a value is never shared between two stored properties.
    /// </summary>
    private void Recalculate()
    {
        var currency = PaidAmount.Currency;
        Money Sum(Func<OrderServiceLineItem, Money> amount) => new(OrderServiceLineItems.Sum(l => amount(l).Amount), currency);

        OrderInsuranceTotalAmount = Sum(l => l.InsuranceAmount);
        OrderPatientTotalAmount = Sum(l => l.PatientAmount);
        OrderTotalSales = Sum(l => l.TotalSalesAmount);
        // The extra discount never takes the patient total below zero, e.g. once every line is gone.
        var lineDiscounts = Sum(l => l.Discount.Value);
        var extraDiscount = Math.Max(0m, Math.Min(ExtraDiscount.Value.Amount, OrderPatientTotalAmount.Amount - lineDiscounts.Amount));
        TotalDiscount = lineDiscounts + new Money(extraDiscount, currency);
        OrderPatientNetTotalAmount = OrderPatientTotalAmount - TotalDiscount;
        OrderNetTotal = OrderPatientTotalAmount - TotalDiscount;
        RemainingAmount = OrderNetTotal - PaidAmount;
    }
}
