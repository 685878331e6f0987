using System;
using System.Collections.Generic;
using System.Linq;
using FluentResults;
using Melteria.Ris.Args.Reservation;
using Melteria.Ris.Enums;
using Melteria.Ris.LocalEventArgs;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Ris.Reservation;

public class ReservationEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public string Code { get; private set; }
    public ReservationPatientValueObject Patient { get; private set; }
    public ReservationBranchValueObject Branch { get; private set; }
    public DateTime ReservationDate { get; private set; }
    public ReservationStatusEnum Status { get; private set; }
    public string Comment { get; private set; }
    public string DoctorComments { get; private set; }
    public ReservationReferringPhysicianValueObject ReferringPhysician { get; private set; }
    public ReservationCancellationReasonValueObject CancellationReason { get; private set; }
    public List<ReservationServiceEntity> ResrvationServices { get; private set; } = new();
    public List<ReservationProviderDocumentValueObject> ProviderDocuments { get; private set; } = new();

    private ReservationEntity()
    {
    }

    /// <summary>
    /// A new reservation is Pending. It needs a patient. Its code is the reservation date and the
    /// first eight hex digits of its id, e.g. "R20260315-1A2B3C4D".
    /// </summary>
    public static Result<ReservationEntity> Create(CreateReservationArgs args)
    {
        if (args.Patient == null || args.Patient.Id == Guid.Empty)
        {
            return Result.Fail<ReservationEntity>("A reservation needs a patient.");
        }

        var reservation = new ReservationEntity
        {
            Id = args.Id,
            Code = $"R{args.ReservationDate:yyyyMMdd}-{args.Id.ToString("N")[^8..].ToUpperInvariant()}",
            ReservationDate = args.ReservationDate,
            Status = ReservationStatusEnum.Pending
        };
        reservation.Apply(args.Patient, args.VipPatient, args.Branch, args.Services, args.Comment, args.ProviderDocuments, args.ReferringPhysician, args.DoctorComments);
        reservation.AddLocalEvent(new ReservationCreatedLocalEto { ReservationId = reservation.Id });
        return Result.Ok(reservation);
    }

    /// <summary>
    /// Services, Ordered and EXIST: the reservation is held by an order, which drives it from then on.
    /// </summary>
    public bool IsHeldByOrder => Status is ReservationStatusEnum.Ordered or ReservationStatusEnum.EXIST;

    /// <summary>
    /// Args without a patient carry only a comment (the comment edit): that is allowed in any status.
    /// A full update replaces patient, branch, services, documents and physician; it is refused once
    /// the reservation is cancelled or held by an order.
    /// </summary>
    public Result Update(UpdateReservationArgs args)
    {
        if (args.Patient == null)
        {
            Comment = args.Comment;
            AddLocalEvent(new ReservationUpdatedLocalEto { ReservationId = Id, TenantId = TenantId ?? Guid.Empty });
            return Result.Ok();
        }
        if (Status is ReservationStatusEnum.Cancelled or ReservationStatusEnum.ServiceCancelled || IsHeldByOrder)
        {
            return Result.Fail($"Reservation {Code} is {Status} and cannot be changed.");
        }
        Apply(args.Patient, args.VipPatient, args.Branch, args.Services, args.Comment, args.ProviderDocuments, args.ReferringPhysician, args.DoctorComments);
        AddLocalEvent(new ReservationUpdatedLocalEto { ReservationId = Id, TenantId = TenantId ?? Guid.Empty });
        return Result.Ok();
    }

    public Result Reschedule(DateTime reservationDate)
    {
        if (Status is ReservationStatusEnum.Cancelled or ReservationStatusEnum.ServiceCancelled || IsHeldByOrder)
        {
            return Result.Fail($"Reservation {Code} is {Status} and cannot be rescheduled.");
        }
        ReservationDate = reservationDate;
        AddLocalEvent(new ReservationUpdatedLocalEto { ReservationId = Id, TenantId = TenantId ?? Guid.Empty });
        return Result.Ok();
    }

    /// <summary>
    /// The status a user sets: Pending or Confirmed, on the given services or (none given) on every
    /// open one. Ordered and EXIST come from orders, cancelling goes through Cancel; a reservation
    /// that is cancelled or held by an order keeps its status.
    /// </summary>
    public Result ChangeStatus(ReservationStatusEnum status, IReadOnlyCollection<Guid> serviceIds = null)
    {
        if (status is not (ReservationStatusEnum.Pending or ReservationStatusEnum.Confirmed))
        {
            return Result.Fail($"A reservation cannot be set to {status} directly.");
        }
        if (Status is ReservationStatusEnum.Cancelled or ReservationStatusEnum.ServiceCancelled || IsHeldByOrder)
        {
            return Result.Fail($"Reservation {Code} is {Status}; its status cannot be changed.");
        }
        var services = OpenServices()
            .Where(s => serviceIds == null || serviceIds.Count == 0 || serviceIds.Contains(s.ServiceId))
            .ToList();
        if (services.Count == 0)
        {
            return Result.Fail($"Reservation {Code} has none of the given services open.");
        }
        foreach (var service in services)
        {
            service.ChangeStatus((ServiceStatusEnum)status);
        }
        RefreshStatus();
        return Result.Ok();
    }

    /// <summary>
    /// The order side's change of the given services (Ordered, EXIST, ServiceCancelled, or Pending
    /// when the order is gone). A user-cancelled reservation is left as it is; the reservation's
    /// own status then follows its services. Only a service an order still holds (Ordered or EXIST)
    /// can be cancelled from the order side: one the order already gave back stays open for booking.
    /// </summary>
    public Result ChangeServicesStatus(IReadOnlyCollection<Guid> serviceIds, ServiceStatusEnum status)
    {
        if (Status == ReservationStatusEnum.Cancelled)
        {
            return Result.Fail($"Reservation {Code} is cancelled.");
        }
        var services = ResrvationServices.Where(s => serviceIds.Contains(s.ServiceId) && s.Status != ServiceStatusEnum.Cancelled).ToList();
        if (services.Count == 0)
        {
            return Result.Fail($"Reservation {Code} holds none of the given services.");
        }
        if (status == ServiceStatusEnum.ServiceCancelled)
        {
            services = services.Where(s => s.Status is ServiceStatusEnum.Ordered or ServiceStatusEnum.EXIST).ToList();
            if (services.Count == 0)
            {
                return Result.Ok();
            }
        }
        foreach (var service in services)
        {
            service.ChangeStatus(status);
        }
        RefreshStatus();
        return Result.Ok();
    }

    public Result Cancel(ReservationCancellationReasonValueObject reason)
    {
        if (Status == ReservationStatusEnum.Cancelled)
        {
            return Result.Fail($"Reservation {Code} is already cancelled.");
        }
        if (IsHeldByOrder)
        {
            return Result.Fail($"Reservation {Code} is {Status}; cancel its order instead.");
        }
        CancellationReason = reason;
        Status = ReservationStatusEnum.Cancelled;
        foreach (var service in OpenServices())
        {
            service.ChangeStatus(ServiceStatusEnum.Cancelled);
        }
        return Result.Ok();
    }

    private IEnumerable<ReservationServiceEntity> OpenServices() =>
        ResrvationServices.Where(s => s.Status < ServiceStatusEnum.Cancelled);

    /// <summary>
    /// The reservation stands where its least advanced open service stands
    /// (Pending &lt; Confirmed &lt; EXIST &lt; Ordered); with no open service left it is ServiceCancelled.
    /// </summary>
    private void RefreshStatus()
    {
        var open = OpenServices().ToList();
        Status = open.Count == 0
            ? ReservationStatusEnum.ServiceCancelled
            : (ReservationStatusEnum)open.Min(s => s.Status);
    }

    private void Apply(ReservationValueObjectWithCodeArgs patient, bool vipPatient, ReservationValueObjectArgs branch,
        List<CreateReservationServiceArgs> services, string comment, List<ReservationProviderDocumentArgs> providerDocuments,
        ReservationValueObjectArgs referringPhysician, string doctorComments)
    {
        Patient = ReservationPatientValueObject.Create(patient.Id, patient.Name, patient.Code, vipPatient);
        Branch = ReservationBranchValueObject.Create(branch.Id, branch.Name);
        ResrvationServices.Clear();
        ResrvationServices.AddRange(services.Select(ReservationServiceEntity.Create));
        Comment = comment;
        ProviderDocuments = providerDocuments?.Select(ReservationProviderDocumentValueObject.Create).ToList() ?? new();
        ReferringPhysician = referringPhysician == null
            ? null
            : ReservationReferringPhysicianValueObject.Create(referringPhysician.Id, referringPhysician.Name);
        DoctorComments = doctorComments;
    }
}
