using Melteria.RequestsPortal.ApprovalRequests.Etos;
using Melteria.Ris.Notifications;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;

namespace Melteria.Ris.OrderService.EventHandlers;

/// <summary>
/// Reacts to an approved pre-authorisation by authorising the order service, then notifying.
/// </summary>
public class ApprovalRequestApprovedEventHandler
    : IDistributedEventHandler<ApprovalRequestApprovedEto>, ITransientDependency
{
    private readonly IOrderServiceAppService _orderServiceAppService;
    private readonly IRisApprovalOutcomeNotifier _notifier;
    private readonly ICurrentTenant _currentTenant;
    private readonly ILogger<ApprovalRequestApprovedEventHandler> _logger;

    public ApprovalRequestApprovedEventHandler(
        IOrderServiceAppService orderServiceAppService,
        IRisApprovalOutcomeNotifier notifier,
        ICurrentTenant currentTenant,
        ILogger<ApprovalRequestApprovedEventHandler> logger)
    {
        _orderServiceAppService = orderServiceAppService;
        _notifier = notifier;
        _currentTenant = currentTenant;
        _logger = logger;
    }

    public async Task HandleEventAsync(ApprovalRequestApprovedEto eventData)
    {
        // Events raised for other modules, or events with no order service reference, are ignored
        // silently.
        if (!IsForRis(eventData.SourceModule) || eventData.SourceReferenceId is null)
            return;

        var orderServiceId = eventData.SourceReferenceId.Value;

        // Authorisation and notification run under the event's tenant, because distributed events
        // arrive with no ambient tenant.
        using (_currentTenant.Change(eventData.TenantId))
        {
            var result = await _orderServiceAppService.AuthorizeAsync(orderServiceId);
            // On failure the error is only logged and no approval notification is sent. Only the
            // first error message is recorded.
            if (result.IsFailed)
            {
                _logger.LogError(
                    "Failed to authorize order service {OrderServiceId} after approval: {Error}",
                    orderServiceId,
                    result.Errors.Count > 0 ? result.Errors[0] : "unknown");
                return;
            }
            // Notification happens only after a successful authorisation.
            await _notifier.NotifyApprovedAsync(orderServiceId);
        }
    }

    /// <summary>
    /// Case-insensitive, so "ris" and "Ris" also match. This check is shared with the rejected and
    /// suspended handlers.
    /// </summary>
    internal static bool IsForRis(string sourceModule)
        => string.Equals(sourceModule, "RIS", StringComparison.OrdinalIgnoreCase);
}
