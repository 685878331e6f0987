/*
 * Holds one service line of a reservation as an ABP entity keyed by a Guid. It keeps copies of the
 * room, provider, coverage plan, service and performing physician ids and names, plus the line's
 * prices, refund terms and notices. Every property has a private setter, so values are set only
 * through Create, which copies them from CreateReservationServiceArgs. After that, only Status can
 * change, through ChangeStatus.
 */
using System;
using Melteria.Ris.Args.Reservation;
using Melteria.Ris.Enums;
using Volo.Abp.Domain.Entities;

namespace Melteria.Ris.Reservation;

public class ReservationServiceEntity : Entity<Guid>
{
    public Guid ReservationId { get; private set; }
    public Guid RoomId { get; private set; }
    public string RoomName { get; private set; }
    public Guid ProviderId { get; private set; }
    public string ProviderName { get; private set; }
    public Guid CoveragePlanId { get; private set; }
    public string CoveragePlanName { get; private set; }
    public Guid CoveragePlanServiceId { get; private set; }
    public Guid ServiceId { get; private set; }
    public string ServiceName { get; private set; }
    public decimal InsurancePrice { get; private set; }
    public decimal PatientPrice { get; private set; }
    public decimal TotalPrice { get; private set; }
    public bool RequiredPerformaingPhyscian { get; private set; }
    public ServiceStatusEnum Status { get; private set; }
    public int TimeConsumed { get; private set; }
    public bool Refundable { get; private set; }
    public decimal RefundablePercentage { get; private set; }
    public decimal? ReferenceServicePrice { get; private set; }
    public string ProviderInactiveNotice { get; private set; }
    public string CoveragePlanSuspensionNotes { get; private set; }
    public string Preparation { get; private set; }
    public int Quantity { get; private set; }
    public Guid? PerformingPhysicianId { get; private set; }
    public string PerformingPhysicianName { get; private set; }

    /// <summary>
    /// Kept private so other code builds instances only through Create; the object initializer in
    /// Create uses it, and EF Core can use it when loading rows.
    /// </summary>
    private ReservationServiceEntity()
    {
    }

    /// <summary>A new reserved service is Pending.</summary>
    public static ReservationServiceEntity Create(CreateReservationServiceArgs args)
    {
        // Copies every value from args as given, with no checks or recomputation, so TotalPrice is
        // stored as passed and not derived here from InsurancePrice and PatientPrice. The Id is
        // also taken from args, and the mapping marks this key ValueGeneratedNever, so the caller
        // must supply it.
        return new ReservationServiceEntity
        {
            Id = args.Id,
            ReservationId = args.ReservationId,
            RoomId = args.RoomId,
            RoomName = args.RoomName,
            ProviderId = args.ProviderId,
            ProviderName = args.ProviderName,
            CoveragePlanId = args.CoveragePlanId,
            CoveragePlanName = args.CoveragePlanName,
            CoveragePlanServiceId = args.CoveragePlanServiceId,
            ServiceId = args.ServiceId,
            ServiceName = args.ServiceName,
            InsurancePrice = args.InsurancePrice,
            PatientPrice = args.PatientPrice,
            TotalPrice = args.TotalPrice,
            RequiredPerformaingPhyscian = args.RequiredPerformaingPhyscian,
            Status = ServiceStatusEnum.Pending,
            TimeConsumed = args.TimeConsumed,
            Refundable = args.Refundable,
            RefundablePercentage = args.RefundablePercentage,
            ReferenceServicePrice = args.ReferenceServicePrice,
            ProviderInactiveNotice = args.ProviderInactiveNotice,
            CoveragePlanSuspensionNotes = args.CoveragePlanSuspensionNotes,
            Preparation = args.Preparation,
            Quantity = args.Quantity,
            PerformingPhysicianId = args.PerformingPhysicianId,
            PerformingPhysicianName = args.PerformingPhysicianName
        };
    }

    /// <summary>
    /// Accepts any status whatever the current one, including the same status again or a return to
    /// Pending; no transition rule is enforced here.
    /// </summary>
    public void ChangeStatus(ServiceStatusEnum status)
    {
        Status = status;
    }
}
