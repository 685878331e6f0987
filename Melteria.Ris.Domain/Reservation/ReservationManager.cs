/*
 * Domain service that loads, filters, creates, updates, reschedules, cancels and deletes
 * reservations, and counts bookings per room, performer and hour. Each write first asks the entity
 * to apply the change (Update, ChangeStatus, Reschedule, Cancel, ChangeServicesStatus), which
 * returns a Result; the repository saves only on success, and rule failures come back as failed
 * Results. The counting methods all use GetDayBookingsAsync, which keeps the reservations that
 * fall on the same clinic day by way of the clinic clock. ApplyFilter gives the list and count
 * queries the same conditions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.Ris.Args.Reservation;
using Melteria.Ris.Enums;
using Melteria.Ris.Scheduling;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Melteria.Ris.Reservation;

public class ReservationManager : DomainService, IReservationManager
{
    private readonly IRepository<ReservationEntity, Guid> _reservationRepository;
    private readonly IRepository<ReservationPaymentEntity, Guid> _paymentRepository;
    /// <summary>
    /// Converts stored reservation dates to clinic time, so bookings can be grouped by clinic day
    /// and hour.
    /// </summary>
    private readonly IClinicClock _clinicClock;

    public ReservationManager(
        IRepository<ReservationEntity, Guid> reservationRepository,
        IRepository<ReservationPaymentEntity, Guid> paymentRepository,
        IClinicClock clinicClock)
    {
        _reservationRepository = reservationRepository;
        _paymentRepository = paymentRepository;
        _clinicClock = clinicClock;
    }

    public async Task<Result<ReservationEntity>> GetAsync(Guid id)
    {
        // The reservation is loaded with its details. A missing id becomes a failed Result rather
        // than null, which DeleteAsync and UpdateStatusAsync depend on.
        var reservation = await _reservationRepository.FindAsync(id, includeDetails: true);
        return reservation == null
            ? Result.Fail<ReservationEntity>($"Reservation {id} was not found.")
            : Result.Ok(reservation);
    }

    public async Task<Result<IQueryable<ReservationEntity>>> GetQueryableAsync()
    {
        return Result.Ok(await _reservationRepository.GetQueryableAsync());
    }

    public async Task<Result<IQueryable<ReservationEntity>>> GetQueryableWithDetailsAsync()
    {
        return Result.Ok(await _reservationRepository.WithDetailsAsync(r => r.ResrvationServices));
    }

    public async Task<Result<IQueryable<ReservationEntity>>> CreateFilteredQuery(ReservationCreateFilteredQueryArgs args)
    {
        // The services are loaded with each reservation, so list results can show them.
        return ApplyFilter(await _reservationRepository.WithDetailsAsync(r => r.ResrvationServices), args);
    }

    public async Task<Result<IQueryable<ReservationEntity>>> CreateFilteredCountQuery(ReservationCreateFilteredQueryArgs args)
    {
        // Same filters, but the services are not loaded. The service, room and provider filters
        // still work, because they run inside the query.
        return ApplyFilter(await _reservationRepository.GetQueryableAsync(), args);
    }

    public async Task<Result<List<ReservationEntity>>> CreateManyAsync(List<ReservationEntity> reservations)
    {
        // A null or empty list fails before the repository is touched.
        if (reservations == null || reservations.Count == 0)
        {
            return Result.Fail<List<ReservationEntity>>("There is no reservation to create.");
        }
        await _reservationRepository.InsertManyAsync(reservations, autoSave: true);
        return Result.Ok(reservations);
    }

    public async Task<Result<ReservationEntity>> UpdateAsync(ReservationEntity reservation, UpdateReservationArgs args)
    {
        // The entity checks and applies the changes itself; the reservation is saved only if that
        // succeeds.
        var result = reservation.Update(args);
        if (result.IsFailed)
        {
            return Result.Fail<ReservationEntity>(result.Errors);
        }
        await _reservationRepository.UpdateAsync(reservation, autoSave: true);
        return Result.Ok(reservation);
    }

    public async Task<Result> UpdateManyAsync(List<(ReservationEntity entity, UpdateReservationArgs? args)> reservations)
    {
        var updated = new List<ReservationEntity>();
        var created = new List<ReservationEntity>();
        foreach (var (entity, args) in reservations)
        {
            // A null args entry marks a new reservation to insert, not one to update.
            if (args == null)
            {
                created.Add(entity);
                continue;
            }
            var result = entity.Update(args);
            if (result.IsFailed)
            {
                // Returns at the first update that fails, before anything in the batch is saved.
                return result;
            }
            updated.Add(entity);
        }
        // Updates go first, then the new reservations are inserted.
        await _reservationRepository.UpdateManyAsync(updated);
        await _reservationRepository.InsertManyAsync(created, autoSave: true);
        return Result.Ok();
    }

    public async Task<Result> DeleteAsync(Guid id)
    {
        var reservationResult = await GetAsync(id);
        if (reservationResult.IsFailed)
        {
            return reservationResult.ToResult();
        }
        var reservation = reservationResult.Value;
        // A reservation held by an order is refused, and its current status is named in the
        // message.
        if (reservation.IsHeldByOrder)
        {
            return Result.Fail($"Reservation {reservation.Code} is {reservation.Status} and cannot be deleted.");
        }
        // Only payments still Active block the delete; payments in any other status do not.
        if (await _paymentRepository.AnyAsync(p => p.ReservationId == id && p.Status == ReservationPaymentStatusEnum.Active))
        {
            return Result.Fail($"Reservation {reservation.Code} has downpayments; refund them before deleting it.");
        }
        await _reservationRepository.DeleteAsync(reservation, autoSave: true);
        return Result.Ok();
    }

    public async Task<Result<ReservationEntity>> UpdateStatusAsync(Guid id, ReservationStatusEnum status)
    {
        var reservationResult = await GetAsync(id);
        if (reservationResult.IsFailed)
        {
            return reservationResult;
        }
        var reservation = reservationResult.Value;
        var result = reservation.ChangeStatus(status);
        if (result.IsFailed)
        {
            return Result.Fail<ReservationEntity>(result.Errors);
        }
        await _reservationRepository.UpdateAsync(reservation, autoSave: true);
        return Result.Ok(reservation);
    }

    public async Task<Result> UpdateManyStatusAsync(IReadOnlyCollection<Guid> reservationIds, IReadOnlyCollection<Guid> serviceIds, ReservationStatusEnum status)
    {
        // Fails unless every id is found; the message lists the missing ones.
        var reservations = await LoadManyAsync(reservationIds);
        if (reservations.IsFailed)
        {
            return reservations.ToResult();
        }
        foreach (var reservation in reservations.Value)
        {
            // The entity is told which services the new status applies to. The first failure
            // returns before anything is saved.
            var result = reservation.ChangeStatus(status, serviceIds);
            if (result.IsFailed)
            {
                return result;
            }
        }
        await _reservationRepository.UpdateManyAsync(reservations.Value, autoSave: true);
        return Result.Ok();
    }

    public async Task<Result<ReservationEntity>> RescheduleAsync(ReservationEntity reservation, DateTime newDate)
    {
        var result = reservation.Reschedule(newDate);
        if (result.IsFailed)
        {
            return Result.Fail<ReservationEntity>(result.Errors);
        }
        await _reservationRepository.UpdateAsync(reservation, autoSave: true);
        return Result.Ok(reservation);
    }

    public async Task<Result<ReservationEntity>> CancelAsync(ReservationEntity reservation, ReservationCancellationReasonValueObject reason)
    {
        var result = reservation.Cancel(reason);
        if (result.IsFailed)
        {
            return Result.Fail<ReservationEntity>(result.Errors);
        }
        await _reservationRepository.UpdateAsync(reservation, autoSave: true);
        return Result.Ok(reservation);
    }

    public Task<Result> ChangeReservationServicesStatusAsync(Guid reservationId, List<Guid> serviceIds, ReservationStatusEnum status)
    {
        // Pairs each service id with the one reservation, so the batch method below does the work.
        return ChangeOrderReservationsStatusAsync(serviceIds.Select(s => (reservationId, s)).ToList(), status);
    }

    /// <summary>
    /// Every pair is applied; pairs whose reservation is missing or cannot take the change are
    /// reported together in the failed result while the others are saved.
    /// </summary>
    public async Task<Result> ChangeOrderReservationsStatusAsync(List<(Guid reservationId, Guid serviceId)> services, ReservationStatusEnum status)
    {
        if (services == null || services.Count == 0)
        {
            // No pairs means there is nothing to change, so the method succeeds without a query.
            return Result.Ok();
        }
        // Groups service ids by reservation: the pairs (R1,S1), (R1,S2) and (R2,S3) become R1 →
        // [S1,S2] and R2 → [S3], so each reservation is changed once.
        var byReservation = services.GroupBy(s => s.reservationId).ToDictionary(g => g.Key, g => g.Select(s => s.serviceId).ToList());
        var ids = byReservation.Keys.ToList();
        var queryable = await _reservationRepository.WithDetailsAsync(r => r.ResrvationServices);
        var reservations = await AsyncExecuter.ToListAsync(queryable.Where(r => ids.Contains(r.Id)));

        // Ids that the query did not return become not-found errors, and processing goes on for
        // the rest.
        var errors = ids.Where(id => reservations.All(r => r.Id != id))
            .Select(id => new Error($"Reservation {id} was not found."))
            .ToList();
        var changed = new List<ReservationEntity>();
        foreach (var reservation in reservations)
        {
            // The reservation status is cast to ServiceStatusEnum by its underlying number.
            var result = reservation.ChangeServicesStatus(byReservation[reservation.Id], (ServiceStatusEnum)status);
            if (result.IsFailed)
            {
                // Each message is copied into a new Error, so the combined result carries plain
                // messages from every reservation that failed.
                errors.AddRange(result.Errors.Select(e => new Error(e.Message)));
                continue;
            }
            changed.Add(reservation);
        }
        // Reservations that took the change are saved even when others failed; the result fails
        // only if some error was collected.
        await _reservationRepository.UpdateManyAsync(changed, autoSave: true);
        return errors.Count == 0 ? Result.Ok() : Result.Fail(errors);
    }

    public Task<Result> ResetOrderReservationsStatusAsync(List<(Guid reservationId, Guid serviceId)> services)
    {
        // Uses the same partial-save rules, with Pending as the target status.
        return ChangeOrderReservationsStatusAsync(services, ReservationStatusEnum.Pending);
    }

    public async Task<Result<Dictionary<Guid, int>>> GetRoomReservationsCountAsync(List<Guid> roomIds, DateTime date)
    {
        var bookings = await GetDayBookingsAsync(date, null, s => roomIds.Contains(s.RoomId));
        var counts = bookings
            .GroupBy(b => b.Service.RoomId)
            .ToDictionary(g => g.Key, g => g.Select(b => b.Reservation.Id).Distinct().Count());
        return Result.Ok(counts);
    }

    public async Task<Result<int>> GetPerformerDayCountAsync(Guid roomId, Guid performerId, DateTime date, Guid? excludeReservationId)
    {
        var bookings = await GetDayBookingsAsync(date, excludeReservationId,
            s => s.RoomId == roomId && s.PerformingPhysicianId == performerId);
        // This is the number of matching services, not of reservations.
        return Result.Ok(bookings.Count);
    }

    public async Task<Result<Dictionary<int, int>>> GetServiceHourCountsAsync(Guid roomId, Guid serviceId, DateTime date, Guid? excludeReservationId)
    {
        var bookings = await GetDayBookingsAsync(date, excludeReservationId,
            s => s.RoomId == roomId && s.ServiceId == serviceId);
        return Result.Ok(CountPerHour(bookings));
    }

    public async Task<Result<Dictionary<int, int>>> GetRoomHourCountsAsync(Guid roomId, DateTime date, Guid? excludeReservationId)
    {
        var bookings = await GetDayBookingsAsync(date, excludeReservationId, s => s.RoomId == roomId);
        return Result.Ok(CountPerHour(bookings));
    }

    private static Dictionary<int, int> CountPerHour(List<(ReservationEntity Reservation, ReservationServiceEntity Service, DateTime ClinicTime)> bookings)
    {
        // Keys are clinic-time hours, 0 to 23, and hours with no booking are absent. Services at
        // 09:15 and 09:40 give {9: 2}.
        return bookings.GroupBy(b => b.ClinicTime.Hour).ToDictionary(g => g.Key, g => g.Count());
    }

    /// <summary>
    /// The open services (matching <paramref name="servicePredicate"/>) of the standing reservations
    /// whose clinic day is that of <paramref name="date"/>. Stored dates are read a day either side
    /// and then compared in clinic time, so a clinic day that straddles midnight of the stored
    /// dates is counted whole.
    /// </summary>
    private async Task<List<(ReservationEntity Reservation, ReservationServiceEntity Service, DateTime ClinicTime)>> GetDayBookingsAsync(
        DateTime date, Guid? excludeReservationId, Func<ReservationServiceEntity, bool> servicePredicate)
    {
        // The target day is taken in clinic time, while the query window below is built from the
        // stored date.
        var clinicDay = _clinicClock.ToClinicTime(date).Date;
        var from = date.Date.AddDays(-1);
        // If date is midnight of day D, the query reads stored dates from midnight of D−1 up to,
        // but not including, midnight of D+2.
        var to = date.Date.AddDays(2);
        var queryable = await _reservationRepository.WithDetailsAsync(r => r.ResrvationServices);
        // Cancelled and ServiceCancelled reservations are left out. So is excludeReservationId, so
        // a reservation being edited does not count against itself.
        var reservations = await AsyncExecuter.ToListAsync(queryable.Where(r =>
            r.ReservationDate >= from && r.ReservationDate < to
            && r.Status != ReservationStatusEnum.Cancelled
            && r.Status != ReservationStatusEnum.ServiceCancelled
            && (excludeReservationId == null || r.Id != excludeReservationId.Value)));

        return reservations
            .Select(r => (Reservation: r, ClinicTime: _clinicClock.ToClinicTime(r.ReservationDate)))
            .Where(r => r.ClinicTime.Date == clinicDay)
            .SelectMany(r => r.Reservation.ResrvationServices
                .Where(s => s.Status < ServiceStatusEnum.Cancelled && servicePredicate(s))
                .Select(s => (r.Reservation, s, r.ClinicTime)))
            .ToList();
    }

    private async Task<Result<List<ReservationEntity>>> LoadManyAsync(IReadOnlyCollection<Guid> ids)
    {
        // Duplicate ids are removed first, so one missing id is reported once.
        var idList = ids.Distinct().ToList();
        var queryable = await _reservationRepository.WithDetailsAsync(r => r.ResrvationServices);
        var reservations = await AsyncExecuter.ToListAsync(queryable.Where(r => idList.Contains(r.Id)));
        var missing = idList.Where(id => reservations.All(r => r.Id != id)).ToList();
        return missing.Count == 0
            ? Result.Ok(reservations)
            : Result.Fail<List<ReservationEntity>>($"Reservations not found: {string.Join(", ", missing)}.");
    }

    /// <summary>
    /// A single ReservationDate or a date-only ReservationDateTo covers that whole day; Code and
    /// PatientCode match a part of the code; service, room and provider filters match reservations
    /// with at least one such service.
    /// </summary>
    private static Result<IQueryable<ReservationEntity>> ApplyFilter(IQueryable<ReservationEntity> query, ReservationCreateFilteredQueryArgs args)
    {
        // Null args means no filter: the query comes back unchanged.
        if (args == null)
        {
            return Result.Ok(query);
        }
        DateTime? dateFrom = null;
        DateTime? dateTo = null;
        if (!string.IsNullOrWhiteSpace(args.ReservationDateFrom))
        {
            // An unparseable date fails the whole filter, and the failure names the field and its
            // value.
            if (!TryParseDate(args.ReservationDateFrom, out var parsed))
            {
                return Result.Fail<IQueryable<ReservationEntity>>($"ReservationDateFrom '{args.ReservationDateFrom}' is not a date.");
            }
            dateFrom = parsed;
        }
        if (!string.IsNullOrWhiteSpace(args.ReservationDateTo))
        {
            if (!TryParseDate(args.ReservationDateTo, out var parsed))
            {
                return Result.Fail<IQueryable<ReservationEntity>>($"ReservationDateTo '{args.ReservationDateTo}' is not a date.");
            }
            dateTo = parsed;
        }
        if (args.PatientId.HasValue)
        {
            query = query.Where(r => r.Patient.Id == args.PatientId.Value);
        }
        if (args.PatientIds is { Count: > 0 })
        {
            // PatientId and PatientIds can both be given; the conditions add up, so a reservation
            // must match both.
            query = query.Where(r => args.PatientIds.Contains(r.Patient.Id));
        }
        if (args.BranchIds is { Count: > 0 })
        {
            query = query.Where(r => args.BranchIds.Contains(r.Branch.Id));
        }
        if (args.Ids is { Count: > 0 })
        {
            query = query.Where(r => args.Ids.Contains(r.Id));
        }
        if (args.Status.HasValue)
        {
            query = query.Where(r => r.Status == args.Status.Value);
        }
        if (args.ReservationDate.HasValue)
        {
            // Only the date part counts, so any time on that day matches, up to the next midnight.
            var dayStart = args.ReservationDate.Value.Date;
            var dayEnd = dayStart.AddDays(1);
            query = query.Where(r => r.ReservationDate >= dayStart && r.ReservationDate < dayEnd);
        }
        if (dateFrom.HasValue)
        {
            var from = dateFrom.Value;
            query = query.Where(r => r.ReservationDate >= from);
        }
        if (dateTo.HasValue)
        {
            var to = dateTo.Value;
            // A ReservationDateTo that parses to midnight, such as one given without a time,
            // admits everything before the next midnight. One given with 17:30:00 admits only up
            // to 17:30:00 exactly.
            if (to.TimeOfDay == TimeSpan.Zero)
            {
                var end = to.AddDays(1);
                query = query.Where(r => r.ReservationDate < end);
            }
            else
            {
                query = query.Where(r => r.ReservationDate <= to);
            }
        }
        if (!string.IsNullOrWhiteSpace(args.Code))
        {
            // Trimmed, then matched as a substring anywhere in the code.
            var code = args.Code.Trim();
            query = query.Where(r => r.Code.Contains(code));
        }
        if (!string.IsNullOrWhiteSpace(args.PatientCode))
        {
            var patientCode = args.PatientCode.Trim();
            query = query.Where(r => r.Patient.Code.Contains(patientCode));
        }
        if (args.ServiceIds is { Count: > 0 })
        {
            query = query.Where(r => r.ResrvationServices.Any(s => args.ServiceIds.Contains(s.ServiceId)));
        }
        if (args.RoomIds is { Count: > 0 })
        {
            query = query.Where(r => r.ResrvationServices.Any(s => args.RoomIds.Contains(s.RoomId)));
        }
        if (args.ProviderId.HasValue)
        {
            query = query.Where(r => r.ResrvationServices.Any(s => s.ProviderId == args.ProviderId.Value));
        }
        return Result.Ok(query);
    }

    /// <summary>
    /// The exact pattern yyyy-MM-dd HH:mm:ss is tried first; anything else falls back to a general
    /// parse with the invariant culture.
    /// </summary>
    private static bool TryParseDate(string value, out DateTime date) =>
        DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
        || DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
}
