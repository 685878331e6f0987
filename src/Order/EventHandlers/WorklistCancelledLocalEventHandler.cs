/*
 * Forwards a local worklist-cancellation event as a distributed event carrying the same study,
 * patient, order-service, user, accession and tenant identifiers. It is written to the outbox and
 * published only when the current unit of work completes.
 */
using System.Threading.Tasks;
using Melteria.Ris.DistributedEventArgs;
using Melteria.Ris.LocalEventArgs;
using Volo.Abp.EventBus.Distributed;

namespace Melteria.Ris.Order.EventHandlers;

public class WorklistCancelledLocalEventHandler : LocalEventHandlerBase<WorklistCancelledLocalEventHandler, OrderServiceWorklistCancelledLocalEto>
{
    /// <summary>
    /// Unlike the worklist-added handler, this one does no lookups or filtering. StudyUid must be
    /// non-null, because its Value is read directly.
    /// </summary>
    public override async Task ProcessEventAsync(OrderServiceWorklistCancelledLocalEto eventData, string tenantName)
    {
        //Get DistributedEventBus
        var distributedEventBus = LazyServiceProvider.LazyGetRequiredService<IDistributedEventBus>();

        //Publish OrderServiceWorklistCancelledDistributedEventEto
        await distributedEventBus.PublishAsync(new OrderServiceWorklistCancelledDistributedEventEto
        {
            DicomStudyId = eventData.DicomStudyId,
            DicomPatientId = eventData.DicomPatientId,
            OrderServiceId = eventData.OrderServiceId,
            CurrentUser = eventData.CurrentUser,
            AccessionNumber = eventData.AccessionNumber,
            StudyUid = eventData.StudyUid.Value,
            TenantId = eventData.TenantId
        }, useOutbox: true, onUnitOfWorkComplete: true);
    }
}
