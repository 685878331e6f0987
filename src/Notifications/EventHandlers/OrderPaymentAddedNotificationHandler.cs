/*
 * Handles the local event raised when a payment is added to an order, and turns it into a patient
 * PaymentInfo notification unless the payment is a refund. It first loads the order with its
 * payments to check the payment type, and only then calls the patient notifier. Failures while
 * dispatching are logged as warnings and swallowed. The refund lookup is outside that try, so its
 * failures propagate to the event publisher.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Melteria.Ris.Enums;
using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.Order;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;

namespace Melteria.Ris.Notifications.EventHandlers
{
    public class OrderPaymentAddedNotificationHandler
        : ILocalEventHandler<OrderPaymentAddedLocalEto>, ITransientDependency
    {
        private readonly IRisPatientNotifier _notifier;
        private readonly IRepository<OrderEntity, Guid> _orderRepository;
        private readonly ILogger<OrderPaymentAddedNotificationHandler> _logger;

        public OrderPaymentAddedNotificationHandler(
            IRisPatientNotifier notifier,
            IRepository<OrderEntity, Guid> orderRepository,
            ILogger<OrderPaymentAddedNotificationHandler> logger)
        {
            _notifier = notifier;
            _orderRepository = orderRepository;
            _logger = logger;
        }

        /// <summary>
        /// The refund check runs before the notifier is called, so refunds never reach the
        /// notifier's own payment lookup or permission checks.
        /// </summary>
        public async Task HandleEventAsync(OrderPaymentAddedLocalEto eventData)
        {
            // PaymentInfo describes money taken from the patient - skip refunds so the
            // patient does not get a payment notice for a refund.
            if (await IsRefundAsync(eventData.OrderId, eventData.PaymentId))
            {
                _logger.LogDebug(
                    "Skipping payment notifications for refund {PaymentId} on order {OrderId}",
                    eventData.PaymentId, eventData.OrderId);
                return;
            }

            // A failed notification only costs the patient a message, so the exception is logged
            // rather than rethrown into the event bus.
            try
            {
                await _notifier.NotifyPaymentInfoAsync(eventData.OrderId, eventData.PaymentId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Failed to dispatch PaymentInfo notification for order {OrderId} payment {PaymentId}",
                    eventData.OrderId, eventData.PaymentId);
            }
        }

        /// <summary>
        /// FirstAsync throws when no order has this id. A payment id not found among the order's
        /// payments counts as not a refund, so the notifier is still called and logs its own
        /// warning for the missing payment.
        /// </summary>
        private async Task<bool> IsRefundAsync(Guid orderId, Guid paymentId)
        {
            // Eager-loads OrderPayments so the payment can be found in memory below.
            var query = await _orderRepository.WithDetailsAsync(x => x.OrderPayments);
            var order = await query.FirstAsync(x => x.Id == orderId);
            var payment = order.OrderPayments.FirstOrDefault(p => p.Id == paymentId);
            return payment != null && payment.PaymentType == PaymentTypeEnum.Refund;
        }
    }
}
