/*
 * Copies new procedure start and end dates from the event onto the order's matching order-service
 * value object, inside one unit of work. It logs the outcome and never throws on failure.
 */
using FluentResults;

using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.Order;

using Microsoft.Extensions.Logging;

using Volo.Abp.EventBus;
using Volo.Abp.Uow;

namespace Melteria.Ris.OrderService.EventHandlers;

public class OrderServiceProcedureDateUpdatedLocalEventHandler :
    LocalEventHandlerBase<OrderServiceProcedureDateUpdatedLocalEventHandler,
        OrderServiceProcedureDateUpdatedLocalEto>
{
    private readonly IOrderManager OrderManager;

    public OrderServiceProcedureDateUpdatedLocalEventHandler(IOrderManager orderManager)
    {
        OrderManager = orderManager;
    }

    [UnitOfWork]
    public override async Task ProcessEventAsync(OrderServiceProcedureDateUpdatedLocalEto eventData, string tenantName)
    {
        // The dates are passed on as received. Either may be null, which the scope below writes as
        // "null".
        Result updateResult = await OrderManager.UpdateOrderServiceValueObjectProcedureDatesAsync(
            eventData.OrderServiceId, eventData.StartProcedureDate, eventData.EndProcedureDate);

        // A failure is only logged as critical and is neither retried nor rethrown, so the event
        // still counts as handled.
        if (updateResult.IsFailed)
            Logger.LogCritical("Failed to update order service value object procedure dates {service}",
                nameof(OrderServiceProcedureDateUpdatedLocalEventHandler));
        else
            Logger.LogInformation("Order service procedure dates updated for OrderServiceId: {orderServiceId}",
                eventData.OrderServiceId);
    }

    protected override Dictionary<string, string> GetScopeInformation(
        OrderServiceProcedureDateUpdatedLocalEto eventData)
    {
        var baseScopeInfo = base.GetScopeInformation(eventData);

        baseScopeInfo.Add("TenantId", eventData.TenantId.ToString());
        baseScopeInfo.Add("OrderServiceId", eventData.OrderServiceId.ToString());
        baseScopeInfo.Add("OrderId", eventData.OrderId.ToString());
        // The null-conditional ToString with a "null" fallback stops a missing date from becoming
        // a null dictionary value.
        baseScopeInfo.Add("StartProcedureDate", eventData.StartProcedureDate?.ToString() ?? "null");
        baseScopeInfo.Add("EndProcedureDate", eventData.EndProcedureDate?.ToString() ?? "null");

        return baseScopeInfo;
    }
}
