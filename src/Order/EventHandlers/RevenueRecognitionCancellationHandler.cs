/*
 * Reacts to a local order-service cancellation event by running revenue recognition for that order
 * service under the tenant the event carries, so tenant-filtered data access inside the service
 * sees that tenant's records.
 */
using System.Threading.Tasks;
using Melteria.Ris.LocalEventArgs;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.MultiTenancy;

namespace Melteria.Ris.Order.EventHandlers;

public class RevenueRecognitionCancellationHandler :
    ILocalEventHandler<OrderServiceCancelledLocalEto>,
    ITransientDependency
{
    private readonly RevenueRecognitionService _recognitionService;
    private readonly ICurrentTenant _currentTenant;

    public RevenueRecognitionCancellationHandler(
        RevenueRecognitionService recognitionService,
        ICurrentTenant currentTenant)
    {
        _recognitionService = recognitionService;
        _currentTenant = currentTenant;
    }

    public async Task HandleEventAsync(OrderServiceCancelledLocalEto eventData)
    {
        // The tenant switch lasts only for the using block and is restored when it is disposed.
        using (_currentTenant.Change(eventData.TenantId))
        {
            await _recognitionService.RecognizeForCancellationAsync(eventData.OrderServiceId);
        }
    }
}
