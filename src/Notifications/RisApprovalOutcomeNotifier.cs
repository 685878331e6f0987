/*
 * Tells a patient whether an order service's pre-authorisation was approved, rejected or
 * suspended. Each public method supplies a notification name and an optional extra placeholder to
 * the shared DispatchAsync. DispatchAsync loads the order service and looks up the identity user
 * whose user name is the patient code. It addresses the notification to that user, fills the
 * common placeholders and dispatches it. A missing order service is logged and skipped, while a
 * missing patient user is skipped without a log entry.
 */
using System;
using System.Threading.Tasks;
using Dignite.Abp.Notifications;
using Melteria.Ris.OrderService;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity.Integration;

namespace Melteria.Ris.Notifications
{
    /// <summary>
    /// Tells the patient of an order service the outcome of its pre-authorisation. Like
    /// <see cref="RisPatientNotifier"/>, it is addressed to the identity user whose user name is the
    /// patient code, and skipped when there is none.
    /// </summary>
    public class RisApprovalOutcomeNotifier : IRisApprovalOutcomeNotifier, ITransientDependency
    {
        private readonly IRepository<OrderServiceEntity, Guid> _orderServiceRepository;
        private readonly IIdentityUserIntegrationService _identityUserIntegrationService;
        private readonly INotificationDispatchService _notificationDispatchService;
        private readonly ILogger<RisApprovalOutcomeNotifier> _logger;

        public RisApprovalOutcomeNotifier(
            IRepository<OrderServiceEntity, Guid> orderServiceRepository,
            IIdentityUserIntegrationService identityUserIntegrationService,
            INotificationDispatchService notificationDispatchService,
            ILogger<RisApprovalOutcomeNotifier> logger)
        {
            _orderServiceRepository = orderServiceRepository;
            _identityUserIntegrationService = identityUserIntegrationService;
            _notificationDispatchService = notificationDispatchService;
            _logger = logger;
        }

        /// <summary>
        /// Approval carries no extra placeholder, so both extra arguments are null and only the
        /// four common placeholders are sent.
        /// </summary>
        public Task NotifyApprovedAsync(Guid orderServiceId) =>
            DispatchAsync("Ris.OrderService.ApprovalApproved", orderServiceId, null, null);

        public Task NotifyRejectedAsync(Guid orderServiceId, string reason) =>
            DispatchAsync("Ris.OrderService.ApprovalRejected", orderServiceId, "Reason", reason);

        public Task NotifySuspendedAsync(Guid orderServiceId, string comment) =>
            DispatchAsync("Ris.OrderService.ApprovalSuspended", orderServiceId, "Comment", comment);

        private async Task DispatchAsync(string notificationName, Guid orderServiceId, string extraName, string extraValue)
        {
            var orderService = await _orderServiceRepository.FindAsync(orderServiceId, includeDetails: false);
            // An unknown id only produces a warning, so callers never get an exception for it and
            // nothing is dispatched.
            if (orderService == null)
            {
                _logger.LogWarning("Skipping {Notification}: order service {OrderServiceId} not found", notificationName, orderServiceId);
                return;
            }

            // A null patient or a blank or whitespace code skips the lookup and yields no user.
            // Example: a code of three spaces sends nothing and logs nothing.
            var patientUser = string.IsNullOrWhiteSpace(orderService.Patient?.Code)
                ? null
                : await _identityUserIntegrationService.FindByUserNameAsync(orderService.Patient.Code);
            if (patientUser == null)
            {
                return;
            }

            var data = new NotificationData();
            // The recipient is set by storing the patient's user id under the property name that
            // the mapping gives for a subscriber user.
            data.Properties[UserReferenceTypeMapping.GetPropertyName(UserReferenceType.NotificationSubscriberUser)] = patientUser.Id;
            data.WithPlaceholder("PatientName", orderService.Patient.Name)
                .WithPlaceholder("PatientCode", orderService.Patient.Code)
                .WithPlaceholder("OrderCode", orderService.Order.OrderCode)
                .WithPlaceholder("ServiceName", orderService.ServiceName);
            // Rejection adds Reason and suspension adds Comment. A null reason or comment is sent
            // as an empty string rather than left out.
            if (extraName != null)
            {
                data.WithPlaceholder(extraName, extraValue ?? string.Empty);
            }

            await _notificationDispatchService.DispatchAsync(notificationName, data);
        }
    }
}
