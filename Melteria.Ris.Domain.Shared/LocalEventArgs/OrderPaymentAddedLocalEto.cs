/*
 * Raised by OrderEntity.AddPayment and AddRefund, naming the order and the new payment.
 */
using System;

namespace Melteria.Ris.LocalEventArgs;

public class OrderPaymentAddedLocalEto : RisLocalEto
{
    public Guid OrderId { get; set; }

    public Guid PaymentId { get; set; }
}
