/*
 * Recomputes an order's urgent-request flag after a service's stat flag changes. Within one unit
 * of work it asks whether any service of the event's order has Stat set, then writes that answer
 * to the order through ChangeUrgentRequest. The flag can be set or cleared, because it follows all
 * of the order's services as the query sees them, not only the service that changed. Failing to
 * get the query or the order ends the handler with a critical log.
 */
using FluentResults;

using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.Order;

using Microsoft.Extensions.Logging;

using Volo.Abp.EventBus;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Melteria.Ris.OrderService.EventHandlers;

public class OrderServiceStatChangedLocalEventHandler :
    LocalEventHandlerBase<OrderServiceStatChangedLocalEventHandler,OrderServiceStatChangedLocalEto>
{
    private readonly IOrderServiceManager OrderServiceManager;
    private readonly IOrderManager OrderManager;
    private readonly ICurrentUser CurrentUser;

    public OrderServiceStatChangedLocalEventHandler(
        IOrderServiceManager orderServiceManager, IOrderManager orderManager, 
        ICurrentUser currentUser)
    {
        OrderServiceManager = orderServiceManager;
        OrderManager = orderManager;
        CurrentUser = currentUser;
    }

    [UnitOfWork]
    public override async Task ProcessEventAsync(OrderServiceStatChangedLocalEto eventData, string tenantName)
    {
        Result<IQueryable<OrderServiceEntity>> orderServicesQuerable = await OrderServiceManager.GetQueryableAsync();

        if (orderServicesQuerable.IsFailed)
        {
            Logger.LogCritical("Faild to get order service querable {service}", nameof(OrderServiceStatChangedLocalEventHandler));
            return;
        }

        // if any service in order is stat then the order is an urgent request
        var anyServiceStat = orderServicesQuerable.Value.Where(x => x.Order.OrderId == eventData.OrderId)
            .Any(s => s.Stat);

        // The Any query has already run when the order is loaded. An order with no matching
        // services gives false, which clears the urgent flag.
        Result<OrderEntity> orderEntityResult = await OrderManager.GetAsync(eventData.OrderId);

        if (orderEntityResult.IsFailed)
        {
            Logger.LogCritical("Faild to get order entity {order}", nameof(OrderServiceStatChangedLocalEventHandler));
            return;
        }

        OrderEntity orderEntity = orderEntityResult.Value;

        // No explicit save follows, so persisting the new flag depends on the unit of work around
        // this method.
        orderEntity.ChangeUrgentRequest(anyServiceStat);
    }

    protected override Dictionary<string, string> GetScopeInformation(
        OrderServiceStatChangedLocalEto eventData)
    {
        var baseScopeInfo = base.GetScopeInformation(eventData);

        baseScopeInfo.Add("TenantId", eventData.TenantId.ToString());
        // Adds the tenant and order-service ids to the base log scope. Add throws if the base
        // already holds either key.
        baseScopeInfo.Add("OrderServiceId", eventData.OrderServiceId.ToString());

        return baseScopeInfo;
    }
}
