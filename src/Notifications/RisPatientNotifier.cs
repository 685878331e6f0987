/*
 * Builds and dispatches patient-facing notifications for reservations and orders. Each public
 * method loads the reservation or order with its child collections. It then resolves the patient's
 * identity user by treating the patient code as a user name, and returns without sending when no
 * user is found. Otherwise it fills a NotificationData with that user id and named template
 * placeholders and dispatches it under a fixed notification name. Payment notices also pass a
 * provider or coverage plan permission check, and the limit warning compares the patient's weight
 * and waist with every modality in the reservation's rooms. Most lookup failures are logged and
 * turned into defaults, while a missing reservation or order throws from FirstAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dignite.Abp.Notifications;
using Melteria.Masterdata.Branch;
using Melteria.Masterdata.CoveragePlan;
using Melteria.Masterdata.Modality;
using Melteria.Masterdata.Provider;
using Melteria.Ris.Order;
using Melteria.Ris.Reservation;
using Melteria.UserManagement.Patient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity.Integration;

namespace Melteria.Ris.Notifications
{
    /// <summary>
    /// Holds no state between calls; the permission caches and warning sets are locals created per
    /// call.
    /// </summary>
    public class RisPatientNotifier : IRisPatientNotifier, ITransientDependency
    {
        private readonly IRepository<ReservationEntity, Guid> _reservationRepository;
        private readonly IRepository<OrderEntity, Guid> _orderRepository;
        private readonly IIdentityUserIntegrationService _identityUserIntegrationService;
        private readonly INotificationDispatchService _notificationDispatchService;
        private readonly IPatientAppService _patientAppService;
        private readonly IModalityAppService _modalityAppService;
        private readonly IBranchAppService _branchAppService;
        private readonly IProviderAppService _providerAppService;
        private readonly ICoveragePlanAppService _coveragePlanAppService;
        private readonly ILogger<RisPatientNotifier> _logger;

        public RisPatientNotifier(
            IRepository<ReservationEntity, Guid> reservationRepository,
            IRepository<OrderEntity, Guid> orderRepository,
            IIdentityUserIntegrationService identityUserIntegrationService,
            INotificationDispatchService notificationDispatchService,
            IPatientAppService patientAppService,
            IModalityAppService modalityAppService,
            IBranchAppService branchAppService,
            IProviderAppService providerAppService,
            ICoveragePlanAppService coveragePlanAppService,
            ILogger<RisPatientNotifier> logger)
        {
            _reservationRepository = reservationRepository;
            _orderRepository = orderRepository;
            _identityUserIntegrationService = identityUserIntegrationService;
            _notificationDispatchService = notificationDispatchService;
            _patientAppService = patientAppService;
            _modalityAppService = modalityAppService;
            _branchAppService = branchAppService;
            _providerAppService = providerAppService;
            _coveragePlanAppService = coveragePlanAppService;
            _logger = logger;
        }

        /// <summary>
        /// Sends the general reservation notice with only the shared reservation placeholders; the
        /// only precondition is that the patient resolves to a user.
        /// </summary>
        public async Task NotifyReservationInfoAsync(Guid reservationId)
        {
            var reservation = await LoadReservationWithDetailsAsync(reservationId);
            var patientUserId = await ResolvePatientUserIdAsync(reservation.Patient.Code);
            if (!patientUserId.HasValue)
            {
                return;
            }

            var data = new NotificationData();
            // Every dispatch in this class first stores the patient's user id under the property
            // name mapped for NotificationSubscriberUser, then adds the template placeholders.
            data.Properties[UserReferenceTypeMapping.GetPropertyName(UserReferenceType.NotificationSubscriberUser)] = patientUserId.Value;
            EnrichWithReservationData(data, reservation);

            await _notificationDispatchService.DispatchAsync("Ris.Reservation.Info", data);
        }

        public async Task NotifyServicePreparationAsync(Guid reservationId)
        {
            var reservation = await LoadReservationWithDetailsAsync(reservationId);
            var patientUserId = await ResolvePatientUserIdAsync(reservation.Patient.Code);
            if (!patientUserId.HasValue)
            {
                return;
            }

            // Blank or null preparation texts are dropped before joining, so services with "Fast
            // 6h", null and "No metal" give "Fast 6h; No metal".
            var preparation = string.Join(
                "; ",
                reservation.ResrvationServices
                    .Select(s => s.Preparation)
                    .Where(p => !string.IsNullOrWhiteSpace(p)));

            // Nothing to instruct the patient about — skip rather than send an empty
            // template, which would deliver a blank notification.
            if (string.IsNullOrWhiteSpace(preparation))
            {
                _logger.LogDebug(
                    "Skipping ServicePreparation notification for reservation {ReservationId} - no preparation text on any service",
                    reservationId);
                return;
            }

            var data = new NotificationData();
            data.Properties[UserReferenceTypeMapping.GetPropertyName(UserReferenceType.NotificationSubscriberUser)] = patientUserId.Value;
            EnrichWithReservationData(data, reservation);
            data.WithPlaceholder("ServicePreparation", preparation);

            await _notificationDispatchService.DispatchAsync("Ris.Reservation.ServicePreparation", data);
        }

        /// <summary>
        /// Checks run in this order: payment exists on the order, payment notices are permitted,
        /// patient resolves to a user. The identity lookup is therefore skipped when the notice is
        /// suppressed.
        /// </summary>
        public async Task NotifyPaymentInfoAsync(Guid orderId, Guid paymentId)
        {
            var order = await LoadOrderWithDetailsAsync(orderId);
            var payment = order.OrderPayments.FirstOrDefault(p => p.Id == paymentId);
            if (payment == null)
            {
                _logger.LogWarning(
                    "Payment {PaymentId} not found on order {OrderId} when dispatching PaymentInfo notification",
                    paymentId, orderId);
                return;
            }

            if (!await IsPaymentNotificationAllowedAsync(order))
            {
                _logger.LogDebug(
                    "PaymentInfo notification suppressed for order {OrderId} - PaymentNotificationAllowed is off for every service's provider/coverage plan",
                    orderId);
                return;
            }

            var patientUserId = await ResolvePatientUserIdAsync(order.Patient.Code);
            if (!patientUserId.HasValue)
            {
                return;
            }

            // Only the first service's branch name is used, and it is empty when the order has no
            // services. A missing OrderMoney reports a balance of 0.
            var branchName = order.Services.FirstOrDefault()?.BranchName ?? string.Empty;
            var balance = order.OrderMoney?.RemainingAmount.Amount ?? 0m;

            var data = new NotificationData();
            data.Properties[UserReferenceTypeMapping.GetPropertyName(UserReferenceType.NotificationSubscriberUser)] = patientUserId.Value;
            // Amounts use two decimals in invariant culture, so a payment of 150 becomes "150.00"
            // regardless of server locale.
            data.WithPlaceholder("PatientName", order.Patient.Name)
                .WithPlaceholder("PatientCode", order.Patient.Code)
                .WithPlaceholder("BranchName", branchName)
                .WithPlaceholder("OrderCode", order.Code)
                .WithPlaceholder("AmountPaid", payment.Amount.Amount.ToString("F2", CultureInfo.InvariantCulture))
                .WithPlaceholder("PaymentMethod", payment.PaymentMethod.ToString())
                .WithPlaceholder("Balance", balance.ToString("F2", CultureInfo.InvariantCulture));

            await _notificationDispatchService.DispatchAsync("Ris.Order.PaymentInfo", data);
        }

        // A notification is sent when PaymentNotificationAllowed is on for at least one
        // of the order's services, checked through the service's provider or, failing
        // that, its coverage plan.
        private async Task<bool> IsPaymentNotificationAllowedAsync(OrderEntity order)
        {
            // With no services there is nothing that could turn payment notices off, so they are
            // allowed.
            if (order.Services == null || order.Services.Count == 0)
            {
                return true;
            }

            // These caches live for one call, so several services sharing a provider or plan cause
            // one lookup each.
            var providerAllows = new Dictionary<Guid, bool>();
            var planAllows = new Dictionary<Guid, bool>();

            // Returns on the first service that allows. For example, service A whose provider is
            // off and service B whose plan is on gives true at B. A service with a provider never
            // consults its coverage plan, even when the provider disallows.
            foreach (var service in order.Services)
            {
                bool allowed;
                if (service.ProviderId != Guid.Empty)
                {
                    allowed = await ResolveProviderAllowsAsync(service.ProviderId, providerAllows);
                }
                else if (service.CoveragePlanId != Guid.Empty)
                {
                    allowed = await ResolveCoveragePlanAllowsAsync(service.CoveragePlanId, planAllows);
                }
                else
                {
                    // Service with neither provider nor coverage plan —
                    // there is nothing that can suppress the notification.
                    allowed = true;
                }

                if (allowed)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Defaults to allowed when the result is failed, has no value, or the call throws. That
        /// default is cached too, so the same provider is not retried within this check.
        /// </summary>
        private async Task<bool> ResolveProviderAllowsAsync(Guid providerId, Dictionary<Guid, bool> cache)
        {
            if (cache.TryGetValue(providerId, out var cached))
            {
                return cached;
            }

            var allowed = true;
            try
            {
                var result = await _providerAppService.GetAsync(providerId);
                if (!result.IsFailed && result.Value != null)
                {
                    allowed = result.Value.PaymentNotificationAllowed;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Failed to resolve provider {ProviderId} PaymentNotificationAllowed; defaulting to allowed", providerId);
            }

            cache[providerId] = allowed;
            return allowed;
        }

        /// <summary>
        /// Same rules as the provider lookup: a failed result, a missing value or an exception all
        /// count as allowed, and the outcome is cached per plan id.
        /// </summary>
        private async Task<bool> ResolveCoveragePlanAllowsAsync(Guid coveragePlanId, Dictionary<Guid, bool> cache)
        {
            if (cache.TryGetValue(coveragePlanId, out var cached))
            {
                return cached;
            }

            var allowed = true;
            try
            {
                var result = await _coveragePlanAppService.GetAsync(coveragePlanId);
                if (!result.IsFailed && result.Value != null)
                {
                    allowed = result.Value.PaymentNotificationAllowed;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Failed to resolve coverage plan {CoveragePlanId} PaymentNotificationAllowed; defaulting to allowed", coveragePlanId);
            }

            cache[coveragePlanId] = allowed;
            return allowed;
        }

        /// <summary>
        /// Re-fetches the reservation's branch for its address, map location and working times. A
        /// failed or empty result skips the notice with a warning. An exception from the branch
        /// call is not caught here.
        /// </summary>
        public async Task NotifyServicePrepLocationHoursAsync(Guid reservationId)
        {
            var reservation = await LoadReservationWithDetailsAsync(reservationId);
            var patientUserId = await ResolvePatientUserIdAsync(reservation.Patient.Code);
            if (!patientUserId.HasValue)
            {
                return;
            }

            var branchResult = await _branchAppService.GetAsync(reservation.Branch.Id);
            if (branchResult.IsFailed || branchResult.Value == null)
            {
                _logger.LogWarning(
                    "Failed to load branch {BranchId} for service-prep location/hours notification",
                    reservation.Branch.Id);
                return;
            }

            var branch = branchResult.Value;
            var workingHours = FormatWorkingHours(branch.WorkingTimes);
            // Latitude and longitude are written with invariant culture so the decimal separator
            // is always a dot inside the map query. The placeholder is empty when the branch has
            // no location.
            var mapsUrl = branch.MapsLocation != null
                ? $"https://www.google.com/maps?q={branch.MapsLocation.Latitude.ToString(CultureInfo.InvariantCulture)},{branch.MapsLocation.Longitude.ToString(CultureInfo.InvariantCulture)}"
                : string.Empty;

            var data = new NotificationData();
            data.Properties[UserReferenceTypeMapping.GetPropertyName(UserReferenceType.NotificationSubscriberUser)] = patientUserId.Value;
            data.WithPlaceholder("PatientName", reservation.Patient.Name)
                .WithPlaceholder("PatientCode", reservation.Patient.Code)
                .WithPlaceholder("BranchName", reservation.Branch.Name)
                .WithPlaceholder("BranchAddress", branch.Address ?? string.Empty)
                .WithPlaceholder("BranchMapsUrl", mapsUrl)
                .WithPlaceholder("WorkingHours", workingHours)
                .WithPlaceholder("ReservationDate", reservation.ReservationDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));

            await _notificationDispatchService.DispatchAsync("Ris.Reservation.ServicePrepLocationHours", data);
        }

        /// <summary>
        /// Sends one warning per modality name and limit type where the patient's recorded weight
        /// or waist exceeds a modality's maximum. It looks across every modality in the rooms used
        /// by the reservation's services. Failing to load the patient aborts silently after a log,
        /// and a room whose modalities fail to load is treated as having none.
        /// </summary>
        public async Task NotifyModalityPatientLimitWarningAsync(Guid reservationId)
        {
            var reservation = await LoadReservationWithDetailsAsync(reservationId);
            var patientUserId = await ResolvePatientUserIdAsync(reservation.Patient.Code);
            if (!patientUserId.HasValue)
            {
                return;
            }

            PatientDto patient;
            try
            {
                patient = await _patientAppService.GetAsync(reservation.Patient.Id);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Failed to load patient {PatientId} for modality limit warning", reservation.Patient.Id);
                return;
            }

            // Rooms shared by several services are queried once; a reservation with no services
            // sends nothing.
            var roomIds = reservation.ResrvationServices
                .Select(s => s.RoomId)
                .Distinct()
                .ToList();
            if (roomIds.Count == 0)
            {
                return;
            }

            var modalitiesByRoom = new Dictionary<Guid, List<ModalityDto>>();
            foreach (var roomId in roomIds)
            {
                try
                {
                    // Only the first 1000 modalities returned for a room are checked.
                    var result = await _modalityAppService.GetListAsync(new ModalityGetListDto
                    {
                        RoomId = roomId,
                        MaxResultCount = 1000
                    });
                    // Any exception here, including one from reading the result, leaves the room
                    // with an empty list, so the other rooms are still checked.
                    modalitiesByRoom[roomId] = result.Value.Items.ToList();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Failed to load modalities for room {RoomId}", roomId);
                    modalitiesByRoom[roomId] = new List<ModalityDto>();
                }
            }

            // Values that are empty or do not parse become 0, and a 0 patient value disables that
            // limit check. For example, "92.5" parses to 92.5.
            var patientWeight = decimal.TryParse(patient.Weight, NumberStyles.Number, CultureInfo.InvariantCulture, out var weight) ? weight : 0m;
            var patientWaist = decimal.TryParse(patient.WaistSize, NumberStyles.Number, CultureInfo.InvariantCulture, out var waist) ? waist : 0m;

            // Keys combine modality name and limit type, so a modality with the same name in two
            // rooms warns only once per limit. Because of short-circuiting, Add runs only after
            // the numeric checks pass.
            var warned = new HashSet<string>();
            foreach (var modalities in modalitiesByRoom.Values)
            {
                foreach (var modality in modalities)
                {
                    // A maximum of 0 means no limit. For example, a maximum weight of 150 and a
                    // patient weight of 160 sends a Weight warning with values "160.00" and
                    // "150.00".
                    if (modality.PatientMaxWeight > 0 && patientWeight > 0 && patientWeight > modality.PatientMaxWeight &&
                        warned.Add($"{modality.Name}|Weight"))
                    {
                        await DispatchModalityWarningAsync(patientUserId.Value,
                            reservation.Patient.Name, reservation.Patient.Code,
                            modality.Name, "Weight", patientWeight, modality.PatientMaxWeight);
                    }
                    if (modality.PatientMaxWaistSize > 0 && patientWaist > 0 && patientWaist > modality.PatientMaxWaistSize &&
                        warned.Add($"{modality.Name}|Waist"))
                    {
                        await DispatchModalityWarningAsync(patientUserId.Value,
                            reservation.Patient.Name, reservation.Patient.Code,
                            modality.Name, "Waist", patientWaist, modality.PatientMaxWaistSize);
                    }
                }
            }
        }

        /// <summary>
        /// Each exceeded limit becomes its own dispatch; limitType is "Weight" or "Waist" as passed
        /// by the caller.
        /// </summary>
        private async Task DispatchModalityWarningAsync(
            Guid patientUserId,
            string patientName,
            string patientCode,
            string modalityName,
            string limitType,
            decimal patientValue,
            decimal modalityMax)
        {
            var data = new NotificationData();
            data.Properties[UserReferenceTypeMapping.GetPropertyName(UserReferenceType.NotificationSubscriberUser)] = patientUserId;
            data.WithPlaceholder("PatientName", patientName)
                .WithPlaceholder("PatientCode", patientCode)
                .WithPlaceholder("ModalityName", modalityName)
                .WithPlaceholder("LimitType", limitType)
                .WithPlaceholder("PatientValue", patientValue.ToString("F2", CultureInfo.InvariantCulture))
                .WithPlaceholder("ModalityMax", modalityMax.ToString("F2", CultureInfo.InvariantCulture));

            await _notificationDispatchService.DispatchAsync(
                "Ris.Reservation.ModalityPatientLimitWarning",
                data);
        }

        /// <summary>
        /// Day follows DayOfWeek, where 0 is Sunday and 6 is Saturday, as the dashboards read it.
        /// Out-of-range entries are dropped and the rest are sorted by day, so Day 1 with
        /// 08:00-16:00 gives "Monday 08:00-16:00".
        /// </summary>
        private static string FormatWorkingHours(List<BranchWorkingTimeDto>? workingTimes)
        {
            // Returns an empty string when there are no entries, which leaves the WorkingHours
            // placeholder blank.
            if (workingTimes == null || workingTimes.Count == 0)
            {
                return string.Empty;
            }

            string[] dayNames = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
            // Entries are joined with "; ", so days 3 and 1 give the Monday entry first, then the
            // Wednesday entry.
            return string.Join("; ", workingTimes
                .Where(w => w.Day >= 0 && w.Day < dayNames.Length)
                .OrderBy(w => w.Day)
                .Select(w => $"{dayNames[w.Day]} {w.Start}-{w.End}"));
        }

        /// <summary>
        /// FirstAsync throws when no reservation has this id, and callers let that propagate.
        /// ResrvationServices is eager-loaded because every reservation notice reads it.
        /// </summary>
        private async Task<ReservationEntity> LoadReservationWithDetailsAsync(Guid reservationId)
        {
            var query = await _reservationRepository.WithDetailsAsync(
                x => x.ResrvationServices);
            return await query.FirstAsync(x => x.Id == reservationId);
        }

        /// <summary>
        /// Eager-loads payments and the money summary that the payment notice reads. It throws when
        /// no order has this id.
        /// </summary>
        private async Task<OrderEntity> LoadOrderWithDetailsAsync(Guid orderId)
        {
            var query = await _orderRepository.WithDetailsAsync(
                x => x.OrderPayments,
                x => x.OrderMoney);
            return await query.FirstAsync(x => x.Id == orderId);
        }

        /// <summary>
        /// The patient code serves as the identity user name. A blank code, no matching user or a
        /// failed lookup all give null, and every caller then returns without sending anything.
        /// </summary>
        private async Task<Guid?> ResolvePatientUserIdAsync(string patientCode)
        {
            if (string.IsNullOrWhiteSpace(patientCode))
            {
                return null;
            }

            try
            {
                var userData = await _identityUserIntegrationService.FindByUserNameAsync(patientCode);
                return userData?.Id;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Failed to resolve patient user for code {PatientCode}", patientCode);
                return null;
            }
        }

        /// <summary>
        /// Shared by the Info and ServicePreparation notices. Dates use "yyyy-MM-dd HH:mm" in
        /// invariant culture, and service names are joined with ", ".
        /// </summary>
        private static void EnrichWithReservationData(
            NotificationData data,
            ReservationEntity reservation)
        {
            data.WithPlaceholder("PatientName", reservation.Patient.Name)
                .WithPlaceholder("PatientCode", reservation.Patient.Code)
                .WithPlaceholder("BranchName", reservation.Branch.Name)
                .WithPlaceholder("ReservationDate", reservation.ReservationDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
                .WithPlaceholder(
                    "ServiceNames",
                    string.Join(", ", reservation.ResrvationServices.Select(s => s.ServiceName)));
        }
    }
}
