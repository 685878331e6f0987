/*
 * Sends patient notifications when a reservation is created or updated, reacting to local events
 * that carry the reservation id. Each handler calls the notifier once per notification kind, in a
 * fixed order. Every call has its own try/catch, so a failure is logged as a warning and the
 * remaining calls still run. No notifier exception reaches the code that published the event.
 * Creation triggers four notifications; an update triggers only the last two of them.
 */
using System.Threading.Tasks;
using Melteria.Ris.LocalEventArgs;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;

namespace Melteria.Ris.Notifications.EventHandlers;

/// <summary>
/// Registered as a transient dependency, so the container creates a new instance each time the
/// handler is resolved.
/// </summary>
public class ReservationCreatedNotificationHandler :
    ILocalEventHandler<ReservationCreatedLocalEto>, ITransientDependency
{
    private readonly IRisPatientNotifier _notifier;
    private readonly ILogger<ReservationCreatedNotificationHandler> _logger;

    public ReservationCreatedNotificationHandler(
        IRisPatientNotifier notifier,
        ILogger<ReservationCreatedNotificationHandler> logger)
    {
        _notifier = notifier;
        _logger = logger;
    }

    public async Task HandleEventAsync(ReservationCreatedLocalEto eventData)
    {
        // A failure here is caught and logged, and the preparation notices below are still
        // attempted.
        try { await _notifier.NotifyReservationInfoAsync(eventData.ReservationId); }
        catch (System.Exception ex) { _logger.LogWarning(ex, "Failed to dispatch ReservationInfo notification for reservation {ReservationId}", eventData.ReservationId); }

        try { await _notifier.NotifyServicePreparationAsync(eventData.ReservationId); }
        catch (System.Exception ex) { _logger.LogWarning(ex, "Failed to dispatch ServicePreparation notification for reservation {ReservationId}", eventData.ReservationId); }

        try { await _notifier.NotifyServicePrepLocationHoursAsync(eventData.ReservationId); }
        catch (System.Exception ex) { _logger.LogWarning(ex, "Failed to dispatch ServicePrepLocationHours notification for reservation {ReservationId}", eventData.ReservationId); }

        // Runs even if all three earlier notifications failed; each catch logs the reservation id
        // so the failed kind can be traced.
        try { await _notifier.NotifyModalityPatientLimitWarningAsync(eventData.ReservationId); }
        catch (System.Exception ex) { _logger.LogWarning(ex, "Failed to dispatch ModalityPatientLimitWarning notification for reservation {ReservationId}", eventData.ReservationId); }
    }
}

public class ReservationUpdatedNotificationHandler :
    ILocalEventHandler<ReservationUpdatedLocalEto>, ITransientDependency
{
    private readonly IRisPatientNotifier _notifier;
    private readonly ILogger<ReservationUpdatedNotificationHandler> _logger;

    public ReservationUpdatedNotificationHandler(
        IRisPatientNotifier notifier,
        ILogger<ReservationUpdatedNotificationHandler> logger)
    {
        _notifier = notifier;
        _logger = logger;
    }

    public async Task HandleEventAsync(ReservationUpdatedLocalEto eventData)
    {
        // On update, the reservation info and service preparation notices are not sent again; only
        // location hours and the patient limit warning are re-sent.
        try { await _notifier.NotifyServicePrepLocationHoursAsync(eventData.ReservationId); }
        catch (System.Exception ex) { _logger.LogWarning(ex, "Failed to dispatch ServicePrepLocationHours notification for reservation {ReservationId}", eventData.ReservationId); }

        // Runs whether or not the location hours notice succeeded.
        try { await _notifier.NotifyModalityPatientLimitWarningAsync(eventData.ReservationId); }
        catch (System.Exception ex) { _logger.LogWarning(ex, "Failed to dispatch ModalityPatientLimitWarning notification for reservation {ReservationId}", eventData.ReservationId); }
    }
}
