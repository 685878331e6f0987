using System;
using System.ComponentModel.DataAnnotations.Schema;
using Melteria.Ris.Enums;
using Volo.Abp.Domain.Entities;

namespace Melteria.Ris.OrderService;

/// <summary>
/// The priced line of one ordered service inside an order's money record. Amounts are the unit
/// price times the quantity; the discount reduces the patient's share only.
/// </summary>
public class OrderServiceLineItem : Entity<Guid>
{
    public Guid OrderId { get; private set; }
    public Guid ServiceId { get; private set; }
    public int Quantity { get; private set; }
    public ServicePrice UnitServicePrice { get; private set; }
    public Money PatientAmount { get; private set; }
    public Money InsuranceAmount { get; private set; }
    public Money TotalSalesAmount { get; private set; }
    public Discount Discount { get; private set; }
    public Money DiscountedPatientAmount { get; private set; }

    /// <summary>
    /// What the line earns after its discount: the total sales less the discount.
    /// </summary>
    [NotMapped]
    public Money NetTotal => Discount == null ? TotalSalesAmount : TotalSalesAmount - Discount.Value;

    private OrderServiceLineItem()
    {
    }

    public OrderServiceLineItem(Guid orderId, Guid serviceId, int quantity, ServicePrice unitServicePrice)
        : base(Guid.NewGuid())
    {
        OrderId = orderId;
        ServiceId = serviceId;
        Quantity = quantity;
        UnitServicePrice = unitServicePrice;
        PatientAmount = unitServicePrice.PatientAmount * quantity;
        InsuranceAmount = unitServicePrice.InsuranceAmount * quantity;
        TotalSalesAmount = PatientAmount + InsuranceAmount;
        Discount = EmptyDiscount.Zero;
        DiscountedPatientAmount = unitServicePrice.PatientAmount * quantity;
    }

    /// <summary>
    /// Returns the same line with the discount taken off the patient amount.
    /// </summary>
    public OrderServiceLineItem ApplyDiscount(Discount discount)
    {
        Discount = discount;
        DiscountedPatientAmount = PatientAmount - discount.Value;
        return this;
    }
}
