using System;
using System.Threading.Tasks;

namespace Melteria.Ris.Notifications;

/// <summary>
/// Operator-initiated, in-app alerts about a reservation or order.
/// </summary>
public interface IRisPatientNotifier
{
    /// <summary>
    /// These alerts are keyed by reservation id; payment info below takes an order and payment id
    /// instead.
    /// </summary>
    Task NotifyReservationInfoAsync(Guid reservationId);
    /// <summary>
    /// Operator-initiated, like the other alerts here, and keyed by reservation id.
    /// </summary>
    Task NotifyServicePreparationAsync(Guid reservationId);

    /// <summary>
    /// Operator-initiated payment-confirmed alert for the given order and payment.
    /// </summary>
    Task NotifyPaymentInfoAsync(Guid orderId, Guid paymentId);

    /// <summary>
    /// Operator-initiated "service prep location &amp; hours" alert for the
    /// given reservation.
    /// </summary>
    Task NotifyServicePrepLocationHoursAsync(Guid reservationId);

    /// <summary>
    /// Fires a modality patient-limit warning for the given reservation.
    /// </summary>
    Task NotifyModalityPatientLimitWarningAsync(Guid reservationId);
}
