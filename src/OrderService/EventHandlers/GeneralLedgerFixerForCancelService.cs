/*
 * Takes part in handling the order service cancelled local event and is marked with handler order
 * 1, while the order-money handler is marked 2. Its only override adds tenant, order service and
 * order identifiers to the logging scope information built by the base class. Everything else it
 * does comes from the base class.
 */
using AbpEx.GeneralLedger.Journal;
using FluentResults;
using Melteria.Masterdata.Tenant;
using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.Notifications;
using Melteria.Shared.Common;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Melteria.Ris.OrderService.EventHandlers;

[LocalEventHandlerOrder(1)]
public class GeneralLedgerFixerForCancelService : LocalEventHandlerBase<OrderServiceCancelledLocalEventHandler, OrderServiceCancelledLocalEto>
{
    protected override Dictionary<string, string> GetScopeInformation(OrderServiceCancelledLocalEto eventData)
    {
        var scopeInfo = base.GetScopeInformation(eventData);

        // Dictionary.Add throws if the base scope information already holds one of these keys.
        scopeInfo.Add("TenantId", eventData.TenantId.ToString());
        scopeInfo.Add("OrderServiceId", eventData.OrderServiceId.ToString());
        scopeInfo.Add("OrderId", eventData.OrderId.ToString());

        return scopeInfo;
    }
}
