/*
 * Forwards the rejection of a RIS-sourced approval request to the outcome notifier under the
 * event's tenant. It uses the same module and null-reference filter as the approved handler, and
 * unlike approval it calls nothing on the order service itself.
 */
using Melteria.RequestsPortal.ApprovalRequests.Etos;
using Melteria.Ris.Notifications;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;

namespace Melteria.Ris.OrderService.EventHandlers;

public class ApprovalRequestRejectedEventHandler
    : IDistributedEventHandler<ApprovalRequestRejectedEto>, ITransientDependency
{
    private readonly IRisApprovalOutcomeNotifier _notifier;
    private readonly ICurrentTenant _currentTenant;

    public ApprovalRequestRejectedEventHandler(
        IRisApprovalOutcomeNotifier notifier,
        ICurrentTenant currentTenant)
    {
        _notifier = notifier;
        _currentTenant = currentTenant;
    }

    public async Task HandleEventAsync(ApprovalRequestRejectedEto eventData)
    {
        if (!ApprovalRequestApprovedEventHandler.IsForRis(eventData.SourceModule)
            || eventData.SourceReferenceId is null)
            return;

        using (_currentTenant.Change(eventData.TenantId))
        {
            // The rejection reason is preferred; when it is null the comment is passed instead,
            // and both may be null.
            await _notifier.NotifyRejectedAsync(eventData.SourceReferenceId.Value, eventData.Reason ?? eventData.Comment);
        }
    }
}
