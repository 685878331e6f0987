using System;
using Melteria.Ris.Enums;
using Melteria.Ris.Shared;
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

    public void ChangePaymentMethod(PaymentMethodEnum paymentMethod)
    {
        PaymentMethod = paymentMethod;
    }
}
