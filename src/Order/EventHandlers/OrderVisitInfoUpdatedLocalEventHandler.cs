/*
 * On an order-visit-info-updated local event, reloads the order and republishes its visit details
 * as a distributed event through the outbox. Services are resolved lazily from the base class's
 * provider rather than injected, so the constructor takes nothing. If the order lookup yields
 * nothing, the handler logs a warning and publishes no event. Tenant, current user and order id
 * come from the incoming event. Code, comments, diagnosis, clinical notes, priority and referring
 * physician name come from the freshly loaded order.
 */
using FluentResults;
using Melteria.Ris.LocalEventArgs;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Volo.Abp.Uow;

namespace Melteria.Ris.Order.EventHandlers
{
    public class OrderVisitInfoUpdatedLocalEventHandler : LocalEventHandlerBase<OrderVisitInfoUpdatedLocalEventHandler, OrderVisitInfoUpdatedLocalEto>
    {
        public OrderVisitInfoUpdatedLocalEventHandler()
        {
        }

        [UnitOfWork]
        public override async Task ProcessEventAsync(OrderVisitInfoUpdatedLocalEto eventData, string tenantName)
        {
            Logger.LogInformation(
                "Processing Order Visit Info Updated event for OrderId: {OrderId}",
                eventData.OrderId);

            var distributedEventBus = LazyServiceProvider.LazyGetRequiredService<Volo.Abp.EventBus.Distributed.IDistributedEventBus>();
            var orderAppService = LazyServiceProvider.LazyGetRequiredService<IOrderAppService>();

            var orderResult = await orderAppService.GetAsync(eventData.OrderId);
            // Both a null result and a result without a value count as "not found".
            if (orderResult == null || orderResult.Value == null)
            {
                Logger.LogWarning("Order not found for OrderId: {OrderId}", eventData.OrderId);
                return;
            }

            var order = orderResult.Value;

            // With useOutbox the event is stored with the current unit of work and sent after it
            // commits, rather than sent at once.
            await distributedEventBus.PublishAsync(new DistributedEventArgs.OrderVisitInfoUpdatedDistributedEventEto
            {
                TenantId = eventData.TenantId,
                CurrentUser = eventData.CurrentUser,
                OrderId = eventData.OrderId,
                OrderCode = order.Code,
                Comments = order.Comments,
                Diagnosis = !string.IsNullOrWhiteSpace(order.Diagnosis)
                    ? new[] { order.Diagnosis }
                    : Array.Empty<string>(),
                ClinicalNotes = order.ClinicalNotes,
                Priority = order.Priority,
                ReferringPhysicianName = order.ReferringPhysician?.Name
            }, useOutbox: true);

            Logger.LogInformation(
                "Order Visit Info Updated distributed event published for OrderId: {OrderId}",
                eventData.OrderId);
        }

        protected override Dictionary<string, string> GetScopeInformation(OrderVisitInfoUpdatedLocalEto eventData)
        {
            var dict = base.GetScopeInformation(eventData);
            // Dictionary.Add throws if the base scope already contains either key.
            dict.Add("TenantId", eventData.TenantId.ToString());
            dict.Add("OrderId", eventData.OrderId.ToString());
            return dict;
        }
    }
}
