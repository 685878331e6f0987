using System;
using Melteria.Ris.Enums;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Ris.Reservation;

/// <summary>
/// A downpayment taken on a reservation, later moved onto the order or refunded.
/// </summary>
public class ReservationPaymentEntity : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public Guid ReservationId { get; private set; }
    public Money Amount { get; private set; }
    public PaymentMethodEnum PaymentMethod { get; private set; }
    public Guid UserShiftId { get; private set; }
    public string Comment { get; private set; }
    public ReservationPaymentStatusEnum Status { get; private set; }
    /// <summary>The order payment this downpayment was moved to, once it was.</summary>
    public Guid? TransferredToOrderPaymentId { get; private set; }

    private ReservationPaymentEntity()
    {
    }

    public static ReservationPaymentEntity Create(Guid id, Guid reservationId, Money amount, PaymentMethodEnum paymentMethod, Guid userShiftId, string comment)
    {
        return new ReservationPaymentEntity
        {
            Id = id,
            ReservationId = reservationId,
            Amount = amount,
            PaymentMethod = paymentMethod,
            UserShiftId = userShiftId,
            Comment = comment,
            Status = ReservationPaymentStatusEnum.Active
        };
    }

    public void MarkAsRefunded()
    {
        Status = ReservationPaymentStatusEnum.Refunded;
    }

    /// <summary>
    /// This payment keeps the refunded part and is marked refunded; the returned new payment holds
    /// the rest and stays active.
    /// </summary>
    public ReservationPaymentEntity SplitForPartialRefund(Money refund, Guid remainderId)
    {
        var remainder = Create(remainderId, ReservationId, Amount - refund, PaymentMethod, UserShiftId, Comment);
        remainder.TenantId = TenantId;
        Amount = refund;
        Status = ReservationPaymentStatusEnum.Refunded;
        return remainder;
    }

    public void MarkTransferredToOrder(Guid orderPaymentId)
    {
        TransferredToOrderPaymentId = orderPaymentId;
    }
}
