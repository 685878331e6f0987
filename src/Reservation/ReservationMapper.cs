/*
 * Maps reservations between stored entities and value objects, API DTOs, the argument objects used
 * to create or update reservations, and flat export rows. Outbound, ToReservationDto builds a DTO
 * from an entity by calling the smaller patient, branch, service, cancellation-reason and
 * provider-document mappers below. Inbound, a CreateUpdateReservationDto becomes
 * CreateReservationArgs or UpdateReservationArgs, and the reservation id passed in is stamped on
 * every service and provider document. ToReservationExportDto then flattens a ReservationDto into
 * one row per service. The methods keep no state of their own, but service args get a fresh Guid
 * on every call.
 */
using Melteria.Ris.Args.Reservation;
using Melteria.Ris.Enums;
using Melteria.Ris.Shared;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melteria.Ris.Reservation;
/// <summary>
/// Static extension methods only; besides the extension methods there is one plain static overload
/// of ToUpdateReservationArgs that takes every field as a separate parameter.
/// </summary>
public static class ReservationMapper
{
    /// <summary>
    /// creatorName, lastModifierName and paymentStatus are not read from the entity; they pass
    /// through as given and are null by default. Patient and ResrvationServices are dereferenced
    /// directly, so both must be loaded. CancellationReason, ProviderDocuments and
    /// ReferringPhysician use null-conditional calls, so a missing value gives null, not an empty
    /// list. OrderHasPreperation is true when at least one service has a non-empty Preparation,
    /// e.g. services with Preparation null and "fast" give true.
    /// </summary>
    public static ReservationDto ToReservationDto(this ReservationEntity source, string? creatorName = default, string? lastModifierName = default, ReservationPaymentStatusEnum? paymentStatus = null)
    {
        // ReservationDate goes through DateTime.ToLocalTime: a Local value is unchanged, while Utc
        // or Unspecified values are treated as UTC and shifted to the server's time zone.
        return new ReservationDto(
            Id: source.Id,
            Code: source.Code,
            Patient: source.Patient.ToReservationValueObjectWithCodeDto(),
            VipPatient: source.Patient.IsVip,
            Branch: source.Branch.ToReservationValueObjectDto(),
            ReservationDate: source.ReservationDate.ToLocalTime(),
            Status: source.Status,
            Comment: source.Comment,
            CreationTime: source.CreationTime,
            Creator: creatorName,
            LastModificationTime: source.LastModificationTime,
            LastModifier: lastModifierName,
            Services: source.ResrvationServices.ToReservationServiceDtoList(),
            CancellationReason: source.CancellationReason?.ToCancellationReasonDto(),
            ReservationProviderDocuments: source.ProviderDocuments?.Select(s => s.ToReservationProviderDocumentDto()).ToList(),
            ReferringPhysician: source.ReferringPhysician?.ToReservationValueObjectDto(),
            DoctorComments: source.DoctorComments,
            OrderHasPreperation: source.ResrvationServices.Any(s => !string.IsNullOrEmpty(s.Preparation)),
            PaymentStatus: paymentStatus
            );
    }
    
    /// <summary>
    /// The single optional BranchId becomes a one-element BranchIds list, and a null BranchId gives
    /// null rather than an empty list. Properties not listed keep their defaults.
    /// </summary>
    public static ReservationCreateFilteredQueryArgs ToReservationCreateFilteredQueryArgs(this ReservationGetListDto source)
    {
        return new ReservationCreateFilteredQueryArgs
        {
            PatientId = source.PatientId,
            BranchIds = source.BranchId != null ? new List<Guid> { source.BranchId.Value } : null,
            PatientIds = source.PatientIds,
            ReservationDate = source.ReservationDate,
            Status = source.Status,
            Ids = source.Ids,
            ServiceIds = source.ServiceIds,
            RoomIds = source.RoomIds,
            ReservationDateTo = source.ReservationDateTo,
            ReservationDateFrom = source.ReservationDateFrom,
            Code = source.Code,
            PatientCode = source.PatientCode,
            ProviderId = source.ProviderId,
        };
    }

    /// <summary>
    /// Every service goes through ToCreateReservationServiceArgs, so each call produces new service
    /// ids even for services that already existed. ReservationProviderDocuments has no null check
    /// here, so a null list makes Select throw ArgumentNullException.
    /// </summary>
    public static UpdateReservationArgs ToUpdateReservationArgs(this CreateUpdateReservationDto source, Guid reservationId)
    {
        return new UpdateReservationArgs
        {

            Patient = new ReservationValueObjectWithCodeArgs(source.PatientId, source.PatientName, source.PatientCode),
            Branch = new ReservationValueObjectArgs(source.BranchId, source.BranchName),
            Services = source.Services.Select(s => s.ToCreateReservationServiceArgs(reservationId)).ToList(),
            VipPatient = source.VipPatient,
            ProviderDocuments = source.ReservationProviderDocuments.Select(x => x.ToReservationProviderDocumentArgs(reservationId)).ToList(),
            Comment = source.Comment,
            ReferringPhysician = source.ReferringPhysician?.ToReservationValueObjectArgs(),
            DoctorComments = source.DoctorComments
        };
    }

    /// <summary>
    /// Same result shape as the extension overload above, built from loose parameters. services and
    /// providerDocuments must be non-null. A null referringPhysician gives a null
    /// ReferringPhysician.
    /// </summary>
    public static UpdateReservationArgs ToUpdateReservationArgs(Guid reservationId, Guid patientId, string patientName, string patientCode, bool vipPatient, string comment, Guid branchId, string branchName, List<ReservationServiceCreateUpdateDto> services, List<ReservationProviderDocumentDto> providerDocuments, ReservationValueObjectDto? referringPhysician = null, string doctorComments = null)
    {
        return new UpdateReservationArgs
        {
            Patient = new ReservationValueObjectWithCodeArgs(patientId, patientName, patientCode),
            Branch = new ReservationValueObjectArgs(branchId, branchName),
            Services = services.Select(s => s.ToCreateReservationServiceArgs(reservationId)).ToList(),
            VipPatient = vipPatient,
            ProviderDocuments = providerDocuments.Select(x => x.ToReservationProviderDocumentArgs(reservationId)).ToList(),
            Comment = comment,
            ReferringPhysician = referringPhysician != null ? referringPhysician.ToReservationValueObjectArgs() : null,
            DoctorComments = doctorComments
        };
    }
    /// <summary>
    /// id serves both as the new reservation's Id and as ReservationId on each service arg. Unlike
    /// the two overloads below, this one assigns no ProviderDocuments.
    /// </summary>
    public static CreateReservationArgs ToCreateReservationArgs(this CreateUpdateReservationDto source, Guid id)
    {
        
        // Patient and Branch are rebuilt as value-object args from the DTO's flat id, name and
        // code fields.
        return new CreateReservationArgs
        {
            Id = id,
            Patient = new ReservationValueObjectWithCodeArgs(source.PatientId, source.PatientName, source.PatientCode),
            Branch = new ReservationValueObjectArgs(source.BranchId, source.BranchName),
            ReservationDate = source.ReservationDate,
            Services = source.Services.Select(s=>s.ToCreateReservationServiceArgs(id)).ToList(),
            VipPatient = source.VipPatient,
            Comment = source.Comment,
            ReferringPhysician = source.ReferringPhysician?.ToReservationValueObjectArgs(),
            DoctorComments = source.DoctorComments
        };
    }

    /// <summary>
    /// Branch and services come from the parameters instead of the DTO: passing branchId B makes
    /// Branch use B, and source.BranchId and source.Services are ignored. Comment is still taken
    /// from source.Comment. ProviderDocuments is null-safe here, so a null list yields null.
    /// </summary>
    public static CreateReservationArgs ToCreateReservationArgs(this CreateUpdateReservationDto source, Guid id, string comment, Guid branchId, string branchName, List<ReservationServiceCreateUpdateDto> services)
    {

        return new CreateReservationArgs
        {
            Id = id,
            Patient = new ReservationValueObjectWithCodeArgs(source.PatientId, source.PatientName, source.PatientCode),
            Branch = new ReservationValueObjectArgs(branchId, branchName),
            ReservationDate = source.ReservationDate,
            Services = services.Select(s => s.ToCreateReservationServiceArgs(id)).ToList(),
            VipPatient = source.VipPatient,
            Comment = source.Comment,
            ProviderDocuments = source.ReservationProviderDocuments?.Select(x => x.ToReservationProviderDocumentArgs(id)).ToList(),
            ReferringPhysician = source.ReferringPhysician?.ToReservationValueObjectArgs(),
            DoctorComments = source.DoctorComments
        };
    }

    /// <summary>
    /// Identical to the overload above, except ReservationDate comes from the reservationDate
    /// parameter and source.ReservationDate is ignored.
    /// </summary>
    public static CreateReservationArgs ToCreateReservationArgs(this CreateUpdateReservationDto source, Guid id, string comment, Guid branchId, string branchName, List<ReservationServiceCreateUpdateDto> services,DateTime reservationDate)
    {

        return new CreateReservationArgs
        {
            Id = id,
            Patient = new ReservationValueObjectWithCodeArgs(source.PatientId, source.PatientName, source.PatientCode),
            Branch = new ReservationValueObjectArgs(branchId, branchName),
            ReservationDate = reservationDate,
            Services = services.Select(s => s.ToCreateReservationServiceArgs(id)).ToList(),
            VipPatient = source.VipPatient,
            Comment = source.Comment,
            ProviderDocuments = source.ReservationProviderDocuments?.Select(x => x.ToReservationProviderDocumentArgs(id)).ToList(),
            ReferringPhysician = source.ReferringPhysician?.ToReservationValueObjectArgs(),
            DoctorComments = source.DoctorComments
        };
    }
    /// <summary>
    /// Keeps only Id and Name, so the patient's Code is dropped;
    /// ToReservationValueObjectWithCodeDto keeps it.
    /// </summary>
    public static ReservationValueObjectDto ToReservationValueObjectDto(this ReservationPatientValueObject source)
    {
        return new ReservationValueObjectDto(source.Id, source.Name);
    }

    /// <summary>
    /// Used by ToReservationDto for the Patient field, so the DTO carries the patient code that
    /// exports read back.
    /// </summary>
    public static ReservationValueObjectWithCodeDto ToReservationValueObjectWithCodeDto(this ReservationPatientValueObject source)
    {
        return new ReservationValueObjectWithCodeDto(source.Id, source.Name,source.Code);
    }

    /// <summary>
    /// Branch counterpart of the patient mapper, giving the same id/name DTO shape.
    /// </summary>
    public static ReservationValueObjectDto ToReservationValueObjectDto(this ReservationBranchValueObject source)
    {
        return new ReservationValueObjectDto(source.Id, source.Name);
    }
    /// <summary>
    /// Referring physician counterpart, reached from ToReservationDto only when ReferringPhysician
    /// is not null.
    /// </summary>
    public static ReservationValueObjectDto ToReservationValueObjectDto(this ReservationReferringPhysicianValueObject source)
    {
        return new ReservationValueObjectDto(source.Id, source.Name);
    }
    /// <summary>
    /// Turns an incoming id/name DTO back into args; used for the optional ReferringPhysician when
    /// creating or updating.
    /// </summary>
    public static ReservationValueObjectArgs ToReservationValueObjectArgs(this ReservationValueObjectDto source)
    {
        return new ReservationValueObjectArgs(source.Id, source.Name);
    }

    /// <summary>
    /// Keeps the collection's enumeration order. An empty collection gives an empty list, and a
    /// null one throws from Select.
    /// </summary>
    public static List<ReservationServiceDto> ToReservationServiceDtoList(this ICollection<ReservationServiceEntity> source)
    {
        return source.Select(s => s.ToReservationServiceDto()).ToList();
    }

    /// <summary>
    /// A field-for-field copy. Preparation and Quantity are not carried into the DTO, so
    /// ToReservationDto computes OrderHasPreperation from the entities instead.
    /// </summary>
    public static ReservationServiceDto ToReservationServiceDto(this ReservationServiceEntity source)
    {
        return new ReservationServiceDto(
            Id: source.Id,
            ReservationId: source.ReservationId,
            RoomId: source.RoomId,
            RoomName: source.RoomName,
            ProviderId: source.ProviderId,
            ProviderName: source.ProviderName,
            CoveragePlanId: source.CoveragePlanId,
            CoveragePlanName: source.CoveragePlanName,
            CoveragePlanServiceId: source.CoveragePlanServiceId,
            ServiceId: source.ServiceId,
            ServiceName: source.ServiceName,
            InsurancePrice: source.InsurancePrice,
            PatientPrice: source.PatientPrice,
            TotalPrice: source.TotalPrice,
            RequiredPerformaingPhyscian: source.RequiredPerformaingPhyscian,
            Status: source.Status,
            TimeConsumed: source.TimeConsumed,
            Refundable: source.Refundable,
            RefundablePercentage:source.RefundablePercentage,
            ReferenceServicePrice: source.ReferenceServicePrice,
            PerformingPhysicianId: source.PerformingPhysicianId,
            PerformingPhysicianName: source.PerformingPhysicianName
        );
    }

    /// <summary>
    /// Id is a fresh Guid.NewGuid() on each call, so mapping the same DTO twice gives two different
    /// service ids. TotalPrice is filled from SalesTotal, while InsurancePrice and PatientPrice
    /// copy their namesakes.
    /// </summary>
    public static CreateReservationServiceArgs ToCreateReservationServiceArgs(this ReservationServiceCreateUpdateDto source, Guid reservationId)
    {
        return new CreateReservationServiceArgs
        {
            Id = Guid.NewGuid(),
            ReservationId = reservationId,
            RoomId = source.RoomId,
            RoomName = source.RoomName,
            ProviderId = source.ProviderId,
            ProviderName = source.ProviderName,
            CoveragePlanId = source.CoveragePlanId,
            CoveragePlanName = source.CoveragePlanName,
            CoveragePlanServiceId = source.CoveragePlanServiceId,
            ServiceId = source.ServiceId,
            ServiceName = source.ServiceName,
            InsurancePrice = source.InsurancePrice,
            PatientPrice = source.PatientPrice,
            TotalPrice = source.SalesTotal,
            RequiredPerformaingPhyscian = source.RequiredPerformaingPhyscian,
            TimeConsumed = source.TimeConsumed,
            Refundable = source.Refundable,
            RefundablePercentage = source.RefundablePercentage,
            ReferenceServicePrice = source.ReferenceServicePrice,
            ProviderInactiveNotice = source.ProviderInactiveNotice,
            CoveragePlanSuspensionNotes = source.CoveragePlanSuspensionNotes,
            Preparation = source.Preparation,
            Quantity = source.Quantity,
            PerformingPhysicianId = source.PerformingPhysicianId,
            PerformingPhysicianName = source.PerformingPhysicianName
        };
    }

    /// <summary>
    /// Built through the value object's Create factory instead of a constructor, with arguments in
    /// ReasonId, ReasonText, Comment order.
    /// </summary>
    public static ReservationCancellationReasonValueObject ToReservationCancellationReasonValueObject(this CancellationReasonDto source)
    {
        return ReservationCancellationReasonValueObject.Create(
            source.ReasonId,
            source.ReasonText,
            source.Comment
            );
    }

    /// <summary>
    /// Reverse of the mapper above, copying the same three fields positionally.
    /// </summary>
    public static CancellationReasonDto ToCancellationReasonDto(this ReservationCancellationReasonValueObject source)
    {
        return new CancellationReasonDto
        (
            source.ReasonId,
            source.ReasonText,
            source.Comment
        );
    }

    /// <summary>
    /// Positional copy of the six document fields; the DTO has no reservation id, which is added
    /// back on the way in.
    /// </summary>
    public static ReservationProviderDocumentDto ToReservationProviderDocumentDto(this ReservationProviderDocumentValueObject source)
    {
        return new ReservationProviderDocumentDto
        (
            source.CoveragePlanId,
            source.CoveragePlanName,
            source.Text,
            source.Description,
            source.DocumentId,
            source.Required
        );
    }

    /// <summary>
    /// The reservation id is not in the DTO; the caller's reservationId is stamped on each document
    /// so it matches the services of the same create or update.
    /// </summary>
    public static ReservationProviderDocumentArgs ToReservationProviderDocumentArgs(this ReservationProviderDocumentDto source, Guid reservationId)
    {
        return new ReservationProviderDocumentArgs
        {
            ReservationId = reservationId,
            CoveragePlanId = source.CoveragePlanId,
            CoveragePlanName = source.CoveragePlanName,
            Text = source.Text,
            Description = source.Description,
            DocumentId = source.DocumentId,
            Required = source.Required
        };
    }
    /// <summary>
    /// Produces one row per service, repeating reservation-level fields such as date, code, patient
    /// and branch on each row. A reservation with no services gives an empty list and so no rows at
    /// all.
    /// </summary>
    public static List<ReservationExportDto> ToReservationExportDto(this ReservationDto source, IStringLocalizer localizer)
    {
        // The status column looks up the localizer key built from the service status's integer
        // value, e.g. a status with value 2 reads "ReservationStatusEnum:2". Without a
        // cancellation reason, both reason columns are empty strings rather than null.
        return source.Services.Select(service =>new ReservationExportDto
        (
             source.ReservationDate,
             source.Code,
             source.Patient.Code,
             source.Patient.Name,
             source.Branch.Name,
             service.RoomName,
             localizer[$"ReservationStatusEnum:{(int)service.Status}"],
             service.ProviderName,
             service.CoveragePlanName,
             service.ServiceName,
             service.InsurancePrice,
             service.PatientPrice,
             service.TotalPrice,
             source.CancellationReason?.ReasonText ?? string.Empty,
             source.CancellationReason?.Comment ?? string.Empty
        )).ToList();
    }
}
