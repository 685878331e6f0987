/*
 * Input records for reservations: the services to book, the create/update payload, list filters,
 * and cancel-with-refund and downpayment requests. Positional records hold the required service
 * fields, while optional extras are init-only properties that take their defaults when omitted.
 */
using Melteria.Ris.Enums;
using Melteria.Ris.Shared;
using Volo.Abp.Application.Dtos;

namespace Melteria.Ris.Reservation;

/// <summary>
/// A service to book. Quantity books that many consecutive reservations, each TimeConsumed
/// minutes after the previous one.
/// </summary>
public record ReservationServiceCreateUpdateDto(
    Guid RoomId,
    string RoomName,
    Guid ProviderId,
    string ProviderName,
    Guid CoveragePlanId,
    string CoveragePlanName,
    Guid CoveragePlanServiceId,
    Guid ServiceId,
    string ServiceName,
    decimal InsurancePrice,
    decimal PatientPrice,
    decimal SalesTotal,
    bool RequiredPerformaingPhyscian,
    int TimeConsumed,
    bool Refundable,
    decimal RefundablePercentage,
    decimal? NotificationDays,
    string RoomNotificationSettingsName,
    string ReferringPhysicianNotificationSettingsName,
    string DoctorNotificationSettingsName,
    int NotificationSettingsId,
    Guid? PerformingPhysicianId,
    string PerformingPhysicianName)
{
    /// <summary>
    /// Defaults to 1 when not set. Example: Quantity 3, TimeConsumed 15 and a 09:00 date give
    /// bookings at 09:00, 09:15 and 09:30.
    /// </summary>
    public int Quantity { get; init; } = 1;

    /// <summary>
    /// ReferenceServicePrice and the notes below are optional and stay null when omitted.
    /// </summary>
    public decimal? ReferenceServicePrice { get; init; }

    public string ProviderInactiveNotice { get; init; }

    public string CoveragePlanSuspensionNotes { get; init; }

    public string Preparation { get; init; }
}

/// <summary>
/// Shared by CreateAsync and UpdateAsync of IReservationAppService.
/// </summary>
public class CreateUpdateReservationDto
{
    public Guid PatientId { get; set; }

    public string PatientName { get; set; }

    public string PatientCode { get; set; }

    public bool VipPatient { get; set; }

    public Guid BranchId { get; set; }

    public string BranchName { get; set; }

    public DateTime ReservationDate { get; set; }

    /// <summary>
    /// Initialised to empty lists, so a payload without these keys yields empty collections instead
    /// of null.
    /// </summary>
    public List<ReservationServiceCreateUpdateDto> Services { get; set; } = new();

    public string Comment { get; set; }

    public List<ReservationProviderDocumentDto> ReservationProviderDocuments { get; set; } = new();

    public ReservationValueObjectDto ReferringPhysician { get; set; }

    public string DoctorComments { get; set; }

    /// <summary>
    /// Defaults to false; counterpart of the confirmScheduleOverride parameter on RescheduleAsync.
    /// </summary>
    public bool ConfirmScheduleOverride { get; set; }

    /// <summary>
    /// Both downpayment fields are nullable and left unset by default.
    /// </summary>
    public decimal? DownpaymentAmount { get; set; }

    public PaymentMethodEnum? DownpaymentPaymentMethod { get; set; }
}

/// <summary>
/// Singular and plural forms of the patient and branch filters sit side by side; paging and sorting
/// come from the base class.
/// </summary>
public class ReservationGetListDto : PagedAndSortedResultRequestDto
{
    public Guid? PatientId { get; set; }

    public List<Guid> PatientIds { get; set; }

    public Guid? BranchId { get; set; }

    public List<Guid> BranchIds { get; set; }

    public List<Guid> RoomIds { get; set; }

    public List<Guid> ServiceIds { get; set; }

    public List<Guid> Ids { get; set; }

    /// <summary>
    /// A single DateTime, while the range bounds below are strings.
    /// </summary>
    public DateTime? ReservationDate { get; set; }

    /// <summary>Lower bound of the reservation date, "yyyy-MM-dd HH:mm:ss".</summary>
    public string ReservationDateFrom { get; set; }

    /// <summary>Upper bound of the reservation date, "yyyy-MM-dd HH:mm:ss".</summary>
    public string ReservationDateTo { get; set; }

    public ReservationStatusEnum? Status { get; set; }

    public string Code { get; set; }

    public string PatientCode { get; set; }

    public Guid? ProviderId { get; set; }
}

public class CancelWithRefundDto
{
    public CancellationReasonDto CancellationReason { get; set; }

    /// <summary>Amount returned from the active downpayments, oldest first; zero refunds nothing.</summary>
    public decimal RefundAmount { get; set; }

    /// <summary>
    /// Not nullable, so an omitted value reads as Cash, the enum's zero.
    /// </summary>
    public PaymentMethodEnum RefundPaymentMethod { get; set; }
}

public class ReservationDownpaymentDto
{
    public decimal Amount { get; set; }

    /// <summary>USD or EUR; anything else is EGP.</summary>
    public string CurrencyCode { get; set; }

    /// <summary>
    /// An omitted value reads as Cash, the enum's zero.
    /// </summary>
    public PaymentMethodEnum PaymentMethod { get; set; }

    public string Comment { get; set; }
}

public class UpdateReservationCommentDto
{
    public string Comment { get; set; }
}
