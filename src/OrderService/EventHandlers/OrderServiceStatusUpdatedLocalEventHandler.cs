/*
 * Keeps an order in step with a status change on one of its services. It first writes the new
 * status into the order's value object for that service. It then reads all service entities of the
 * order, takes the lowest status among them, maps it to an order status, and updates the order
 * only when that differs. Last, it publishes an OrderServicePerformedEto through the outbox when
 * the change moves the service into the Performed-to-Reported range, coming from below Performed
 * or from ServiceCancelled. All steps share one unit of work, and a failed value-object update
 * does not stop the later steps.
 */
using FluentResults;

using Melteria.Ris.Enums;
using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.Order;

using Microsoft.Extensions.Logging;

using System.Linq.Expressions;

using Volo.Abp.Domain.Entities;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace Melteria.Ris.OrderService.EventHandlers;

public class OrderServiceStatusUpdatedLocalEventHandler : 
    LocalEventHandlerBase<OrderServiceStatusUpdatedLocalEventHandler, OrderServiceStatusUpdatedLocalEto>
{
    private readonly IOrderServiceManager OrderServiceManager;
    private readonly IOrderManager OrderManager;
    private readonly IDistributedEventBus _distributedEventBus;

    public OrderServiceStatusUpdatedLocalEventHandler(
        IOrderServiceManager orderServiceManager, 
        IOrderManager orderManager,
        IDistributedEventBus distributedEventBus)
    {
        OrderServiceManager = orderServiceManager;
        OrderManager = orderManager;
        _distributedEventBus = distributedEventBus;
    }

    [UnitOfWork]
    public override async Task ProcessEventAsync(OrderServiceStatusUpdatedLocalEto eventData, string tenantName)
    {
        // Step 1: Update the OrderService ValueObject to maintain consistency
        Result updateOrderServiceResult = 
            await OrderManager.UpdateOrderServiceValueObjectStatusAsync(
                eventData.OrderServiceId, 
                eventData.NewStatus);

        // This is only logged. The recalculation below reads the service entities, not this value
        // object, so it still runs.
        if (updateOrderServiceResult.IsFailed)
            Logger.LogCritical("Failed to update order service value object status {service}",
                nameof(OrderServiceStatusUpdatedLocalEventHandler));

        // Step 2: Get all order services for this order to recalculate aggregate status
        Result<IQueryable<OrderServiceEntity>> orderServicesQueryable = 
            await OrderServiceManager.GetQueryableAsync();

        if (orderServicesQueryable.IsFailed)
        {
            Logger.LogCritical("Failed to get order service queryable {service}",
                nameof(OrderServiceStatusUpdatedLocalEventHandler));
            return;
        }

        // ToList runs the query once, so Min below works in memory over that snapshot.
        List<OrderServiceEntity> orderServices = orderServicesQueryable.Value
            .Where(x => x.Order.OrderId == eventData.OrderId)
            .ToList();

        // Without this guard, Min would throw on an empty list of enum values. An order with no
        // services keeps its status, and no performed event is published.
        if (!orderServices.Any())
            return; // No services to process

        // Step 3: Get the order entity
        Result<OrderEntity> orderEntity = await OrderManager.GetAsync(eventData.OrderId);
        if (orderEntity.IsFailed)
        {
            Logger.LogCritical("Failed to get order entity {order}",
                nameof(OrderServiceStatusUpdatedLocalEventHandler));
            return;
        }

        // Step 4: Calculate the correct order status based on ALL order services (using minimum/lowest status logic)
        OrderServiceStatusEnum minOrderServiceStatus = orderServices.Min(s => s.OrderServiceStatus);

        // Map OrderServiceStatus to OrderStatus
        OrderStatusEnum newOrderStatus = CalculateOrderStatusFromOrderServiceStatus(minOrderServiceStatus);

        // Step 5: Update order status if it has changed
        if (orderEntity.Value.Status != newOrderStatus)
        {
            // The service status with the lowest underlying enum value decides, so the least
            // advanced service sets the order status. If that lowest status is Arrived, the order
            // becomes Confirmed whatever the others hold. The update runs only when the mapped
            // status differs from the current one.
            await UpdateOrderStatus(orderEntity.Value, newOrderStatus);
        }

        // Step 6: Publish OrderServicePerformedEto only when the service moves from a status
        // below Performed (or from cancelled) into Performed or Reported.
        bool crossedIntoPerformed =
            eventData.NewStatus >= OrderServiceStatusEnum.Performed
            && eventData.NewStatus <= OrderServiceStatusEnum.Reported
            && (eventData.PreviousStatus < OrderServiceStatusEnum.Performed
                || eventData.PreviousStatus == OrderServiceStatusEnum.ServiceCancelled);

        // This relies on the enum's numeric order. A move from below Performed, or from
        // ServiceCancelled, into Performed through Reported inclusive publishes. A move from
        // Performed to Reported, or a repeat of the same status, does not.
        if (crossedIntoPerformed)
        {
            // Resolve the performed service's ServiceId + Branch.Id by primary key and
            // publish the generic ETO.
            Result<OrderServiceEntity> performedServiceResult =
                await OrderServiceManager.GetAsync(eventData.OrderServiceId);
            // A failed load is only logged. The order-status change made above still stands when
            // the unit of work completes.
            if (performedServiceResult.IsFailed)
            {
                Logger.LogCritical(
                    "Failed to load order service {orderServiceId} for performed event",
                    eventData.OrderServiceId);
            }
            else
            {
                OrderServiceEntity performedService = performedServiceResult.Value;
                // ServiceId and Branch.Id come from the loaded entity because the event carries
                // only ids of the order and order service. The publish goes through the outbox
                // after the unit of work completes.
                await _distributedEventBus.PublishAsync(
                    new Melteria.Ris.Order.Etos.OrderServicePerformedEto
                    {
                        TenantId = eventData.TenantId,
                        OrderServiceId = eventData.OrderServiceId,
                        OrderId = eventData.OrderId,
                        ServiceId = performedService.ServiceId,
                        BranchId = performedService.Branch.Id
                    },
                    onUnitOfWorkComplete: true,
                    useOutbox: true);
            }
        }
    }

    /// <summary>
    /// ServiceCancelled maps to Cancelled, and Performed or Reported maps to Completed. The four
    /// statuses listed next map to Confirmed, and any other value falls through to Pending.
    /// </summary>
    private OrderStatusEnum CalculateOrderStatusFromOrderServiceStatus(OrderServiceStatusEnum orderServiceStatus)
    {
        return orderServiceStatus switch
        {
            OrderServiceStatusEnum.ServiceCancelled => OrderStatusEnum.Cancelled,
            OrderServiceStatusEnum.Performed or OrderServiceStatusEnum.Reported => OrderStatusEnum.Completed,
            OrderServiceStatusEnum.AvailableForSchedule or OrderServiceStatusEnum.Arrived 
                or OrderServiceStatusEnum.ArrivedForQueue or OrderServiceStatusEnum.Scheduled => OrderStatusEnum.Confirmed,
            _ => OrderStatusEnum.Pending
        };
    }

    /// <summary>
    /// The manager's result is only logged with the target status and order id. A failed change
    /// leaves the order as it was, and the handler goes on to the performed check.
    /// </summary>
    private async Task UpdateOrderStatus(OrderEntity orderEntity, OrderStatusEnum newStatus)
    {
        Result<OrderEntity> updateResult = OrderManager.UpdateOrderStatus(orderEntity, newStatus);

        if (updateResult.IsFailed)
            Logger.LogCritical("Failed to update order status to {status} for order {orderId}",
                newStatus, orderEntity.Id);
        else
            Logger.LogInformation("Order status updated to {status} for order {orderId}",
                newStatus, orderEntity.Id);
    }

    protected override Dictionary<string, string> GetScopeInformation(OrderServiceStatusUpdatedLocalEto eventData)
    {
        var baseScopeInfo = base.GetScopeInformation(eventData);
        // Both statuses go into the log scope so each entry shows the transition that caused the
        // recalculation. Add throws if the base scope already holds any of these keys.
        baseScopeInfo.Add("TenantId", eventData.TenantId.ToString());
        baseScopeInfo.Add("OrderServiceId", eventData.OrderServiceId.ToString());
        baseScopeInfo.Add("OrderId", eventData.OrderId.ToString());
        baseScopeInfo.Add("PreviousStatus", eventData.PreviousStatus.ToString());
        baseScopeInfo.Add("NewStatus", eventData.NewStatus.ToString());
        return baseScopeInfo;
    }
}
