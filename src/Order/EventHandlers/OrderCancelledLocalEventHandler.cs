/*
 * Handles the local order-cancelled event by cancelling the order's services that are not yet
 * cancelled, then resetting the reservations those services held. It loads the order first because
 * the cancellation reason passed to the services comes from the order entity. When the order
 * lookup, the service query or the cancel call returns a failed result, the handler logs it as
 * critical and returns, so each later step runs only after the earlier ones succeed. The whole run
 * executes inside one unit of work.
 */
using FluentResults;
using Melteria.Ris.Enums;
using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.OrderService;
using Melteria.Ris.Reservation;
using Microsoft.Extensions.Logging;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Uow;
using Volo.Abp.Users;
using Volo.Abp.Validation;

namespace Melteria.Ris.Order.EventHandlers;

public class OrderCancelledLocalEventHandler
    : LocalEventHandlerBase<OrderCancelledLocalEventHandler, OrderCancelledLocalEto>
{
    private readonly IOrderServiceManager OrderServiceManager;

    private readonly IReservationManager ReservationManager;

    private readonly ICurrentUser CurrentUser;

    private readonly IOrderManager OrderManager;

    public OrderCancelledLocalEventHandler(
        IOrderServiceManager orderServiceManager,
        IReservationManager reservationManager,
        ICurrentUser currentUser,
        IOrderManager orderManager)
    {
        OrderServiceManager = orderServiceManager;
        ReservationManager = reservationManager;
        CurrentUser = currentUser;
        OrderManager = orderManager;
    }

    [UnitOfWork]
    public override async Task ProcessEventAsync(OrderCancelledLocalEto eventData, string tenantName)
    {
        var orderEntity = await OrderManager.GetAsync(eventData.OrderId);
        if (orderEntity.IsFailed)
        {
            // The placeholder receives the handler's name, not the order id.
            Logger.LogCritical("Faild to get order entity {order}", nameof(OrderCancelledLocalEventHandler));
            return;
        }

        var orderServicesQuerable = await OrderServiceManager.GetQueryableAsync();


        if (orderServicesQuerable.IsFailed)
        {
            Logger.LogCritical("Faild to get order service querable {service}", nameof(OrderCancelledLocalEventHandler));
            return;
        }

        // Services already marked ServiceCancelled are left out, so CancelManyAsync only gets
        // services that still need cancelling. ToList runs the query once, and that same list
        // feeds both the cancel call and the reservation reset.
        var orderServices = orderServicesQuerable.Value
            .Where(x => x.Order.OrderId == eventData.OrderId && x.OrderServiceStatus != OrderServiceStatusEnum.ServiceCancelled)
            .ToList();

        // The order's single cancellation reason is mapped to the service-level reason value
        // object and applied to every service in the list.
        var cancelOrderServicesResult = await OrderServiceManager.CancelManyAsync(
            orderServices,
            OrderMapper.ToOrderServiceCancellationReasonValueObject(orderEntity.Value.CancellationReason));

        // A failed cancel is logged, and the reservations are then left as they are.
        if (cancelOrderServicesResult.IsFailed)
        {
            Logger.LogCritical("Faild to cancel order services {service}", nameof(OrderCancelledLocalEventHandler));
            return;
        }

        // Services without a reservation have nothing to reset.
        await ReservationManager.ResetOrderReservationsStatusAsync(orderServices.Where(x => x.ReservationId != null).Select(x =>
            (x.ReservationId!.Value, x.ServiceId)).ToList());

        Logger.LogInformation("Reservation Services Status Updated {service}", nameof(OrderCancelledLocalEventHandler));
    }

    protected override Dictionary<string, string> GetScopeInformation(OrderCancelledLocalEto eventData)
    {
        // propagate extra data to the scope
        var information = base.GetScopeInformation(eventData);
        // Adds the tenant and order ids to the logging scope built by the base class.
        // Dictionary.Add throws if the base already put either key in.
        information.Add("TenantId", eventData.TenantId.ToString());
        information.Add("OrderId", eventData.OrderId.ToString());
        return information;
    }
}
