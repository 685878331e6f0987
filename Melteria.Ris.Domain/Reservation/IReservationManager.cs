using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.Ris.Args.Reservation;
using Melteria.Ris.Enums;
using Volo.Abp.Domain.Services;

namespace Melteria.Ris.Reservation;

public interface IReservationManager : IDomainService
{
    /// <summary>The reservation with its services; fails when there is none with this id.</summary>
    Task<Result<ReservationEntity>> GetAsync(Guid id);

    Task<Result<IQueryable<ReservationEntity>>> GetQueryableAsync();

    /// <summary>Reservations with their services loaded.</summary>
    Task<Result<IQueryable<ReservationEntity>>> GetQueryableWithDetailsAsync();

    /// <summary>Reservations (with services) matching every given field of the args.</summary>
    Task<Result<IQueryable<ReservationEntity>>> CreateFilteredQuery(ReservationCreateFilteredQueryArgs args);

    /// <summary>The same filter as CreateFilteredQuery without loading services, for counting.</summary>
    Task<Result<IQueryable<ReservationEntity>>> CreateFilteredCountQuery(ReservationCreateFilteredQueryArgs args);

    Task<Result<List<ReservationEntity>>> CreateManyAsync(List<ReservationEntity> reservations);

    Task<Result<ReservationEntity>> UpdateAsync(ReservationEntity reservation, UpdateReservationArgs args);

    /// <summary>
    /// Entries with args update that existing reservation; entries without args are new
    /// reservations (split off to other rooms) and are inserted.
    /// </summary>
    Task<Result> UpdateManyAsync(List<(ReservationEntity entity, UpdateReservationArgs? args)> reservations);

    /// <summary>Refused while the reservation is held by an order or still has active downpayments.</summary>
    Task<Result> DeleteAsync(Guid id);

    Task<Result<ReservationEntity>> UpdateStatusAsync(Guid id, ReservationStatusEnum status);

    /// <summary>
    /// Sets the given services (all open ones when none are given) of each reservation to the status.
    /// </summary>
    Task<Result> UpdateManyStatusAsync(IReadOnlyCollection<Guid> reservationIds, IReadOnlyCollection<Guid> serviceIds, ReservationStatusEnum status);

    Task<Result<ReservationEntity>> RescheduleAsync(ReservationEntity reservation, DateTime newDate);

    Task<Result<ReservationEntity>> CancelAsync(ReservationEntity reservation, ReservationCancellationReasonValueObject reason);

    /// <summary>The order side's change of some services of one reservation.</summary>
    Task<Result> ChangeReservationServicesStatusAsync(Guid reservationId, List<Guid> serviceIds, ReservationStatusEnum status);

    /// <summary>The order side's change of (reservation, service) pairs, e.g. to Ordered or EXIST.</summary>
    Task<Result> ChangeOrderReservationsStatusAsync(List<(Guid reservationId, Guid serviceId)> services, ReservationStatusEnum status);

    /// <summary>Puts the (reservation, service) pairs of a cancelled or deleted order back to Pending.</summary>
    Task<Result> ResetOrderReservationsStatusAsync(List<(Guid reservationId, Guid serviceId)> services);

    /// <summary>Per room, the reservations still standing on the clinic day of <paramref name="date"/>.</summary>
    Task<Result<Dictionary<Guid, int>>> GetRoomReservationsCountAsync(List<Guid> roomIds, DateTime date);

    /// <summary>Services booked with the performer in the room on the clinic day of <paramref name="date"/>.</summary>
    Task<Result<int>> GetPerformerDayCountAsync(Guid roomId, Guid performerId, DateTime date, Guid? excludeReservationId);

    /// <summary>Bookings of the service in the room on the clinic day of <paramref name="date"/>, per clinic hour.</summary>
    Task<Result<Dictionary<int, int>>> GetServiceHourCountsAsync(Guid roomId, Guid serviceId, DateTime date, Guid? excludeReservationId);

    /// <summary>Bookings in the room on the clinic day of <paramref name="date"/>, per clinic hour.</summary>
    Task<Result<Dictionary<int, int>>> GetRoomHourCountsAsync(Guid roomId, DateTime date, Guid? excludeReservationId);
}
