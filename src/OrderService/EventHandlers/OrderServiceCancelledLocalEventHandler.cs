/*
 * Handles the cancellation of one order service. It releases that service in any linked
 * reservation and cancels the whole order when every service of the order already has the
 * cancelled status. It then marks the service's value object on the order as cancelled and queues
 * a ClaimOrderServiceCanceledEto and an OrderServiceStockReversalEto. If the order service, the
 * services query or the order cannot be loaded, the handler logs a critical entry and stops.
 * Failures of the reservation change, the order cancel or the value-object update are only logged,
 * and processing continues.
 */
using FluentResults;

using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.Order;

using Microsoft.Extensions.Logging;

using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Melteria.Ris.OrderService.EventHandlers;

public class OrderServiceCancelledLocalEventHandler :
    LocalEventHandlerBase<OrderServiceCancelledLocalEventHandler, OrderServiceCancelledLocalEto>
{
    private readonly IOrderServiceManager OrderServiceManager;
    private readonly IOrderManager OrderManager;
    private readonly Melteria.Ris.Reservation.IReservationManager ReservationManager;
    private readonly ICurrentUser CurrentUser;

    private readonly IDistributedEventBus _distributedEventBus;

    public OrderServiceCancelledLocalEventHandler(
        IOrderServiceManager orderServiceManager, IOrderManager orderManager,
        Melteria.Ris.Reservation.IReservationManager reservationManager,
        ICurrentUser currentUser,
        IDistributedEventBus distributedEventBus)
    {
        OrderServiceManager = orderServiceManager;
        OrderManager = orderManager;
        ReservationManager = reservationManager;
        CurrentUser = currentUser;
        _distributedEventBus = distributedEventBus;
    }

    [UnitOfWork]
    public override async Task ProcessEventAsync(OrderServiceCancelledLocalEto eventData, string tenantName)
    {
        Result<OrderServiceEntity> orderServiceResult = await OrderServiceManager.GetAsync(eventData.OrderServiceId);
        if (orderServiceResult.IsFailed)
        {
            Logger.LogCritical("Failed to get order service entity {orderServiceId}", eventData.OrderServiceId);
            return;
        }

        OrderServiceEntity orderService = orderServiceResult.Value;

        // Only a service linked to a reservation touches it. The status change receives a
        // one-element list holding this service's ServiceId, and a failure here is logged without
        // stopping the rest of the cancellation.
        if (orderService.ReservationId != null)
        {
            Result cancelServiceReservationResult = await ReservationManager.ChangeReservationServicesStatusAsync(
                orderService.ReservationId.Value, [orderService.ServiceId],
                Melteria.Ris.Enums.ReservationStatusEnum.ServiceCancelled);

            if (cancelServiceReservationResult.IsFailed)
                Logger.LogCritical(
                    "Failed to cancel service reservation {reservationId} for service {serviceId}",
                    orderService.ReservationId.Value, orderService.ServiceId);
            else
                Logger.LogInformation(
                    "Service reservation cancelled for ReservationId: {reservationId}, ServiceId: {serviceId}",
                    orderService.ReservationId.Value, orderService.ServiceId);
        }

        Result<IQueryable<OrderServiceEntity>> orderServicesQueryable = await OrderServiceManager.GetQueryableAsync();
        if (orderServicesQueryable.IsFailed)
        {
            Logger.LogCritical("Failed to get order service queryable {service}",
                nameof(OrderServiceCancelledLocalEventHandler));
            return;
        }

        // This reads the stored service statuses before the value-object update further down. The
        // order is cancelled here only if the query already sees every service, this one included,
        // as ServiceCancelled. An order with no matching services yields true from All.
        var allServicesCancelled = orderServicesQueryable.Value
            .Where(x => x.Order.OrderId == eventData.OrderId)
            .All(s => s.OrderServiceStatus == Enums.OrderServiceStatusEnum.ServiceCancelled);

        if (allServicesCancelled)
        {
            Result<OrderEntity> orderEntity = await OrderManager.GetAsync(eventData.OrderId);
            if (orderEntity.IsFailed)
            {
                Logger.LogCritical("Failed to get order entity {order}", nameof(OrderServiceCancelledLocalEventHandler));
                return;
            }

            // Cancel returns its result synchronously. The outcome is only logged, and the
            // value-object update below runs either way.
            Result<OrderEntity> cancelOrderResult = OrderManager.Cancel(orderEntity.Value);

            if (cancelOrderResult.IsFailed)
                Logger.LogCritical("Failed to cancel order {orderId}", eventData.OrderId);
            else
                Logger.LogInformation("Order cancelled as all services are cancelled {orderId}", eventData.OrderId);
        }

        // This runs whether or not the order was cancelled. A failure is logged, and both events
        // below are still published.
        Result cancelOrderServiceResult = await OrderManager.UpdateOrderServiceValueObjectStatusAsync(
            eventData.OrderServiceId, Melteria.Ris.Enums.OrderServiceStatusEnum.ServiceCancelled);

        if (cancelOrderServiceResult.IsFailed)
            Logger.LogCritical("Failed to cancel order service value object {orderServiceId}", eventData.OrderServiceId);

        // Here ServiceId carries the order-service id from the event, not the ServiceId sent to
        // the reservation above.
        await _distributedEventBus.PublishAsync(
            new Order.Etos.ClaimOrderServiceCanceledEto
            {
                OrderId = eventData.OrderId,
                ServiceId = eventData.OrderServiceId
            },
            onUnitOfWorkComplete: true,
            useOutbox: true);

        // Both publishes set onUnitOfWorkComplete and useOutbox. The two events go through the
        // outbox and are sent only after the unit of work completes, so a rollback drops them.
        await _distributedEventBus.PublishAsync(
            new Melteria.Ris.Order.Etos.OrderServiceStockReversalEto
            {
                TenantId = eventData.TenantId,
                OrderServiceId = eventData.OrderServiceId,
                OrderId = eventData.OrderId
            },
            onUnitOfWorkComplete: true,
            useOutbox: true);
    }

    protected override Dictionary<string, string> GetScopeInformation(OrderServiceCancelledLocalEto eventData)
    {
        var baseScopeInfo = base.GetScopeInformation(eventData);

        // Adds the tenant, order-service and order ids to the base log scope. Add throws on a key
        // the base already holds.
        baseScopeInfo.Add("TenantId", eventData.TenantId.ToString());
        baseScopeInfo.Add("OrderServiceId", eventData.OrderServiceId.ToString());
        baseScopeInfo.Add("OrderId", eventData.OrderId.ToString());

        return baseScopeInfo;
    }
}
