/*
 * Reacts to an order-updated local event by marking the reservations tied to that order's services
 * as EXIST. It reads order services through the order-service manager and keeps those of the
 * event's order that carry a reservation. It then hands all (reservation, service) pairs to the
 * reservation manager in a single call, inside one unit of work. It also adds the tenant and order
 * ids to the logging scope.
 */
using FluentResults;
using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.OrderService;
using Melteria.Ris.Reservation;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Uow;

namespace Melteria.Ris.Order.EventHandlers
{
    public class OrderUpdatedLocalEventHandler : LocalEventHandlerBase<OrderUpdatedLocalEventHandler, OrderUpdatedLocalEto>
    {
        private readonly IOrderServiceManager OrderServiceManager;
        private readonly IReservationManager ReservationManager;
        public OrderUpdatedLocalEventHandler(IOrderServiceManager orderServiceManager, IReservationManager reservationManager)
        {
            OrderServiceManager = orderServiceManager;
            ReservationManager = reservationManager;
        }

        [UnitOfWork]
        public override async Task ProcessEventAsync(OrderUpdatedLocalEto eventData, string tenantName)
        {
            var orderServicesQuerable = await OrderServiceManager.GetQueryableAsync();

            // A failed result changes nothing. The event is only logged as critical and dropped,
            // without throwing.
            if (orderServicesQuerable.IsFailed)
            {
                Logger.LogCritical("Faild to get order service querable {service}", nameof(OrderUpdatedLocalEventHandler));
                return;
            }
            // The first ToList runs the filter in the data store and the projection runs in
            // memory. ReservationId.Value cannot fail there because the Where removed null
            // reservations. An order with no reserved services yields an empty list, which is
            // still passed on.
            List<(Guid reservationId, Guid serviceId)> orderServices = orderServicesQuerable.Value
                .Where(x => x.Order.OrderId == eventData.OrderId && x.ReservationId != null)
                .ToList()
                .Select(x => (x.ReservationId.Value, x.ServiceId)).ToList();
            await ReservationManager.ChangeOrderReservationsStatusAsync(orderServices, Enums.ReservationStatusEnum.EXIST);
            Logger.LogInformation("Reservation Service Status Updated {service}", nameof(OrderUpdatedLocalEventHandler));
        }

        protected override Dictionary<string, string> GetScopeInformation(OrderUpdatedLocalEto eventData)
        {
            var dict = base.GetScopeInformation(eventData);
            // Dictionary.Add throws if the base scope already holds a key with the same name.
            dict.Add("TenantId", eventData.TenantId.ToString());
            dict.Add("OrderId", eventData.OrderId.ToString());
            return dict;
        }
    }


}
