/*
 * Reacts to an order being created by moving every reservation linked to that order's services to
 * the Ordered status, within one unit of work. It reads the order services through a queryable
 * from the order service manager. It then passes the resulting reservation and service id pairs to
 * the reservation manager.
 */
namespace Melteria.Masterdata.CoveragePlan.EventHandlers;

using Melteria.Ris.LocalEventArgs;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Uow;
using Volo.Abp.Users;

public class OrderCreatedLocalEventHandler : LocalEventHandlerBase<OrderCreatedLocalEventHandler, OrderCreatedLocalEto>
{
    private readonly Ris.OrderService.IOrderServiceManager OrderServiceManager;
    private readonly Ris.Reservation.IReservationManager ReservationManager;
    private readonly ICurrentUser CurrentUser;
    public OrderCreatedLocalEventHandler(Ris.OrderService.IOrderServiceManager orderServiceManager, Ris.Reservation.IReservationManager reservationManager, ICurrentUser currentUser)
    {
        OrderServiceManager = orderServiceManager;
        ReservationManager = reservationManager;
        CurrentUser = currentUser;
    }

    [UnitOfWork]
    public override async Task ProcessEventAsync(OrderCreatedLocalEto eventData, string tenantName)
    {
        var orderServicesQuerable = await OrderServiceManager.GetQueryableAsync();
        // A failed queryable is logged, and the event ends without changing any reservations.
        if (orderServicesQuerable.IsFailed)
        {
            Logger.LogCritical("Faild to get order service querable {service}", nameof(OrderCreatedLocalEventHandler));
            return;
        }
        // Only this order's services that carry a reservation are kept. The query runs at ToList
        // and the pairs are built in memory. An order with no reserved services still passes an
        // empty list on to the reservation manager.
        var orderServices = orderServicesQuerable.Value.Where(x => x.Order.OrderId == eventData.OrderId && x.ReservationId != null)
            .ToList().Select(x => (x.ReservationId!.Value, x.ServiceId)).ToList();

        await ReservationManager.ChangeOrderReservationsStatusAsync(orderServices, Ris.Enums.ReservationStatusEnum.Ordered);

        Logger.LogInformation("Reservation Service Status Updated {service}", nameof(OrderCreatedLocalEventHandler));
    }

    /// <summary>
    /// Adds TenantId and OrderId to the base scope values. Dictionary.Add throws if the base
    /// already holds either key.
    /// </summary>
    protected override Dictionary<string, string> GetScopeInformation(OrderCreatedLocalEto eventData)
    {
        Dictionary<string, string> scopeInfo = base.GetScopeInformation(eventData);
        scopeInfo.Add("TenantId", eventData.TenantId.ToString());
        scopeInfo.Add("OrderId", eventData.OrderId.ToString());
        return scopeInfo;
    }
}
