/*
 * Handles the distributed event raised when referring physicians are merged. It passes the
 * surviving physician id, the physician name and the deactivated ids to the order manager's merge
 * inside one unit of work. A failed result is only logged as critical, not thrown, so the event is
 * treated as handled. The logging scope gets the tenant id and the surviving physician id.
 */
using FluentResults;
using Melteria.Ris.Order.Etos;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.Uow;

namespace Melteria.Ris.Order.EventHandlers
{
    public class ReferringPhysicianMergedEventHandler : DistributedEventHandlerBase<ReferringPhysicianMergedEventHandler, MergedReferringPhysicianEto>
    {
        private readonly IOrderManager OrderManager;
        public ReferringPhysicianMergedEventHandler(IOrderManager orderManager)
        {
            OrderManager = orderManager;
        }

        [UnitOfWork]
        public override async Task ProcessEventAsync(MergedReferringPhysicianEto eventData)
        {
            Result updateRefPhysResult = await OrderManager.MergeReferringPhysicianOrder(eventData.ActivatedId, eventData.PhysicianName, eventData.DeActivatedIds);

            if (updateRefPhysResult.IsFailed) Logger.LogCritical("Faild to update Referring Physicians {service}", nameof(ReferringPhysicianMergedEventHandler));
        }

        protected override Dictionary<string, string> GetScopeInformation(MergedReferringPhysicianEto eventData)
        {
            var dict = base.GetScopeInformation(eventData);
            dict.Add("TenantId", eventData.TenantId.ToString());
            dict.Add("MergedToReferringPhysician", eventData.ActivatedId.ToString());
            return dict;
        }
    }


}
