/*
 * Records one payment or refund against an order as a Money amount, with a payment type, a payment
 * method and an optional user shift. Create sets the common fields. CreateRefund builds its
 * payment through Create and then adds the refund reason and comment, which no other member sets.
 * After creation, only the payment method can change.
 */
using System;
using Melteria.Ris.Enums;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Ris.Order;

public class OrderPaymentEntity : CreationAuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public Guid OrderId { get; private set; }
    public Money Amount { get; private set; }
    public PaymentTypeEnum PaymentType { get; private set; }
    public PaymentMethodEnum PaymentMethod { get; private set; }
    public Guid? UserShiftId { get; private set; }
    public Guid? RefundReasonId { get; private set; }
    public string RefundReason { get; private set; }
    public string Comment { get; private set; }

    /// <summary>
    /// The private constructor and private setters leave Create and CreateRefund as the only ways
    /// to build a payment from outside the class.
    /// </summary>
    private OrderPaymentEntity()
    {
    }

    public static OrderPaymentEntity Create(Guid id, Guid orderId, Guid? tenantId, Money amount, PaymentTypeEnum paymentType, PaymentMethodEnum paymentMethod, Guid? userShiftId)
    {
        return new OrderPaymentEntity
        {
            Id = id,
            OrderId = orderId,
            TenantId = tenantId,
            Amount = amount,
            PaymentType = paymentType,
            PaymentMethod = paymentMethod,
            UserShiftId = userShiftId
        };
    }

    /// <summary>
    /// A refund is a payment of type Refund with a negative amount.
    /// </summary>
    public static OrderPaymentEntity CreateRefund(Guid id, Guid orderId, Guid? tenantId, Money refund, PaymentMethodEnum paymentMethod, Guid? userShiftId,
        Guid? refundReasonId, string refundReason, string comment)
    {
        // The sign of the given amount is dropped and the stored amount is always negative, in the
        // same currency: a refund of 50 and one of -50 both store -50, with PaymentType always
        // Refund.
        var payment = Create(id, orderId, tenantId, new Money(-Math.Abs(refund.Amount), refund.Currency), PaymentTypeEnum.Refund, paymentMethod, userShiftId);
        payment.RefundReasonId = refundReasonId;
        payment.RefundReason = refundReason;
        payment.Comment = comment;
        return payment;
    }

    public void ChangePaymentMethod(PaymentMethodEnum paymentMethod)
    {
        PaymentMethod = paymentMethod;
    }
}
