/*
 * Domain-layer inputs for reservations, mirroring the application DTOs as mutable classes: create
 * and update payloads, per-service booking data, provider documents and the filter used to build
 * reservation queries. Unlike the DTOs, collections here start null, and each service and document
 * carries its ReservationId.
 */
using System;
using System.Collections.Generic;
using Melteria.Ris.Enums;

namespace Melteria.Ris.Args.Reservation;

public record ReservationValueObjectArgs(Guid Id, string Name);

public record ReservationValueObjectWithCodeArgs(Guid Id, string Name, string Code);

/// <summary>
/// Carries the reservation Id chosen by the caller, unlike UpdateReservationArgs.
/// </summary>
public class CreateReservationArgs
{
    public Guid Id { get; set; }
    public ReservationValueObjectWithCodeArgs Patient { get; set; }
    public bool VipPatient { get; set; }
    public ReservationValueObjectArgs Branch { get; set; }
    public DateTime ReservationDate { get; set; }
    public List<CreateReservationServiceArgs> Services { get; set; }
    public string Comment { get; set; }
    public List<ReservationProviderDocumentArgs> ProviderDocuments { get; set; }
    public ReservationValueObjectArgs ReferringPhysician { get; set; }
    public string DoctorComments { get; set; }
}

/// <summary>
/// Has no Id or ReservationDate, so an update cannot move the date through these args.
/// </summary>
public class UpdateReservationArgs
{
    public ReservationValueObjectWithCodeArgs Patient { get; set; }
    public bool VipPatient { get; set; }
    public ReservationValueObjectArgs Branch { get; set; }
    public List<CreateReservationServiceArgs> Services { get; set; }
    public string Comment { get; set; }
    public List<ReservationProviderDocumentArgs> ProviderDocuments { get; set; }
    public ReservationValueObjectArgs ReferringPhysician { get; set; }
    public string DoctorComments { get; set; }
}

/// <summary>
/// TotalPrice here takes the place of SalesTotal in the DTO, and the notification settings are
/// absent.
/// </summary>
public class CreateReservationServiceArgs
{
    public Guid Id { get; set; }
    public Guid ReservationId { get; set; }
    public Guid RoomId { get; set; }
    public string RoomName { get; set; }
    public Guid ProviderId { get; set; }
    public string ProviderName { get; set; }
    public Guid CoveragePlanId { get; set; }
    public string CoveragePlanName { get; set; }
    public Guid CoveragePlanServiceId { get; set; }
    public Guid ServiceId { get; set; }
    public string ServiceName { get; set; }
    public decimal InsurancePrice { get; set; }
    public decimal PatientPrice { get; set; }
    public decimal TotalPrice { get; set; }
    public bool RequiredPerformaingPhyscian { get; set; }
    public int TimeConsumed { get; set; }
    public bool Refundable { get; set; }
    public decimal RefundablePercentage { get; set; }
    public decimal? ReferenceServicePrice { get; set; }
    public string ProviderInactiveNotice { get; set; }
    public string CoveragePlanSuspensionNotes { get; set; }
    public string Preparation { get; set; }
    /// <summary>
    /// Plain int with no initializer, so it is 0 unless set, unlike the DTO's default of 1.
    /// </summary>
    public int Quantity { get; set; }
    public Guid? PerformingPhysicianId { get; set; }
    public string PerformingPhysicianName { get; set; }
}

/// <summary>
/// Each document records its ReservationId, which ReservationProviderDocumentDto lacks.
/// </summary>
public class ReservationProviderDocumentArgs
{
    public Guid ReservationId { get; set; }
    public Guid CoveragePlanId { get; set; }
    public string CoveragePlanName { get; set; }
    public string Text { get; set; }
    public string Description { get; set; }
    public Guid DocumentId { get; set; }
    public bool Required { get; set; }
}

/// <summary>
/// Only list forms of the branch filter exist here; the DTO's single BranchId has no field.
/// </summary>
public class ReservationCreateFilteredQueryArgs
{
    public Guid? PatientId { get; set; }
    public List<Guid> BranchIds { get; set; }
    public List<Guid> PatientIds { get; set; }
    /// <summary>
    /// Exact reservation date filter, kept beside the string range bounds.
    /// </summary>
    public DateTime? ReservationDate { get; set; }
    public ReservationStatusEnum? Status { get; set; }
    public List<Guid> Ids { get; set; }
    public List<Guid> ServiceIds { get; set; }
    public List<Guid> RoomIds { get; set; }
    /// <summary>"yyyy-MM-dd HH:mm:ss" or any date the invariant culture reads.</summary>
    public string ReservationDateTo { get; set; }
    /// <summary>"yyyy-MM-dd HH:mm:ss" or any date the invariant culture reads.</summary>
    public string ReservationDateFrom { get; set; }
    public string Code { get; set; }
    public string PatientCode { get; set; }
    public Guid? ProviderId { get; set; }
}
