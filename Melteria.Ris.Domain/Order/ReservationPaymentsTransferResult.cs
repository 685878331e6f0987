using System.Collections.Generic;
using Melteria.Ris.Reservation;

namespace Melteria.Ris.Order;

/// <summary>
/// The reservation downpayments moved onto an order, each with the order payment it became.
/// </summary>
public class ReservationPaymentsTransferResult
{
    public List<(OrderPaymentEntity OrderPayment, ReservationPaymentEntity ReservationPayment)> TransferredPairs { get; } = new();
}
