/*
 * Exposes application-level operations on patient reservations. It covers lookups and paged lists
 * enriched with creator, modifier and payment data, and creation and update that split service
 * lines into per-unit or per-room reservations. It also handles status changes, rescheduling,
 * cancellation with optional downpayment refunds, duplicate checks and Excel export. Before any
 * write reaches IReservationManager, each service line gets current masterdata notices and the
 * schedule guard must return Allowed for the date, rooms and performers. Downpayments are stored
 * as payment entities and mirrored by ledger journal entries, and a ledger failure rolls back the
 * current unit of work. Failures travel as FluentResults values converted by ToResultDto rather
 * than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.Masterdata.CoveragePlan;
using Melteria.Masterdata.LocalUser;
using Melteria.Masterdata.Modality;
using Melteria.Masterdata.Provider;
using Melteria.Masterdata.Room;
using Melteria.Masterdata.Service;
using Melteria.Ris.Enums;
using Melteria.Ris.Localization;
using Melteria.Ris.Order;
using Melteria.Ris.Shared;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Melteria.Ris.Caching;
using Melteria.Ris.ScheduleEnforcement;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Content;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Uow;

namespace Melteria.Ris.Reservation;

/// <summary>
/// Application service behind IReservationAppService. Every Result returned by a collaborator is
/// checked with IsFailed before its Value is read, and its errors are passed on unchanged in the
/// returned DTO.
/// </summary>
public class ReservationAppService : Volo.Abp.Application.Services.ApplicationService, IReservationAppService
{
    /// <summary>
    /// Domain manager through which this class loads, queries, creates, updates, reschedules and
    /// cancels reservation entities; its calls return Result values.
    /// </summary>
    private readonly IReservationManager ReservationManager;
    private readonly IServiceServiceAppService ServiceAppService;
    private readonly IModalityAppService ModalityAppService;
    private readonly IRoomAppService RoomAppService;
    private readonly ICoveragePlanAppService CoveragePlanAppService;
    private readonly IProviderAppService ProviderAppService;

    /// <summary>
    /// Used only by the Excel export, to translate column headers and row values.
    /// </summary>
    private readonly IStringLocalizer<RisResource> Localizer;
    private readonly ILocalUserLookupAppService _localUserLookupAppService;
    /// <summary>
    /// Cached provider and coverage-plan lookups used to copy inactive and suspension notices onto
    /// each service line during create and update.
    /// </summary>
    private readonly ICachedMasterdataService CachedMasterdata;
    /// <summary>
    /// Decides whether a date, rooms, services and performers combination is Allowed; any other
    /// status stops create, update and reschedule.
    /// </summary>
    private readonly IReservationScheduleGuard ScheduleGuard;

    /// <summary>
    /// Only these collaborators are injected here; the payment repository, user shift manager,
    /// ledger service and GUID generator used for downpayments are resolved on demand through
    /// LazyServiceProvider.
    /// </summary>
    public ReservationAppService(
        IReservationManager reservationManager,
        IServiceServiceAppService serviceAppService,
        IModalityAppService modalityAppService,
        IRoomAppService roomAppService,
        ICoveragePlanAppService coveragePlanAppService,
        IProviderAppService providerAppService,
        ILocalUserLookupAppService localUserLookupAppService,
        IStringLocalizer<RisResource> localizer,
        ICachedMasterdataService cachedMasterdata,
        IReservationScheduleGuard scheduleGuard)
    {
        ReservationManager = reservationManager;
        ServiceAppService = serviceAppService;
        ModalityAppService = modalityAppService;
        RoomAppService = roomAppService;
        CoveragePlanAppService = coveragePlanAppService;
        ProviderAppService = providerAppService;
        _localUserLookupAppService = localUserLookupAppService;
        Localizer = localizer;
        CachedMasterdata = cachedMasterdata;
        ScheduleGuard = scheduleGuard;
    }

    /// <summary>
    /// Loads one reservation and, when it has audit users, resolves their display names with a
    /// single user lookup.
    /// </summary>
    public async Task<ResultDto<ReservationDto>> GetAsync(Guid id)
    {
        var entityResult = await ReservationManager.GetAsync(id);
        if (entityResult.IsFailed)
            return Result.Fail<ReservationDto>(entityResult.Errors).ToResultDto();
        var entity = entityResult.Value;

        // Without a creator or last modifier there is nothing to look up, so the DTO is built with
        // null names and no user request is made.
        if (entity.CreatorId == null && entity.LastModifierId == null)
            return Result.Ok(entity.ToReservationDto()).ToResultDto();

        var userIds = new HashSet<Guid>();
        if (entity.CreatorId != null) userIds.Add(entity.CreatorId.Value);
        if (entity.LastModifierId != null) userIds.Add(entity.LastModifierId.Value);

        if (userIds.Count == 0)
            return Result.Ok(entity.ToReservationDto()).ToResultDto();

        // Both ids go in one request, and the HashSet collapses them when the creator and modifier
        // are the same user. The results are keyed by user id so each role can be picked out
        // below.
        var users = (await _localUserLookupAppService.GetLocalUsersListAsync(new LocalUserGetListDto
        {
            OnlyMedicalStaff = false,
            Ids = userIds.ToList(),
            MaxResultCount = 200
        })).Items.ToDictionary(u => u.Id);

        // A null id is looked up as Guid.Empty, and a user absent from the lookup leaves the
        // variable null. Either way the name passed on is null; otherwise it is Name and Surname
        // joined by one space, e.g. "Sara Adel".
        users.TryGetValue(entity.CreatorId ?? Guid.Empty, out var creator);
        users.TryGetValue(entity.LastModifierId ?? Guid.Empty, out var modifier);

        return Result.Ok(entity.ToReservationDto(creatorName: creator != null ? creator?.Name + " " + creator?.Surname : null, lastModifierName: modifier != null ? modifier?.Name + " " + modifier?.Surname : null)).ToResultDto();
    }

    /// <summary>
    /// Counts first, then fetches one sorted page, then enriches that page with user names and
    /// latest payment status. Each enrichment uses one batched query, so the number of queries per
    /// page is fixed rather than growing per row.
    /// </summary>
    public async Task<ResultDto<PagedResultDto<ReservationDto>>> GetListAsync(ReservationGetListDto input)
    {

        // A branch filter is turned into a room filter. When no rooms were chosen, RoomIds becomes
        // every room of the given branches, while explicitly chosen rooms take precedence and the
        // branch rooms go unused. The input object is changed in place, so the caller sees the
        // filled RoomIds afterwards.
        if (input.BranchIds is not null && input.BranchIds.Any())
        {
            var branchRoomIds = (await RoomAppService.GetBranchesRoomsAsync(input.BranchIds)).Value
                                .Select(x => x.Id)
                                .ToList();


            if (input.RoomIds == null || !input.RoomIds.Any())
            {
                input.RoomIds = branchRoomIds;
            }

        }

        // The count query and the page query are built from the same filter arguments, so
        // TotalCount describes the same rows that paging runs over.
        var filterArgs = input.ToReservationCreateFilteredQueryArgs();
        var totalCount = await AsyncExecuter.CountAsync(
            (await ReservationManager.CreateFilteredCountQuery(filterArgs)).Value);

        // A zero count skips the page query, the user lookup and the payment lookup altogether.
        if (totalCount == 0)
        {
            return Result.Ok(new PagedResultDto<ReservationDto>
            {
                Items = new List<ReservationDto>(),
                TotalCount = 0
            }).ToResultDto();
        }

        // Sorting is applied before paging so that SkipCount and MaxResultCount select rows from a
        // fixed order.
        var filteredQuery = (await ReservationManager.CreateFilteredQuery(filterArgs))
            .Value.ApplySorting(input.Sorting).ApplyPaging(input.SkipCount, input.MaxResultCount);

        var entities = await AsyncExecuter.ToListAsync(filteredQuery);

        // Gathers creator and modifier ids from the page, dropping nulls and duplicates. For
        // example, three rows all created by U1, one of them modified by U2, give [U1, U2].
        var userIds = entities
            .Where(x => x.CreatorId != null || x.LastModifierId != null)
            .SelectMany(x => new Guid?[] { x.CreatorId, x.LastModifierId })
            .Where(id => id != null)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();

        // With no ids the lookup is skipped and an empty dictionary stands in, so every row gets
        // null names.
        var users = userIds.Any()
            ? (await _localUserLookupAppService.GetLocalUsersListAsync(new LocalUserGetListDto
            {
                OnlyMedicalStaff = false,
                Ids = userIds,
                MaxResultCount = 200
            })).Items.ToDictionary(u => u.Id)
            : new Dictionary<Guid, LocalUserDto>();

        var reservationIds = entities.Select(r => r.Id).ToList();
        // Reservations that have no payment at all are not keys in this dictionary, so TryGetValue
        // below leaves their payment status null.
        var paymentStatuses = await GetReservationPaymentStatusesAsync(reservationIds);

        var items = entities.Select(entity =>
        {
            users.TryGetValue(entity.CreatorId ?? Guid.Empty, out var creator);
            users.TryGetValue(entity.LastModifierId ?? Guid.Empty, out var modifier);

            paymentStatuses.TryGetValue(entity.Id, out var paymentStatus);

            return entity.ToReservationDto(creatorName: creator != null ? creator?.Name + " " + creator?.Surname : null, lastModifierName: modifier != null ? modifier?.Name + " " + modifier?.Surname : null, paymentStatus: paymentStatus);
        }).ToList();

        return Result.Ok(new PagedResultDto<ReservationDto>
        {
            Items = items,
            TotalCount = totalCount
        }).ToResultDto();
    }

    /// <summary>
    /// Runs inside a unit of work so the created reservations and an optional downpayment commit or
    /// roll back together. Validation and enrichment come first, then room opening and schedule
    /// checks, then entity creation, saving, and finally the downpayment.
    /// </summary>
    [UnitOfWork]
    public async Task<ResultDto<List<ReservationDto>>> CreateAsync(CreateUpdateReservationDto input)
    {
        // Validate downpayment if provided
        if (input.DownpaymentAmount.HasValue)
        {
            // A downpayment must be positive and must come with a payment method. The later
            // DownpaymentPaymentMethod!.Value relies on this check having passed.
            if (input.DownpaymentAmount.Value <= 0)
                return Result.Fail<List<ReservationDto>>("Downpayment amount must be greater than 0").ToResultDto();
            
            if (!input.DownpaymentPaymentMethod.HasValue)
                return Result.Fail<List<ReservationDto>>("Payment method is required for downpayment").ToResultDto();
        }

        // Preparation texts are fetched once for the distinct service ids. A failed or empty
        // lookup yields an empty dictionary, and every line then gets a null preparation.
        var serviceIds = input.Services.Select(s => s.ServiceId).Distinct().ToList();
        var preparationsResult = await ServiceAppService.GetPreparationsByServiceIdsAsync(serviceIds);
        var preparationsDict = preparationsResult.Value?.ToDictionary(p => p.ServiceId, p => p.Preparation) ?? new Dictionary<Guid, string>();

        var updatedServices = new List<ReservationServiceCreateUpdateDto>();
        // Each line is rebuilt with a record `with` expression so its notices reflect current
        // masterdata. The provider's inactive notice is set only when the provider is inactive,
        // and the coverage plan's suspension reason only when it is non-empty.
        foreach (var service in input.Services)
        {
            var provider = await CachedMasterdata.GetProviderAsync(service.ProviderId);
            var coveragePlan = await CachedMasterdata.GetCoveragePlanAsync(service.CoveragePlanId);
            preparationsDict.TryGetValue(service.ServiceId, out var preparation);

            var updatedService = service with
            {
                ProviderInactiveNotice = !provider.IsActive ? provider.InactiveNotice : null,
                CoveragePlanSuspensionNotes = !string.IsNullOrEmpty(coveragePlan.SuspensionReason) ? coveragePlan.SuspensionReason : null,
                Preparation = preparation
            };
            updatedServices.Add(updatedService);
        }
        // Replacing input.Services matters because every later step, including the entities built
        // below, reads the enriched lines from input.
        input.Services = updatedServices;


        // Groups the lines by room; CreateAsync uses only the failure flag of this result.
        var servicesByRoomResult = await GetRoomServicesAsync(input);

        if (servicesByRoomResult.IsFailed)
            return Result.Fail<List<ReservationDto>>(servicesByRoomResult.Errors).ToResultDto();

        // All requested rooms are checked under the request's single branch; a room id appears
        // more than once when several lines share that room.
        var branchRoomsDictionary = new Dictionary<Guid, List<Guid>>();
        branchRoomsDictionary.Add(input.BranchId, input.Services.Select(z => z.RoomId).ToList());


        var workingHoursResult = await RoomAppService.HasAnyOpenRoomsInBranchesAsync(branchRoomsDictionary, input.ReservationDate).ConfigureAwait(false);
        if (workingHoursResult.IsFailed)
            return Result.Fail<List<ReservationDto>>(workingHoursResult.Errors).ToResultDto();
        // The date passes when at least one listed room is open at it, not necessarily every room.
        if (!workingHoursResult.Value)
            return Result.Fail<List<ReservationDto>>("No listed room is open at the reservation date").ToResultDto();

        // Scheduling guard
        var scheduleGuardResult = await ScheduleGuard.EvaluateAsync(new ScheduleGuardInput
        {
            BranchId = input.BranchId,
            DateTime = input.ReservationDate,
            Lines = input.Services.Select(s => new ScheduleGuardLine
            {
                RoomId = s.RoomId,
                ServiceId = s.ServiceId,
                PerformerId = s.PerformingPhysicianId,
            }).ToList(),
            HasBypassModalitySchedule = await AuthorizationService.IsGrantedAsync("Ris.CanBypassModalitySchedule"),
            UserConfirmedOverride = input.ConfirmScheduleOverride,
        });

        // The guard received one line per service plus the caller's bypass permission and override
        // confirmation. The RequiresScheduleConfirmation metadata is true only for SoftBlocked and
        // false for any other non-Allowed status, which lets the client tell the two kinds of
        // block apart.
        if (scheduleGuardResult.Status != ScheduleGuardStatus.Allowed)
        {
            var error = new Error(scheduleGuardResult.Message)
                .WithMetadata("RequiresScheduleConfirmation", scheduleGuardResult.Status == ScheduleGuardStatus.SoftBlocked);
            return Result.Fail<List<ReservationDto>>(error).ToResultDto();
        }

        // Every unit of every service line becomes its own reservation holding just that line,
        // under a newly generated id. Units are spaced by the line's TimeConsumed minutes:
        // Quantity 3 with TimeConsumed 20 at 09:00 gives reservations at 09:00, 09:20 and 09:40,
        // and Quantity 0 gives none.
        var reservationResults = input.Services.SelectMany(service =>
        {
            return Enumerable.Range(0, service.Quantity).Select(index =>
            {
                var services = new List<ReservationServiceCreateUpdateDto> { service };
                var dateTime = input.ReservationDate.AddMinutes(index * service.TimeConsumed);
                var args = input.ToCreateReservationArgs(GuidGenerator.Create(),
              input.Comment, input.BranchId, input.BranchName, services, dateTime);
                return ReservationEntity.Create(args);
            });
        }).ToList();

        // All entities are built before anything is saved. If any fails, the first failing
        // entity's errors are returned and nothing is persisted.
        var failedReservation = reservationResults.FirstOrDefault(r => r.IsFailed);
        if (failedReservation != null)
            return Result.Fail<List<ReservationDto>>(failedReservation.Errors).ToResultDto();

        var reservations = reservationResults.Select(r => r.Value).ToList();
        // All new reservations are handed to the manager in a single call.
        var result = await ReservationManager.CreateManyAsync(reservations);

        if (result.IsFailed)
            return Result.Fail<List<ReservationDto>>(result.Errors).ToResultDto();

        // Record downpayment if provided
        if (input.DownpaymentAmount.HasValue && input.DownpaymentAmount.Value > 0 && reservations.Any())
        {
            // Record downpayment on the first reservation
            var firstReservation = reservations.First();
            // The whole downpayment is recorded, in Egp, against the first created reservation
            // only. If recording fails, the current unit of work is rolled back, which also undoes
            // the reservations saved just above.
            var downpaymentResult = await RecordDownpaymentInternalAsync(
                firstReservation.Id,
                firstReservation.Patient.Name,
                firstReservation.Patient.Code,
                firstReservation.Patient.Id,
                input.DownpaymentAmount.Value,
                input.DownpaymentPaymentMethod!.Value);
            
            if (downpaymentResult.IsFailed)
            {
                await UnitOfWorkManager.Current.RollbackAsync();
                return Result.Fail<List<ReservationDto>>(downpaymentResult.Errors).ToResultDto();
            }
        }

        var reservationDtos = reservations.Select(s => s.ToReservationDto()).ToList();
        return Result.Ok(reservationDtos).ToResultDto();
    }

    /// <summary>
    /// Enriches the lines as CreateAsync does, then runs the schedule guard with this reservation
    /// excluded so it cannot conflict with itself. The lines are then split by room: the existing
    /// reservation keeps the room of its current first service, and every other room becomes a new
    /// reservation. This path has no room working-hours check and no downpayment step.
    /// </summary>
    public async Task<ResultDto> UpdateAsync(Guid id, CreateUpdateReservationDto input)
    {
        var serviceIds = input.Services.Select(s => s.ServiceId).Distinct().ToList();
        var preparationsResult = await ServiceAppService.GetPreparationsByServiceIdsAsync(serviceIds);
        var preparationsDict = preparationsResult.Value?.ToDictionary(p => p.ServiceId, p => p.Preparation) ?? new Dictionary<Guid, string>();

        var updatedServices = new List<ReservationServiceCreateUpdateDto>();
        foreach (var service in input.Services)
        {
            var provider = await CachedMasterdata.GetProviderAsync(service.ProviderId);
            var coveragePlan = await CachedMasterdata.GetCoveragePlanAsync(service.CoveragePlanId);
            preparationsDict.TryGetValue(service.ServiceId, out var preparation);

            var updatedService = service with
            {
                ProviderInactiveNotice = !provider.IsActive ? provider.InactiveNotice : null,
                CoveragePlanSuspensionNotes = !string.IsNullOrEmpty(coveragePlan.SuspensionReason) ? coveragePlan.SuspensionReason : null,
                Preparation = preparation
            };
            updatedServices.Add(updatedService);
        }
        input.Services = updatedServices;

        // Scheduling guard
        var updateScheduleGuardResult = await ScheduleGuard.EvaluateAsync(new ScheduleGuardInput
        {
            BranchId = input.BranchId,
            DateTime = input.ReservationDate,
            Lines = input.Services.Select(s => new ScheduleGuardLine
            {
                RoomId = s.RoomId,
                ServiceId = s.ServiceId,
                PerformerId = s.PerformingPhysicianId,
            }).ToList(),
            HasBypassModalitySchedule = await AuthorizationService.IsGrantedAsync("Ris.CanBypassModalitySchedule"),
            UserConfirmedOverride = input.ConfirmScheduleOverride,
            ExcludeReservationId = id,
        });

        // The RequiresScheduleConfirmation flag works as in CreateAsync, true only for
        // SoftBlocked.
        if (updateScheduleGuardResult.Status != ScheduleGuardStatus.Allowed)
        {
            var scheduleError = new Error(updateScheduleGuardResult.Message)
                .WithMetadata("RequiresScheduleConfirmation", updateScheduleGuardResult.Status == ScheduleGuardStatus.SoftBlocked);
            return Result.Fail<ReservationDto>(scheduleError).ToResultDto();
        }

        var servicesByRoomResult = await GetRoomServicesAsync(input);

        if (servicesByRoomResult.IsFailed)
            return Result.Fail<ReservationDto>(servicesByRoomResult.Errors).ToResultDto();

        var servicesByRoom = servicesByRoomResult.Value;

        // Get the existing reservation entity to determine services
        var existingReservationResult = await ReservationManager.GetAsync(id);
        if (existingReservationResult.IsFailed)
            return Result.Fail<ReservationDto>(existingReservationResult.Errors).ToResultDto();


        var reservations = new List<(ReservationEntity entity, Melteria.Ris.Args.Reservation.UpdateReservationArgs? args)>();

        // Update the existing reservation with its room services
        var existingReservation = existingReservationResult.Value;

        // The kept room is that of the existing reservation's first stored service, so that
        // reservation must hold at least one service. For example, if the first service is in room
        // A and the input has lines in rooms A and B, the existing reservation is updated with A's
        // services and a new reservation is created for B.
        var reservedRoomId = existingReservation.ResrvationServices.FirstOrDefault()!.RoomId;
        // When no input line uses the kept room, firstRoom is the default pair, and its null Value
        // gives the existing reservation an empty service list.
        var firstRoom = servicesByRoom.FirstOrDefault(r => r.Key.RoomId == reservedRoomId);
        // The branch is taken from the stored reservation, so this entry keeps its branch.
        // Patient, comment, provider documents, referring physician and doctor comments come from
        // input.
        var updateArgs = ReservationMapper.ToUpdateReservationArgs(id, input.PatientId, input.PatientName, input.PatientCode, input.VipPatient, input.Comment, existingReservation.Branch.Id, existingReservation.Branch.Name, input.Services.Where(s => firstRoom.Value!=null && firstRoom.Value.Contains(s.ServiceId)).ToList(), input.ReservationProviderDocuments.ToList(), input.ReferringPhysician,input.DoctorComments);

        reservations.Add((existingReservation, updateArgs));


        //delete existing room
        servicesByRoom.Remove((firstRoom.Key.RoomId, firstRoom.Key.RoomName));

        // Create additional reservations with other room services
        foreach (var roomServices in servicesByRoom)
        {
            // New reservations take the branch from input and use the overload without the date
            // argument that CreateAsync passes. Each one receives only the input lines whose
            // service id belongs to its room group.
            var reservationArgs = input.ToCreateReservationArgs(GuidGenerator.Create(),
                input.Comment, input.BranchId, input.BranchName,input.Services.Where(s=> roomServices.Value.Contains(s.ServiceId)).ToList()
                );
            var newReservation = ReservationEntity.Create(reservationArgs);

            if (newReservation.IsFailed)
                return Result.Fail<ReservationDto>(newReservation.Errors).ToResultDto();

            reservations.Add((newReservation.Value, null));
        }

        // Existing and new reservations are written in one call; entries built here carry null
        // update args, while the loaded reservation carries its args.
        var result = await ReservationManager.UpdateManyAsync(reservations);

        if (result.IsFailed)
            return Result.Fail<ReservationDto>(result.Errors).ToResultDto();

        return Result.Ok().ToResultDto();
    }

    public async Task<ResultDto> DeleteAsync(Guid id)
    {
        var result = await ReservationManager.DeleteAsync(id);

        if (result.IsFailed)
            return Result.Fail<bool>(result.Errors).ToResultDto();

        return Result.Ok().ToResultDto();
    }

    public async Task<ResultDto<ReservationDto>> ChangeStatusAsync(Guid id, ReservationStatusEnum status)
    {
        var result = await ReservationManager.UpdateStatusAsync(id, status);

        if (result.IsFailed)
            return Result.Fail<ReservationDto>(result.Errors).ToResultDto();

        return Result.Ok(result.Value.ToReservationDto()).ToResultDto();
    }

    /// <summary>
    /// ids arrives as one comma-separated string, and each part is trimmed and parsed, so "a, b"
    /// yields two Guids. A part that is not a Guid, including the empty part after a trailing
    /// comma, makes Guid.Parse throw FormatException before any status is changed.
    /// </summary>
    public async Task<ResultDto> ChangeManyStatusAsync(string ids, IReadOnlyCollection<Guid> serviceIds, ReservationStatusEnum status)
    {
        var reservationIds = ids.Split(',')
            .Select(g => Guid.Parse(g.Trim()))
            .ToList().AsReadOnly();

        var result = await ReservationManager.UpdateManyStatusAsync(reservationIds!, serviceIds!, status);

        if (result.IsFailed)
            return Result.Fail<ReservationDto>(result.Errors).ToResultDto();

        return Result.Ok().ToResultDto();
    }

    /// <summary>
    /// The guard checks the stored branch and services at the new date and excludes this
    /// reservation, so its current slot cannot block the move. The caller's confirmation flag is
    /// passed through as the override.
    /// </summary>
    public async Task<ResultDto<ReservationDto>> RescheduleAsync(Guid id, DateTime newDate, bool confirmScheduleOverride = false)
    {
        var entity = await ReservationManager.GetAsync(id);
        if (entity.IsFailed)
            return Result.Fail<ReservationDto>(entity.Errors).ToResultDto();

        // Scheduling guard on reschedule
        var scheduleGuardResult = await ScheduleGuard.EvaluateAsync(new ScheduleGuardInput
        {
            BranchId = entity.Value.Branch.Id,
            DateTime = newDate,
            Lines = entity.Value.ResrvationServices.Select(s => new ScheduleGuardLine
            {
                RoomId = s.RoomId,
                ServiceId = s.ServiceId,
                PerformerId = s.PerformingPhysicianId,
            }).ToList(),
            HasBypassModalitySchedule = await AuthorizationService.IsGrantedAsync("Ris.CanBypassModalitySchedule"),
            UserConfirmedOverride = confirmScheduleOverride,
            ExcludeReservationId = id,
        });

        if (scheduleGuardResult.Status != ScheduleGuardStatus.Allowed)
        {
            var scheduleError = new Error(scheduleGuardResult.Message)
                .WithMetadata("RequiresScheduleConfirmation", scheduleGuardResult.Status == ScheduleGuardStatus.SoftBlocked);
            return Result.Fail<ReservationDto>(scheduleError).ToResultDto();
        }

        var result = await ReservationManager.RescheduleAsync(entity.Value, newDate);

        if (result.IsFailed)
            return Result.Fail<ReservationDto>(result.Errors).ToResultDto();

        return Result.Ok(result.Value.ToReservationDto()).ToResultDto();
    }

    /// <summary>
    /// Payments are not touched here; only CancelWithRefundAsync changes downpayment records.
    /// </summary>
    public async Task<ResultDto<ReservationDto>> CancelAsync(Guid id, CancellationReasonDto reason)
    {
        var entity = await ReservationManager.GetAsync(id);
        if (entity.IsFailed)
            return Result.Fail<ReservationDto>(entity.Errors).ToResultDto();

        var cancellationReason = reason.ToReservationCancellationReasonValueObject();
        var result = await ReservationManager.CancelAsync(entity.Value, cancellationReason);

        if (result.IsFailed)
            return Result.Fail<ReservationDto>(result.Errors).ToResultDto();

        return Result.Ok(result.Value.ToReservationDto()).ToResultDto();
    }

    /// <summary>
    /// Refunds part or all of the active downpayments and then cancels the reservation. A
    /// RefundAmount of zero or less skips the refund section entirely. A journal or cancellation
    /// failure rolls back the current unit of work, so payment changes and the cancellation are
    /// kept or dropped together.
    /// </summary>
    public async Task<ResultDto<ReservationDto>> CancelWithRefundAsync(Guid id, CancelWithRefundDto input)
    {
        var entity = await ReservationManager.GetAsync(id);
        if (entity.IsFailed)
            return Result.Fail<ReservationDto>(entity.Errors).ToResultDto();

        var reservation = entity.Value;

        // Handle downpayment refund if amount is specified
        if (input.RefundAmount > 0)
        {
            var paymentRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<ReservationPaymentEntity, Guid>>();

            // Get all active payments
            var activePayments = await paymentRepository.GetListAsync(p => p.ReservationId == id && p.Status == ReservationPaymentStatusEnum.Active);

            // A positive refund on a reservation with no active payments is refused before any
            // ledger or shift work.
            if (!activePayments.Any())
            {
                 return Result.Fail<ReservationDto>("No active downpayments found for refund").ToResultDto();
            }

            // The requested refund may not exceed the sum of all active payment amounts; active
            // payments of 100 and 50 allow up to 150.
            var totalAvailable = activePayments.Sum(p => p.Amount.Amount);
            if (input.RefundAmount > totalAvailable)
            {
                return Result.Fail<ReservationDto>($"Refund amount ({input.RefundAmount}) exceeds available downpayment ({totalAvailable})").ToResultDto();
            }

            var userShiftManager = LazyServiceProvider.LazyGetRequiredService<UserShift.UserShiftManager>();
            // The current user's id must be set. The shift returned here is attached to every
            // refund journal entry written in the loop below.
            var userShift = await userShiftManager.EnsureActiveShiftAsync(CurrentUser.Id!.Value);

            // Calculate total refund amount we need to distribute
            decimal remainingRefund = input.RefundAmount;
            var orderLedgerAppService = LazyServiceProvider.LazyGetRequiredService<OrderLedgerAppService>();
            var guidGenerator = LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();

            // Payments are drawn oldest first. With active payments of 100 and then 50 and a
            // RefundAmount of 120, the first is refunded in full leaving 20, and 20 of the second
            // is refunded by splitting it; the loop then ends because nothing remains.
            foreach (var payment in activePayments.OrderBy(p => p.CreationTime))
            {
                if (remainingRefund <= 0)
                    break;

                var availableFromPayment = payment.Amount.Amount;
                var refundFromThisPayment = Math.Min(remainingRefund, availableFromPayment);

                if (refundFromThisPayment > 0)
                {
                    // Create journal entries for this portion of the refund
                    var journalResult = await orderLedgerAppService.CreateDownpaymentRefundJournalEntriesAsync(
                        id,
                        payment,
                        refundFromThisPayment,
                        input.RefundPaymentMethod,
                        reservation.Patient.Name,
                        reservation.Patient.Code,
                        reservation.Patient.Id,
                        userShift.Id);
                    // Rolling back here also discards any payments that earlier iterations of this
                    // loop already marked or split.
                    if (journalResult.IsFailed)
                    {
                        await UnitOfWorkManager.Current.RollbackAsync();
                        return Result.Fail<ReservationDto>(journalResult.Errors).ToResultDto();
                    }

                    // If this payment is being fully refunded, mark it as refunded
                    if (refundFromThisPayment >= availableFromPayment)
                    {
                        payment.MarkAsRefunded();
                        await paymentRepository.UpdateAsync(payment);
                    }
                    else
                    {
                        // Split the payment: mark original as refunded, create remainder as new payment
                        var refundMoney = new Money(refundFromThisPayment, payment.Amount.Currency);
                        var remainingPayment = payment.SplitForPartialRefund(refundMoney, guidGenerator.Create());
                        await paymentRepository.UpdateAsync(payment);
                        await paymentRepository.InsertAsync(remainingPayment);
                    }

                    remainingRefund -= refundFromThisPayment;
                }
            }
        }

        // Cancel the reservation
        var cancellationReason = input.CancellationReason.ToReservationCancellationReasonValueObject();
        // Cancellation runs only after every refund step has succeeded; if it fails, the rollback
        // undoes the refund records and journal entries written above.
        var result = await ReservationManager.CancelAsync(reservation, cancellationReason);

        if (result.IsFailed)
        {
            await UnitOfWorkManager.Current.RollbackAsync();
            return Result.Fail<ReservationDto>(result.Errors).ToResultDto();
        }

        return Result.Ok(result.Value.ToReservationDto()).ToResultDto();
    }

    /// <summary>
    /// Maps each non-cancelled reservation of the patient to its service ids. A service is kept
    /// only when its status orders before Cancelled, so the check depends on the enum's numeric
    /// order. A reservation without such services still appears, with an empty list.
    /// </summary>
    public async Task<ResultDto<Dictionary<Guid, List<Guid>>>> GetPatientReservedServicesIdsAsync(Guid patientId)
    {
        var queryable = await ReservationManager.GetQueryableWithDetailsAsync();
        var result = queryable.Value
            .Where(r => r.Status != ReservationStatusEnum.Cancelled &&
                        r.Patient.Id == patientId)
            .Select(r => new
            {
                r.Id,
                Services = r.ResrvationServices
                    .Where(s => s.Status < ServiceStatusEnum.Cancelled)
                    .Select(s => s.ServiceId)
                    .ToList()
            })
            .ToDictionary(x => x.Id, x => x.Services);

        return Result.Ok(result).ToResultDto();
    }

    /// <summary>
    /// Same as the previous method but limited to the branch of the given reservation, which must
    /// exist. That reservation itself is included when it belongs to the patient and is not
    /// cancelled.
    /// </summary>
    public async Task<ResultDto<Dictionary<Guid, List<Guid>>>> GetPatientReservedServicesInSameBranchIdsAsync(Guid patientId, Guid reservationId)
    {
        var reservation = await ReservationManager.GetAsync(reservationId);
        if (reservation.IsFailed)
            return Result.Fail<Dictionary<Guid, List<Guid>>>(reservation.Errors).ToResultDto();
        var queryable = await ReservationManager.GetQueryableWithDetailsAsync();
        var result = queryable.Value
            .Where(r => r.Status != ReservationStatusEnum.Cancelled &&
                        r.Branch.Id == reservation.Value.Branch.Id &&
                        r.Patient.Id == patientId)
            .Select(r => new
            {
                r.Id,
                Services = r.ResrvationServices
                    .Where(s => s.Status < ServiceStatusEnum.Cancelled)
                    .Select(s => s.ServiceId)
                    .ToList()
            })
            .ToDictionary(x => x.Id, x => x.Services);

        return Result.Ok(result).ToResultDto();
    }

    /// <summary>
    /// Same branch rule, but a service is kept only while its status orders before Confirmed, so
    /// confirmed and later services are left out.
    /// </summary>
    public async Task<ResultDto<Dictionary<Guid, List<Guid>>>> GetPatientReservedServicesInSameBranchIdsForConfirmationAsync(Guid patientId, Guid reservationId)
    {
        var reservation = await ReservationManager.GetAsync(reservationId);
        if (reservation.IsFailed)
            return Result.Fail<Dictionary<Guid, List<Guid>>>(reservation.Errors).ToResultDto();
        var queryable = await ReservationManager.GetQueryableWithDetailsAsync();
        var result = queryable.Value
            .Where(r => r.Status != ReservationStatusEnum.Cancelled &&
                        r.Branch.Id == reservation.Value.Branch.Id &&
                        r.Patient.Id == patientId)
            .Select(r => new
            {
                r.Id,
                Services = r.ResrvationServices
                    .Where(s => s.Status < ServiceStatusEnum.Confirmed)
                    .Select(s => s.ServiceId)
                    .ToList()
            })
            .ToDictionary(x => x.Id, x => x.Services);

        return Result.Ok(result).ToResultDto();
    }

    /// <summary>
    /// Returns one row per requested service already booked for the patient on the same calendar
    /// day as the given reservation, in any branch. The given reservation, cancelled reservations
    /// and services at or past Cancelled are excluded, and a reservation matching several services
    /// appears once per service.
    /// </summary>
    public async Task<ResultDto<List<DuplicateReservationServiceDto>>> CheckDuplicateServicesAsync(
    Guid patientId,
    Guid reservationId,
    List<Guid> serviceIds)
    {
        var reservation = await ReservationManager.GetAsync(reservationId);
        if (reservation.IsFailed)
            return Result.Fail<List<DuplicateReservationServiceDto>>(reservation.Errors).ToResultDto();
        var queryable = await ReservationManager.GetQueryableWithDetailsAsync();

        // The day runs from midnight inclusive to the next midnight exclusive, so a reservation at
        // 14:30 checks from 00:00 that day up to 00:00 the next day.
        var dayStart = reservation.Value.ReservationDate.Date;
        var dayEnd = dayStart.AddDays(1);

        var duplicates = queryable.Value
            .Where(r =>
                r.Status != ReservationStatusEnum.Cancelled &&
                r.Patient.Id == patientId &&
                r.Id != reservationId &&
                r.ReservationDate >= dayStart &&
                r.ReservationDate < dayEnd)
            .SelectMany(r => r.ResrvationServices
                .Where(s => s.Status < ServiceStatusEnum.Cancelled && serviceIds.Contains(s.ServiceId))
                .Select(s => new DuplicateReservationServiceDto(
                    r.Id,
                    r.Code,
                    r.ReservationDate,
                    s.ServiceName,
                    r.Branch.Name,
                    s.RoomName)))
            .ToList();

        return Result.Ok(duplicates).ToResultDto();
    }

    /// <summary>
    /// Collects every page through GetListAsync, so the export carries the same filters, user names
    /// and payment statuses as the list screen. The rows are then written to an Excel file with a
    /// unique name in the temp folder.
    /// </summary>
    public async Task<IRemoteStreamContent> ExportReservationsAsync(ReservationGetListDto input)
    {

        var items = await input.GetAllPagesAsync(() => GetListAsync(input));

        string fileName = Path.GetTempPath() + Guid.NewGuid().ToString() + ".xlsx";

        // One reservation can expand into several export rows, which are flattened into a single
        // sheet list.
        items.SelectMany(r => r.ToReservationExportDto(Localizer)).ToList().ExportListToExcel(Localizer, fileName);

        var dataStream = ExcelHelper.OpenTemporaryFile(fileName);

        // The client receives the file under the fixed name Reservations.xlsx, whatever its
        // temporary name.
        return new RemoteStreamContent(dataStream, "Reservations.xlsx");
    }

    /// <summary>
    /// Groups service lines by room id and room name and maps each room to its service ids; it
    /// always succeeds. Lines with the same room id but different names form separate groups.
    /// </summary>
    private async Task<Result<Dictionary<(Guid RoomId, string RoomName), List<Guid>>>> GetRoomServicesAsync(CreateUpdateReservationDto input)
    {
        var servicesByRoom = input.Services
            .GroupBy(s => (s.RoomId, s.RoomName))
            .ToDictionary(g => g.Key, g => g.Select(z => z.ServiceId).ToList());

        return Result.Ok(servicesByRoom);
    }

    /// <summary>
    /// Records a downpayment on a reservation that is neither ordered nor cancelled. The payment is
    /// saved immediately and its journal entries are written next, with a ledger failure rolling
    /// back the current unit of work.
    /// </summary>
    public async Task<ResultDto<ReservationDownpaymentResultDto>> RecordDownpaymentAsync(
        Guid reservationId,
        ReservationDownpaymentDto input)
    {
        var reservationResult = await ReservationManager.GetAsync(reservationId);
        if (reservationResult.IsFailed)
            return Result.Fail<ReservationDownpaymentResultDto>(reservationResult.Errors).ToResultDto();

        var reservation = reservationResult.Value;

        if (reservation.Status == ReservationStatusEnum.Ordered)
            return Result.Fail<ReservationDownpaymentResultDto>("Cannot record downpayment - reservation already converted to order").ToResultDto();

        if (reservation.Status == ReservationStatusEnum.Cancelled)
            return Result.Fail<ReservationDownpaymentResultDto>("Cannot record downpayment on cancelled reservation").ToResultDto();

        var userShiftManager = LazyServiceProvider.LazyGetRequiredService<UserShift.UserShiftManager>();
        // The current user's id must be set; the payment is tied to the shift returned here.
        var userShift = await userShiftManager.EnsureActiveShiftAsync(CurrentUser.Id!.Value);

        // Create payment entity
        var currency = input.CurrencyCode?.ToUpperInvariant() switch
        {
            "USD" => Currency.Usd,
            "EUR" => Currency.Eur,
            _ => Currency.Egp
        };

        var payment = ReservationPaymentEntity.Create(
            GuidGenerator.Create(),
            reservationId,
            new Money(input.Amount, currency),
            input.PaymentMethod,
            userShift.Id,
            input.Comment);

        var paymentRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<ReservationPaymentEntity, Guid>>();
        // autoSave flushes the insert at once, before the journal entries are created from
        // savedPayment.
        var savedPayment = await paymentRepository.InsertAsync(payment, autoSave: true);

        // Create journal entries for the reservation downpayment
        var orderLedgerAppService = LazyServiceProvider.LazyGetRequiredService<OrderLedgerAppService>();
        var journalResult = await orderLedgerAppService.CreateReservationDownpaymentJournalEntriesAsync(
            reservationId,
            savedPayment,
            reservation.Patient.Name,
            reservation.Patient.Code,
            reservation.Patient.Id);
        if (journalResult.IsFailed)
        {
            await UnitOfWorkManager.Current.RollbackAsync();
            return Result.Fail<ReservationDownpaymentResultDto>(journalResult.Errors).ToResultDto();
        }

        return Result.Ok(new ReservationDownpaymentResultDto(
            savedPayment.Id,
            reservationId,
            savedPayment.Amount.Amount,
            savedPayment.Amount.Currency.ToString(),
            savedPayment.PaymentMethod,
            savedPayment.CreationTime)).ToResultDto();
    }

    /// <summary>
    /// Lists only Active payments, so refunded ones are absent; an unknown reservation id gives an
    /// empty list rather than a failure.
    /// </summary>
    public async Task<ResultDto<List<ReservationDownpaymentResultDto>>> GetDownpaymentsAsync(Guid reservationId)
    {
        var paymentRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<ReservationPaymentEntity, Guid>>();
        var payments = await paymentRepository.GetListAsync(
            p => p.ReservationId == reservationId && p.Status == ReservationPaymentStatusEnum.Active);

        var result = payments.Select(p => new ReservationDownpaymentResultDto(
            p.Id,
            reservationId,
            p.Amount.Amount,
            p.Amount.Currency.ToString(),
            p.PaymentMethod,
            p.CreationTime)).ToList();

        return Result.Ok(result).ToResultDto();
    }

    /// <summary>
    /// Sums the Active payment amounts across the given reservations as plain numbers; null or
    /// empty input returns 0 without querying.
    /// </summary>
    public async Task<ResultDto<decimal>> GetDownpaymentsTotalAsync(List<Guid> reservationIds)
    {
        if (reservationIds == null || !reservationIds.Any())
        {
            return Result.Ok(0m).ToResultDto();
        }

        var paymentRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<ReservationPaymentEntity, Guid>>();
        var payments = await paymentRepository.GetListAsync(
            p => reservationIds.Contains(p.ReservationId) && p.Status == ReservationPaymentStatusEnum.Active);

        var total = payments.Sum(p => p.Amount.Amount);

        return Result.Ok(total).ToResultDto();
    }

    /// <summary>
    /// Used by CreateAsync. It skips the status checks of RecordDownpaymentAsync, always records in
    /// Egp, and on ledger failure only returns the errors, leaving the rollback to the caller.
    /// </summary>
    private async Task<Result<ReservationDownpaymentResultDto>> RecordDownpaymentInternalAsync(
        Guid reservationId,
        string patientName,
        string patientCode,
        Guid patientId,
        decimal amount,
        PaymentMethodEnum paymentMethod,
        string? comment = null)
    {
        var userShiftManager = LazyServiceProvider.LazyGetRequiredService<UserShift.UserShiftManager>();
        var userShift = await userShiftManager.EnsureActiveShiftAsync(CurrentUser.Id!.Value);

        // Create payment entity
        var payment = ReservationPaymentEntity.Create(
            GuidGenerator.Create(),
            reservationId,
            new Money(amount, Currency.Egp),
            paymentMethod,
            userShift.Id,
            comment);

        var paymentRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<ReservationPaymentEntity, Guid>>();
        var savedPayment = await paymentRepository.InsertAsync(payment, autoSave: true);

        // Create journal entries for the reservation downpayment
        var orderLedgerAppService = LazyServiceProvider.LazyGetRequiredService<OrderLedgerAppService>();
        var journalResult = await orderLedgerAppService.CreateReservationDownpaymentJournalEntriesAsync(
            reservationId,
            savedPayment,
            patientName,
            patientCode,
            patientId);
        if (journalResult.IsFailed)
            return Result.Fail<ReservationDownpaymentResultDto>(journalResult.Errors);

        return Result.Ok(new ReservationDownpaymentResultDto(
            savedPayment.Id,
            reservationId,
            savedPayment.Amount.Amount,
            savedPayment.Amount.Currency.ToString(),
            savedPayment.PaymentMethod,
            savedPayment.CreationTime));
    }

    /// <summary>
    /// Returns, per reservation, the status of its most recently created payment of any status,
    /// using one grouped query. Payments created at 09:00 and 10:00 give the status of the 10:00
    /// one; reservations without payments are not keys.
    /// </summary>
    private async Task<Dictionary<Guid, ReservationPaymentStatusEnum?>> GetReservationPaymentStatusesAsync(List<Guid> reservationIds)
    {
        if (reservationIds == null || !reservationIds.Any())
        {
            return new Dictionary<Guid, ReservationPaymentStatusEnum?>();
        }

        var paymentRepository = LazyServiceProvider.LazyGetRequiredService<IRepository<ReservationPaymentEntity, Guid>>();

        var query = await paymentRepository.GetQueryableAsync();
        var results = await AsyncExecuter.ToListAsync(query
            .Where(p => reservationIds.Contains(p.ReservationId))
            .GroupBy(p => p.ReservationId)
            .Select(g => new
            {
                ReservationId = g.Key,
                Status = g.OrderByDescending(p => p.CreationTime).Select(p => p.Status).FirstOrDefault()
            }));

        return results.ToDictionary(x => x.ReservationId, x => (ReservationPaymentStatusEnum?)x.Status);
    }

    /// <summary>
    /// Loads the reservation and passes update args in which only Comment is filled in.
    /// </summary>
    public async Task<ResultDto> UpdateCommentAsync(Guid id, UpdateReservationCommentDto input)
    {
        var entityResult = await ReservationManager.GetAsync(id);
        if (entityResult.IsFailed)
            return Result.Fail(entityResult.Errors).ToResultDto();

        await ReservationManager.UpdateAsync(entityResult.Value, new Melteria.Ris.Args.Reservation.UpdateReservationArgs
        {
            Comment = input.Comment
        });

        return Result.Ok().ToResultDto();
    }
}
