/*
 * Handles the local order-deleted event by deleting every service of the order, resetting the
 * reservations they held, and then publishing a distributed stock-reversal event. Unlike
 * cancellation, the query takes services of any status. It reduces each one to its id, service id
 * and reservation id before the delete, so the reservation step still has that data once the rows
 * are gone. When the query or the delete fails, the handler logs it as critical and returns before
 * any reservation work or publish.
 */
using Melteria.Ris.Enums;
using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.Order.Etos;
using Melteria.Ris.OrderService;
using Melteria.Ris.Reservation;
using Microsoft.Extensions.Logging;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Local;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Uow;
using Volo.Abp.Users;
using Volo.Abp.Validation;

namespace Melteria.Ris.Order.EventHandlers;

public class OrderDeletedLocalEventHandler
    : LocalEventHandlerBase<OrderDeletedLocalEventHandler, OrderDeletedLocalEto>
{
    private readonly IOrderServiceManager OrderServiceManager;

    private readonly IReservationManager ReservationManager;

    private readonly ICurrentUser CurrentUser;
    /// <summary>
    /// Used only for the closing stock-reversal publish.
    /// </summary>
    private readonly IDistributedEventBus _distributedEventBus;

    public OrderDeletedLocalEventHandler(
        IOrderServiceManager orderServiceManager,
        IReservationManager reservationManager,
        ICurrentUser currentUser,
        IDistributedEventBus distributedEventBus)
    {
        OrderServiceManager = orderServiceManager;
        ReservationManager = reservationManager;
        CurrentUser = currentUser;
        _distributedEventBus = distributedEventBus;
    }

    [UnitOfWork]
    public override async Task ProcessEventAsync(OrderDeletedLocalEto eventData, string tenantName)
    {
        var orderServicesQuerable = await OrderServiceManager.GetQueryableAsync();


        if (orderServicesQuerable.IsFailed)
        {
            Logger.LogCritical("Faild to get order service querable {service}", nameof(OrderDeletedLocalEventHandler));
            return;
        }

        // The anonymous projection is materialised here, so later steps read plain values rather
        // than the entities being deleted.
        var orderServices = orderServicesQuerable.Value
            .Where(x => x.Order.OrderId == eventData.OrderId)
            .Select(x => new { OrderServiceId = x.Id, ServiceId = x.ServiceId, ReservationId = x.ReservationId })
            .ToList();

        // All service ids of the order go in one call. An order with no services passes an empty
        // list.
        var serviceOrderDeleteResult= await OrderServiceManager.DeleteManyAsync(orderServices.Select(s => s.OrderServiceId).ToList());

        if (serviceOrderDeleteResult.IsFailed)
        {
            Logger.LogCritical("Faild to delete order services {service}", nameof(OrderDeletedLocalEventHandler));
            return;
        }

        // Services without a reservation have nothing to reset.
        await ReservationManager.ResetOrderReservationsStatusAsync(orderServices.Where(x => x.ReservationId != null).Select(x =>
            (x.ReservationId!.Value, x.ServiceId)).ToList());

        Logger.LogInformation("Reservation Services Status Updated {service}", nameof(OrderDeletedLocalEventHandler));

        // The stock reversal event is published last, after the services are deleted and
        // reservations reset.
        await _distributedEventBus.PublishAsync(new OrderStockReversalEto
        {
            TenantId = eventData.TenantId,
            OrderId = eventData.OrderId
        });

    }

    protected override Dictionary<string, string> GetScopeInformation(OrderDeletedLocalEto eventData)
    {
        // propagate extra data to the scope
        var information = base.GetScopeInformation(eventData);
        // Tags log entries from this handler with the tenant and order ids. Add throws if the base
        // scope already holds either key.
        information.Add("TenantId", eventData.TenantId.ToString());
        information.Add("OrderId", eventData.OrderId.ToString());
        return information;
    }
}
