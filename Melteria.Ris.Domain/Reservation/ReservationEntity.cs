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
    /// A new reservation is Pending. It needs a patient and at least one service. Its code is the
    /// reservation date and the first eight hex digits of its id, e.g. "R20260315-1A2B3C4D".
    /// </summary>
    public static Result<ReservationEntity> Create(CreateReservationArgs args)
    {
        if (args.Patient == null || args.Patient.Id == Guid.Empty)
        {
            return Result.Fail<ReservationEntity>("A reservation needs a patient.");
        }
        if (args.Services == null || args.Services.Count == 0)
        {
            return Result.Fail<ReservationEntity>("A reservation needs at least one service.");
        }

        var reservation = new ReservationEntity
        {
            Id = args.Id,
            Code = $"R{args.ReservationDate:yyyyMMdd}-{args.Id.ToString("N")[..8].ToUpperInvariant()}",
            ReservationDate = args.ReservationDate,
            Status = ReservationStatusEnum.Pending
        };
        reservation.Apply(args.Patient, args.VipPatient, args.Branch, args.Services, args.Comment, args.ProviderDocuments, args.ReferringPhysician, args.DoctorComments);
        reservation.AddLocalEvent(new ReservationCreatedLocalEto { ReservationId = reservation.Id });
        return Result.Ok(reservation);
    }

    public Result Update(UpdateReservationArgs args)
    {
        if (Status is ReservationStatusEnum.Cancelled or ReservationStatusEnum.Ordered)
        {
            return Result.Fail($"A reservation that is {Status} cannot be changed.");
        }
        Apply(args.Patient, args.VipPatient, args.Branch, args.Services, args.Comment, args.ProviderDocuments, args.ReferringPhysician, args.DoctorComments);
        AddLocalEvent(new ReservationUpdatedLocalEto { ReservationId = Id, TenantId = TenantId ?? Guid.Empty });
        return Result.Ok();
    }

    public void Reschedule(DateTime reservationDate)
    {
        ReservationDate = reservationDate;
        AddLocalEvent(new ReservationUpdatedLocalEto { ReservationId = Id, TenantId = TenantId ?? Guid.Empty });
    }

    /// <summary>
    /// Sets the reservation's status and that of the services still open (not cancelled).
    /// </summary>
    public void ChangeStatus(ReservationStatusEnum status)
    {
        Status = status;
        foreach (var service in ResrvationServices.Where(s => s.Status < ServiceStatusEnum.Cancelled))
        {
            service.ChangeStatus((ServiceStatusEnum)status);
        }
    }

    public void ChangeServiceStatus(Guid serviceId, ServiceStatusEnum status)
    {
        ResrvationServices.FirstOrDefault(s => s.ServiceId == serviceId)?.ChangeStatus(status);
    }

    public void Cancel(ReservationCancellationReasonValueObject reason)
    {
        CancellationReason = reason;
        ChangeStatus(ReservationStatusEnum.Cancelled);
    }

    public void UpdateComment(string comment)
    {
        Comment = comment;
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
