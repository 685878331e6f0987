/*
 * Output records for reservations: the reservation with nested services and provider documents, an
 * export row, duplicate-booking hits and downpayment results.
 */
using Melteria.Ris.Enums;
using Melteria.Ris.Shared;

namespace Melteria.Ris.Reservation;

/// <summary>
/// Patient, branch and referring physician come as small id-name records; Services and
/// ReservationProviderDocuments list the booked items.
/// </summary>
public record ReservationDto(
    Guid Id,
    string Code,
    ReservationValueObjectWithCodeDto Patient,
    bool VipPatient,
    ReservationValueObjectDto Branch,
    DateTime ReservationDate,
    ReservationStatusEnum Status,
    string Comment,
    DateTime CreationTime,
    string Creator,
    DateTime? LastModificationTime,
    string LastModifier,
    List<ReservationServiceDto> Services,
    CancellationReasonDto CancellationReason,
    List<ReservationProviderDocumentDto> ReservationProviderDocuments,
    ReservationValueObjectDto ReferringPhysician,
    string DoctorComments,
    bool OrderHasPreperation,
    ReservationPaymentStatusEnum? PaymentStatus);

/// <summary>
/// Insurance, patient and total prices are carried as given; the record computes nothing from them.
/// </summary>
public record ReservationServiceDto(
    Guid Id,
    Guid ReservationId,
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
    decimal TotalPrice,
    bool RequiredPerformaingPhyscian,
    ServiceStatusEnum Status,
    int TimeConsumed,
    bool Refundable,
    decimal RefundablePercentage,
    decimal? ReferenceServicePrice,
    Guid? PerformingPhysicianId,
    string PerformingPhysicianName);

/// <summary>
/// One row of the reservations export: a booked service with its reservation's fields.
/// </summary>
public record ReservationExportDto(
    DateTime ReservationDate,
    string Code,
    string PatientCode,
    string PatientName,
    string BranchName,
    string RoomName,
    string Status,
    string ProviderName,
    string CoveragePlanName,
    string ServiceName,
    decimal InsurancePrice,
    decimal PatientPrice,
    decimal TotalPrice,
    string CancellationReason,
    string CancellationComment);

/// <summary>
/// Element type returned by CheckDuplicateServicesAsync, pointing at another reservation by id,
/// code and date.
/// </summary>
public record DuplicateReservationServiceDto(
    Guid ReservationId,
    string ReservationCode,
    DateTime ReservationDate,
    string ServiceName,
    string BranchName,
    string RoomName);

/// <summary>
/// Returned by RecordDownpaymentAsync and GetDownpaymentsAsync; currency travels as a code string,
/// not the Currency enum.
/// </summary>
public record ReservationDownpaymentResultDto(
    Guid Id,
    Guid ReservationId,
    decimal Amount,
    string CurrencyCode,
    PaymentMethodEnum PaymentMethod,
    DateTime CreationTime);
