/*
 * Forwards the suspension of a RIS-sourced approval request to the outcome notifier under the
 * event's tenant. It applies the same module and null-reference filter that the approved handler
 * uses.
 */
using Melteria.RequestsPortal.ApprovalRequests.Etos;
using Melteria.Ris.Notifications;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;

namespace Melteria.Ris.OrderService.EventHandlers;

public class ApprovalRequestSuspendedEventHandler
    : IDistributedEventHandler<ApprovalRequestSuspendedEto>, ITransientDependency
{
    private readonly IRisApprovalOutcomeNotifier _notifier;
    private readonly ICurrentTenant _currentTenant;

    public ApprovalRequestSuspendedEventHandler(
        IRisApprovalOutcomeNotifier notifier,
        ICurrentTenant currentTenant)
    {
        _notifier = notifier;
        _currentTenant = currentTenant;
    }

    public async Task HandleEventAsync(ApprovalRequestSuspendedEto eventData)
    {
        if (!ApprovalRequestApprovedEventHandler.IsForRis(eventData.SourceModule)
            || eventData.SourceReferenceId is null)
            return;

        using (_currentTenant.Change(eventData.TenantId))
        {
            // Only the event comment is passed as the suspension note; there is no reason fallback
            // here as there is in the rejected handler.
            await _notifier.NotifySuspendedAsync(eventData.SourceReferenceId.Value, eventData.Comment);
        }
    }
}
