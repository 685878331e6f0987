/*
 * When an order service is cancelled, removes that service's line item from the order's money
 * record, inside a unit of work and with handler order 2. It loads all order services of the
 * order, finds the cancelled one by id to learn its service id, and removes the line item for that
 * service id.
 */
using AbpEx.GeneralLedger.Journal;
using FluentResults;
using Melteria.Ris.Args;
using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.Notifications;
using Melteria.Shared.Common;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Melteria.Ris.OrderService.EventHandlers;

[LocalEventHandlerOrder(2)]
public class OrderMoneyFixerForCancelService : LocalEventHandlerBase<OrderServiceCancelledLocalEventHandler, OrderServiceCancelledLocalEto>
{
    [UnitOfWork]
    public override async Task ProcessEventAsync(OrderServiceCancelledLocalEto eventData, string tenantName)
    {

        // Both managers are resolved through the lazy service provider when the event is
        // processed, not through constructor injection.
        var orderMoneyManager = LazyServiceProvider.LazyGetRequiredService<OrderMoneyManager>();
        var orderServiceManager = LazyServiceProvider.LazyGetRequiredService<OrderServiceManager>();


        List<OrderServiceEntity> orderServiceEntities =[.. await orderServiceManager.GetByOrderIdAsync(eventData.OrderId)];
        // First throws if the cancelled order service is not among the order's services. The
        // lookup is needed because removal takes the catalogue service id, not the order service
        // id.
        var canceledServiceId = orderServiceEntities.First(x => x.Id == eventData.OrderServiceId).ServiceId;

        await orderMoneyManager.RemoveServiceLineItemAsync(eventData.OrderId, canceledServiceId);
    }
}
