/*
 * Reacts to an order-service authorization event. Within one unit of work it checks whether every
 * service of the event's order is either not under pre-authorization, or pre-authorized and also
 * authorized. Only when that holds does it load the order and clear its pending-approval flag. If
 * it cannot get the services query or the order, it logs a critical entry and returns without
 * changing anything.
 */
using FluentResults;

using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.Order;

using Microsoft.Extensions.Logging;

using Volo.Abp.EventBus;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Melteria.Ris.OrderService.EventHandlers;

public class OrderServiceAuthorizedLocalEventHandler :
    LocalEventHandlerBase<OrderServiceAuthorizedLocalEventHandler,OrderServiceAuthorizedLocalEto>
{
    private readonly IOrderServiceManager OrderServiceManager;
    private readonly IOrderManager OrderManager;
    private readonly ICurrentUser CurrentUser;

    public OrderServiceAuthorizedLocalEventHandler(
        IOrderServiceManager orderServiceManager, IOrderManager orderManager, 
        ICurrentUser currentUser)
    {
        OrderServiceManager = orderServiceManager;
        OrderManager = orderManager;
        CurrentUser = currentUser;
    }

    /// <summary>
    /// The unit of work covers the query and the entity change. No explicit save follows
    /// ChangePendingApproval, so the cleared flag is persisted only when this scope completes.
    /// </summary>
    [UnitOfWork]
    public override async Task ProcessEventAsync(OrderServiceAuthorizedLocalEto eventData, string tenantName)
    {
        Result<IQueryable<OrderServiceEntity>> orderServicesQuerable = await OrderServiceManager.GetQueryableAsync();

        if (orderServicesQuerable.IsFailed)
        {
            Logger.LogCritical("Faild to get order service querable {service}", nameof(OrderServiceAuthorizedLocalEventHandler));
            return;
        }

        //for each service in order, check if service not preauthorized or preauthorized and authorized by user 
        // if all service are ok then change pendingApproval status
        var allServicesAuthorized = orderServicesQuerable.Value.Where(x => x.Order.OrderId == eventData.OrderId)
            .All(s => (s.PreAuthorization == true && s.IsAuthorized == true) || s.PreAuthorization == false);


        // All returns true for an empty sequence, so an order with no matching services also
        // passes and has its flag cleared. A single service with PreAuthorization true and
        // IsAuthorized false keeps the order pending.
        if (!allServicesAuthorized) return;

        Result<OrderEntity> orderEntityResult = await OrderManager.GetAsync(eventData.OrderId);

        if (orderEntityResult.IsFailed)
        {
            Logger.LogCritical("Faild to get order entity {order}", nameof(OrderServiceAuthorizedLocalEventHandler));
            return;
        }

        OrderEntity orderEntity = orderEntityResult.Value;

        orderEntity.ChangePendingApproval(false);
    }

    protected override Dictionary<string, string> GetScopeInformation(
        OrderServiceAuthorizedLocalEto eventData)
    {
        var baseScopeInfo = base.GetScopeInformation(eventData);

        // Adds the tenant and order-service ids to the log scope built by the base class.
        // Dictionary.Add throws if the base already holds either key.
        baseScopeInfo.Add("TenantId", eventData.TenantId.ToString());
        baseScopeInfo.Add("OrderServiceId", eventData.OrderServiceId.ToString());

        return baseScopeInfo;
    }
}
