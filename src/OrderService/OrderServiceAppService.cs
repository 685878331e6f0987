/*
 * Exposes order-service operations to callers: single reads, paged and exported worklist lists,
 * creation, updates, status, priority and authorization changes, procedure start, end and reset,
 * report download from blob storage and hand-off to the patient portal. Most methods load the
 * entity through IOrderServiceManager, act on it, and return a FluentResults result converted to
 * ResultDto, so failures travel back as data rather than exceptions. CreateAsync, UpdateAsync and
 * AssignPerformingPhysicianAsync share one scheduling check: they resolve a date, preferring a
 * linked reservation's date, send one room, service and performer line to the schedule guard, and
 * refuse anything not Allowed.
 */
using FluentResults;
using Melteria.Masterdata.Common;
using Melteria.Masterdata.Extensions;
using Melteria.Ris.Caching;
using Melteria.Ris.Enums;
using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.Localization;
using Melteria.Ris.Order;
using Melteria.Ris.ScheduleEnforcement;
using Melteria.Ris.Shared;
using Melteria.Ris.UserShift;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Melteria.Ris.DistributedEventArgs;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.BlobStoring;
using Volo.Abp.Content;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Users;
using Melteria.Ris.Reservation;

namespace Melteria.Ris.OrderService;

/// <summary>
/// Managers, masterdata cache and schedule guard arrive through the constructor;
/// LazyServiceProvider, AuthorizationService, SettingProvider, GuidGenerator, AsyncExecuter,
/// CurrentTenant and Logger come from the ApplicationService base.
/// </summary>
public class OrderServiceAppService : ApplicationService , IOrderServiceAppService
{
    private readonly IOrderServiceManager OrderServiceManager;
    private readonly IOrderManager OrderManager;
    private readonly ILocalEventBus LocalEventBus;
    private readonly IDistributedEventBus DistributedEventBus;
    private readonly ICurrentUser CurrentUser;
    /// <summary>
    /// Supplies the localized failure messages such as OrderNotFound, StartProcedureBefore and
    /// SendToPatientPortalError.
    /// </summary>
    private IStringLocalizer<RisResource> Localizer;
    /// <summary>
    /// Masterdata lookups for modality, service, coverage plan and provider, read by CreateAsync.
    /// </summary>
    private readonly ICachedMasterdataService CachedMasterdata;
    /// <summary>
    /// Judges whether a room, service and performer may be booked at a given time; its status is
    /// Allowed, SoftBlocked or another refusing status.
    /// </summary>
    private readonly IReservationScheduleGuard ScheduleGuard;
    /// <summary>
    /// Used only to read a linked reservation's date for the schedule check.
    /// </summary>
    private readonly IReservationManager ReservationManager;
    public OrderServiceAppService(IOrderServiceManager orderServiceManager, ILocalEventBus localEventBus,
        IDistributedEventBus distributedEventBus, ICurrentUser currentUser,

        IOrderManager orderManager
        , IStringLocalizer<RisResource> localizer, ICachedMasterdataService cachedMasterdata, IReservationScheduleGuard scheduleGuard, IReservationManager reservationManager)
    {
        OrderServiceManager = orderServiceManager;
        LocalEventBus = localEventBus;
        DistributedEventBus = distributedEventBus;
        CurrentUser = currentUser;

        OrderManager = orderManager;
        Localizer = localizer;

        CachedMasterdata = cachedMasterdata;
        ScheduleGuard = scheduleGuard;
        ReservationManager = reservationManager;

    }

    /// <summary>
    /// Loads the entity by id and maps it to OrderServiceDto; manager errors are passed through
    /// unchanged.
    /// </summary>
    public async Task<ResultDto<OrderServiceDto>> GetAsync(Guid id)
    {
        // A missing id comes back as a failed ResultDto.
        var orderServiceResult = await OrderServiceManager.GetAsync(id);
        if (orderServiceResult.IsFailed)
            return Result.Fail<OrderServiceDto>(orderServiceResult.Errors).ToResultDto();
        var orderService = orderServiceResult.Value;
        var result = Result.Ok(OrderServiceMapper.ToOrderServiceDto(orderService));
        return result.ToResultDto();
    }

    /// <summary>
    /// Wraps the comment text read by the manager in a successful ResultDto.
    /// </summary>
    public async Task<ResultDto<string>> GetOrderServiceCommentAsync(Guid id)
    {
        var commentResult = await OrderServiceManager.GetOrderServicesCommentAsync(id);
        
        var result = Result.Ok(commentResult.Value);
        return result.ToResultDto();
    }
    /// <summary>
    /// Lists the distinct coverage plans used by an order's services, leaving out cancelled ones;
    /// an unknown order yields an empty list, not a failure.
    /// </summary>
    public async Task<ResultDto<List<Guid>>> GetOrderCoveragePlanIdsAsync(Guid orderId)
    {
        var queryableResult = await OrderServiceManager.GetQueryableAsync();
        var queryable = queryableResult.Value;

        // Distinct runs in the query: three active services on plans A, A and B give [A, B]; if
        // the B service is cancelled the result is [A].
        var coveragePlanIds = queryable
            .Where(s => s.Order.OrderId == orderId && s.OrderServiceStatus != OrderServiceStatusEnum.ServiceCancelled)
            .Select(s => s.CoveragePlanId)
            .Distinct()
            .ToList();

        var result = Result.Ok(coveragePlanIds);
        return result.ToResultDto();
    }
    public async Task GetOrderServicesWithDetailsAsync()
    {
        var orderQueryableResult = await OrderManager.GetQueryableAsync();
        var orders = orderQueryableResult.Value;

        var orderServiceQueryableResult = await OrderServiceManager.GetQueryableAsync();
        var orderServices = orderServiceQueryableResult.Value;
    }
    /// <summary>
    /// Same shape as the coverage-plan query but projects ProviderId, so an order with two services
    /// from one provider returns that provider once.
    /// </summary>
    public async Task<ResultDto<List<Guid>>> GetOrderProvidersIdsAsync(Guid orderId)
    {
        var queryableResult = await OrderServiceManager.GetQueryableAsync();
        var queryable = queryableResult.Value;

        var providerIds = queryable
            .Where(s => s.Order.OrderId == orderId && s.OrderServiceStatus != OrderServiceStatusEnum.ServiceCancelled)
            .Select(s => s.ProviderId)
            .Distinct()
            .ToList();

        var result = Result.Ok(providerIds);
        return result.ToResultDto();
    }

    /// <summary>
    /// Counts the filtered query before sorting and paging, so TotalCount is the full match count
    /// while Items holds one page; e.g. 45 matches with SkipCount 40 and MaxResultCount 20 give
    /// TotalCount 45 and 5 items.
    /// </summary>
    public async Task<ResultDto<PagedResultDto<OrderServiceDto>>> GetListAsync(OrderServiceGetListDto input)
    {
        var filteredQueryResult = await OrderServiceManager.CreateFilteredQuery(OrderServiceMapper.ToOrderServiceCreateFilteredQueryArgs(input));

        var filteredQuery = filteredQueryResult.Value;
        int totalCount = await AsyncExecuter.CountAsync(filteredQuery);
        // Sorting is applied ahead of paging so the skip and take cut pages out of the sorted
        // order.
        filteredQuery = filteredQuery.ApplySorting(input.Sorting);
        filteredQuery = filteredQuery.ApplyPaging(input.SkipCount, input.MaxResultCount);
        var entities = await AsyncExecuter.ToListAsync(filteredQuery);

        var pagedResult = new PagedResultDto<OrderServiceDto>
        {
            Items = entities.Select(x => OrderServiceMapper.ToOrderServiceDto(x)).ToList(),
            TotalCount = totalCount
        };

        return Result.Ok(pagedResult).ToResultDto();

    }
    /// <summary>
    /// Worklist counterpart of GetListAsync with the same count, sort, page order;
    /// ExportWorkListDirAsync calls it repeatedly as its page source.
    /// </summary>
    public async Task<ResultDto<PagedResultDto<WorkListDirDto>>> GetWorkListListAsync(WorkListGetListDto input)
    {
        var filteredQueryResult =
            await OrderServiceManager.CreateWorkListFilteredQueryAsync(OrderServiceMapper.ToWorkListFilteredQueryArgs(input));

        var filteredQuery = filteredQueryResult.Value;
        int totalCount = await AsyncExecuter.CountAsync(filteredQuery);
        filteredQuery = filteredQuery.ApplySorting(input.Sorting);
        filteredQuery = filteredQuery.ApplyPaging(input.SkipCount, input.MaxResultCount);
        var entities = await AsyncExecuter.ToListAsync(filteredQuery);

        var pagedResult = new PagedResultDto<WorkListDirDto>
        {
            Items = entities.Select(x => OrderServiceMapper.ToWorkListDirDto(x)).ToList(),
            TotalCount = totalCount
        };

        return Result.Ok(pagedResult).ToResultDto();

    }
    /// <summary>
    /// Looks up one worklist entry by order service id, study UID and accession number; a manager
    /// failure is passed through as is.
    /// </summary>
    public async Task<ResultDto<WorkListDirDto>> GetWorkListAsync(Guid orderServiceId, string studyUid, string accessionNumber)
    {
        var workListDirArgsResult = await OrderServiceManager.GetWorkListAsync(orderServiceId, studyUid, accessionNumber);

        if (workListDirArgsResult.IsFailed) return Result.Fail<WorkListDirDto>(workListDirArgsResult.Errors).ToResultDto();
        return Result.Ok(OrderServiceMapper.ToWorkListDirDto(workListDirArgsResult.Value)).ToResultDto();


    }
    /// <summary>
    /// Sends the mapped delivery arguments to the manager and reduces the outcome to plain success
    /// or the manager's errors, dropping any value.
    /// </summary>
    public async Task<ResultDto> DeliverWorkListAsync(DliverWorkListDirDto input)
    {
        var result = await OrderServiceManager.DeliverWorkListListAsync(OrderServiceMapper.ToDeliverWorkListArgs(input));

        if (result.IsFailed) return Result.Fail(result.Errors).ToResultDto();
        return Result.Ok().ToResultDto();

    }

    /// <summary>
    /// Writes every worklist row matching the filter into an .xlsx file and streams it back.
    /// </summary>
    public async Task<IRemoteStreamContent> ExportWorkListDirAsync(WorkListGetListDto input)
    {
        // MaxMaxResultCount is static and shared by every request, so the whole list is read page
        // by page at that cap instead of raising it.
        var items = await input.GetAllPagesAsync(() => GetWorkListListAsync(input));

        // A new Guid file name in the temp directory keeps concurrent exports from writing the
        // same file.
        var fileName = Path.GetTempPath() + Guid.NewGuid() + ".xlsx";
        // Only these three properties become columns; the localizer is passed along to the Excel
        // helper.
        var exportFields = new List<string>
        {
            nameof(WorkListDirDto.OrderServiceId),
            nameof(WorkListDirDto.StudyUid),
            nameof(WorkListDirDto.AccessionNumber)
        };
        ExcelHelper.ExportListToExcel(items, Localizer, fileName, exportFields);

        // The stream is opened on the temp file and handed to the caller, and the caller's
        // disposal closes it, which deletes the file.
        Stream dataStream = ExcelHelper.OpenTemporaryFile(fileName);
        // The download name is always data.xlsx, whatever the temp file is called.
        return new RemoteStreamContent(dataStream, "data.xlsx");

    }

    /// <summary>
    /// Rebuilds the create DTOs for every service of an order, cancelled ones included since no
    /// status filter applies, by pairing stored services with the order's line items; fails if the
    /// line items can't be read.
    /// </summary>
    public async Task<ResultDto<List<CreateOrderServiceDto>>> GetOrderServicesAsync(Guid orderId)
    {
        var orderItemLinesResult = await OrderManager.GetOrderOrderServiceLineItemsAsync(orderId);
        if (orderItemLinesResult.IsFailed)
            return Result.Fail<List<CreateOrderServiceDto>>(orderItemLinesResult.Errors).ToResultDto();
        var orderItemLines = orderItemLinesResult.Value;
        var query = (await OrderServiceManager.GetQueryableAsync()).Value;
        var servicesQuery = query.Where(s => s.Order.OrderId == orderId);
        // Runs EF Core's ToListAsync directly, where the list methods go through AsyncExecuter.
        var services = await servicesQuery.ToListAsync();
        var servicesDto = OrderServiceMapper.ToCreateOrderServiceDto(services, orderItemLines);
        
        return Result.Ok(servicesDto).ToResultDto();

    }

    /// <summary>
    /// Creates an order service under the caller's active shift: fills patient fields from the
    /// order, sets provider and coverage notices, checks the schedule, adds worklist items by
    /// laterality and quantity, then persists.
    /// </summary>
    public async Task<ResultDto<OrderServiceDto>> CreateAsync(CreateOrderServiceDto input)
    {

        var userShiftManager = LazyServiceProvider.LazyGetRequiredService<UserShiftManager>();
        // CurrentUser.Id is asserted non-null, so a call with no user id throws
        // InvalidOperationException before any work; the ensured shift's id is stamped on the new
        // service.
        var userShift = await userShiftManager.EnsureActiveShiftAsync(CurrentUser.Id!.Value);
        var userShiftId = userShift.Id;


        var modality = await CachedMasterdata.GetModalityAsync(input.ModalityId);
        var serviceDetails = await CachedMasterdata.GetServiceAsync(input.ServiceId);

        var orderEntityResult = await OrderManager.GetAsync(input.OrderId);
        if (orderEntityResult.IsFailed)
            return Result.Fail<OrderServiceDto>(orderEntityResult.Errors).ToResultDto();
        var orderEntity = orderEntityResult.Value;
        // Patient identity is copied from the order, overwriting whatever the caller sent in these
        // fields.
        input.PatientId = orderEntity.Patient.Id;
        input.PatientName = orderEntity.Patient.Name;
        input.PatientCode = orderEntity.Patient.Code;

        var coveragePlan = await CachedMasterdata.GetCoveragePlanAsync(input.CoveragePlanId);

        var provider = await CachedMasterdata.GetProviderAsync(input.ProviderId);
        // Notices are filled only when they apply, an inactive provider's notice and a non-empty
        // suspension reason; otherwise both are null.
        input.ProviderInactiveNotice = !provider.IsActive ? provider.InactiveNotice : null;
        input.CoveragePlanSuspensionNotes = !string.IsNullOrEmpty(coveragePlan.SuspensionReason) ? coveragePlan.SuspensionReason : null;

        var createScheduledDate = orderEntity.OrderDate;
        if (input.ReservationId is { } reservationId)
        {
            // ValueOrDefault is null when the lookup fails, so an unknown reservation id quietly
            // keeps the order date as the scheduling date.
            var linkedReservation = (await ReservationManager.GetAsync(reservationId)).ValueOrDefault;
            if (linkedReservation is not null)
                createScheduledDate = linkedReservation.ReservationDate;
        }

        // HasBypassModalitySchedule reflects the Ris.CanBypassModalitySchedule permission; no
        // UserConfirmedOverride is sent here, unlike AssignPerformingPhysicianAsync.
        var createGuardResult = await ScheduleGuard.EvaluateAsync(new ScheduleGuardInput
        {
            DateTime = createScheduledDate,
            Lines =
            [
                new ScheduleGuardLine
                {
                    RoomId = input.RoomId,
                    ServiceId = input.ServiceId,
                    PerformerId = input.PerformingPhysicianId
                }
            ],
            HasBypassModalitySchedule = await AuthorizationService.IsGrantedAsync("Ris.CanBypassModalitySchedule")
        });

        // Any status other than Allowed stops creation; the RequiresScheduleConfirmation metadata
        // is true only for SoftBlocked, which lets the caller tell a soft block from a hard one.
        if (createGuardResult.Status != ScheduleGuardStatus.Allowed)
        {
            var error = new Error(createGuardResult.Message)
                .WithMetadata("RequiresScheduleConfirmation", createGuardResult.Status == ScheduleGuardStatus.SoftBlocked);
            return Result.Fail<OrderServiceDto>(error).ToResultDto();
        }

        // A new id is generated here, and the modality's AE title and group are copied into the
        // creation args.
        var args = OrderServiceMapper.ToCreateOrderServiceArgs(input, GuidGenerator.Create(), userShiftId, modality.AEtitle, modality.GroupId, modality.GroupName);

        var orderServiceEntity = OrderServiceEntity.Create(args);

        // SplitToRTAndLTWorkList always gives Right and Left; otherwise a RequireLTRT service
        // gives Right and Left when Quantity is 2, else the single requested Side, which must then
        // be set or Value throws; any other service gets None.
        var worklistItems = serviceDetails.SplitToRTAndLTWorkList
        ? new[] { LateralityEnum.Right, LateralityEnum.Left }
        : input.Quantity == 2 && serviceDetails.RequireLTRT ?
        new[] { LateralityEnum.Right, LateralityEnum.Left }
        : serviceDetails.RequireLTRT ?
        new[] { input.Side!.Value }
        : new LateralityEnum[] { LateralityEnum.None };

        // A Right and Left pair is added once, since the pair covers both sides; other cases
        // repeat once per unit of the entity's Quantity. E.g. RequireLTRT with Quantity 2 gives
        // one Right and one Left item at index 0, and a plain service whose Quantity is 3 gives
        // three None items at indexes 0, 1 and 2.
        var loopCount = worklistItems.Length == 2
            && worklistItems.Contains(LateralityEnum.Left)
            && worklistItems.Contains(LateralityEnum.Right) ? 1 : orderServiceEntity.Quantity;

        for (int i = 0; i < loopCount; i++)
        {
            foreach (var laterality in worklistItems)
            {
                // The loop index goes into each worklist value object with the laterality and
                // patient code; ShowOnWorklist comes from the service masterdata.
                await OrderServiceManager.AddWorklistItemAsync(orderServiceEntity,
                OrderServiceWorklistValueObject.Create(laterality, orderEntity.Patient.Code, i), serviceDetails.ShowOnWorklist);
            }
        }
            
        // Worklist items are attached to the entity before it is handed to the manager's
        // CreateAsync.
        var entity = await OrderServiceManager.CreateAsync(orderServiceEntity);

        if (entity.IsFailed) return Result.Fail<OrderServiceDto>(entity.Errors).ToResultDto();

        return Result.Ok(OrderServiceMapper.ToOrderServiceDto(entity.ValueOrDefault)).ToResultDto();
    }

    /// <summary>
    /// Loads the entity, runs the schedule check only when the performing physician changes, then
    /// delegates the update to the manager.
    /// </summary>
    public async Task<ResultDto<OrderServiceDto>> UpdateAsync(Guid id, UpdateOrderServiceDto input)
    {
        var orderServiceResult = await OrderServiceManager.GetAsync(id);
        if (orderServiceResult.IsFailed)
            return Result.Fail<OrderServiceDto>(orderServiceResult.Errors).ToResultDto();
        var orderServiceEntity = orderServiceResult.Value;

        // Check if performing physician is being updated
        var currentPerformerId = orderServiceEntity.PerformingPhysician?.PerformingPhysicianId;
        // A null, empty-Guid or unchanged performer skips the guard entirely; resubmitting the
        // current physician's id never reaches it.
        if (input.PerformingPhysicianId is { } newPerformerId
            && newPerformerId != Guid.Empty
            && newPerformerId != currentPerformerId)
        {
            // Date preference runs linked reservation date, then StartProcedureDate, then the
            // current local time.
            var scheduledDate = orderServiceEntity.StartProcedureDate ?? DateTime.Now;
            if (orderServiceEntity.ReservationId is { } reservationId)
            {
                var linkedReservation = (await ReservationManager.GetAsync(reservationId)).ValueOrDefault;
                if (linkedReservation is not null)
                    scheduledDate = linkedReservation.ReservationDate;
            }

            var guardResult = await ScheduleGuard.EvaluateAsync(new ScheduleGuardInput
            {
                DateTime = scheduledDate,
                Lines =
                [
                    new ScheduleGuardLine
                    {
                        // The check pairs the stored room and service with the new performer.
                        RoomId = orderServiceEntity.Room.Id,
                        ServiceId = orderServiceEntity.ServiceId,
                        PerformerId = newPerformerId
                    }
                ],
                HasBypassModalitySchedule = await AuthorizationService.IsGrantedAsync("Ris.CanBypassModalitySchedule")
            });

            // Same failure shape as CreateAsync; when the guard refuses, the manager's UpdateAsync
            // is never called.
            if (guardResult.Status != ScheduleGuardStatus.Allowed)
            {
                var error = new Error(guardResult.Message)
                    .WithMetadata("RequiresScheduleConfirmation", guardResult.Status == ScheduleGuardStatus.SoftBlocked);
                return Result.Fail<OrderServiceDto>(error).ToResultDto();
            }
        }

        var entity = await OrderServiceManager.UpdateAsync(orderServiceEntity,
            OrderServiceMapper.ToUpdateOrderServiceArgs(input));

        if (entity.IsFailed)
            return Result.Fail<OrderServiceDto>(entity.Errors).ToResultDto();

        return Result.Ok(OrderServiceMapper.ToOrderServiceDto(entity.ValueOrDefault)).ToResultDto();
    }

    /// <summary>
    /// Sets the status through the entity's ChangeOrderServiceStatus and returns success without
    /// data.
    /// </summary>
    public async Task<ResultDto> ChangeStatusAsync(Guid id, OrderServiceStatusEnum status)
    {
        var entityResult = await OrderServiceManager.GetAsync(id);
        if (entityResult.IsFailed)
            return Result.Fail(entityResult.Errors).ToResultDto();
        var entity = entityResult.Value;
        entity.ChangeOrderServiceStatus(status);
        return Result.Ok().ToResultDto();
    }

    /// <summary>
    /// Hands the loaded entity and the mapped cancellation reason to the manager; errors from
    /// either the load or the cancel are returned, otherwise the cancelled entity is mapped back.
    /// </summary>
    public async Task<ResultDto<OrderServiceDto>> CancelAsync(Guid id, CancellationReasonDto reason)
    {
        var entityResult = await OrderServiceManager.GetAsync(id);
        if (entityResult.IsFailed) return Result.Fail<OrderServiceDto>(entityResult.Errors).ToResultDto();
        var result = await OrderServiceManager.CancelAsync(entityResult.Value, OrderServiceMapper.ToOrderServiceCancellationReasonValueObject(reason));
        if (result.IsFailed) return Result.Fail<OrderServiceDto>(result.Errors).ToResultDto();
        return Result.Ok(OrderServiceMapper.ToOrderServiceDto(result.Value)).ToResultDto();
    }

    /// <summary>
    /// Unlike UpdateAsync, runs the schedule check on every call, even for an unchanged physician,
    /// and forwards ConfirmScheduleOverride to the guard as UserConfirmedOverride.
    /// </summary>
    public async Task<ResultDto> AssignPerformingPhysicianAsync(AssignPerformingPhysicianDto assignPerformingPhysicianDto)
    {         
        var orderServiceResult = await OrderServiceManager.GetAsync(assignPerformingPhysicianDto.OrderServiceId);
        if (orderServiceResult.IsFailed)
            return Result.Fail(orderServiceResult.Errors).ToResultDto();
        var orderServiceEntity = orderServiceResult.Value;
        // Same date preference as UpdateAsync: reservation date, then StartProcedureDate, then
        // now.
        var scheduledDate = orderServiceEntity.StartProcedureDate ?? DateTime.Now;
        if (orderServiceEntity.ReservationId is { } reservationId)
        {
            var reservation = (await ReservationManager.GetAsync(reservationId)).ValueOrDefault;
            if (reservation is not null)
                scheduledDate = reservation.ReservationDate;
        }
        var guardResult = await ScheduleGuard.EvaluateAsync(new ScheduleGuardInput
        {
            DateTime = scheduledDate,
            Lines =
            [
                new ScheduleGuardLine
                {
                    RoomId = orderServiceEntity.Room.Id,
                    ServiceId = orderServiceEntity.ServiceId,
                    PerformerId = assignPerformingPhysicianDto.PerformingPhysicianId
                }
            ],
            HasBypassModalitySchedule = await AuthorizationService.IsGrantedAsync("Ris.CanBypassModalitySchedule"),
            UserConfirmedOverride = assignPerformingPhysicianDto.ConfirmScheduleOverride
        });

        if (guardResult.Status != ScheduleGuardStatus.Allowed)
        {
            var error = new Error(guardResult.Message)
                .WithMetadata("RequiresScheduleConfirmation", guardResult.Status == ScheduleGuardStatus.SoftBlocked);
            return Result.Fail(error).ToResultDto();
        }

        // The physician is assigned only after the guard allows it; id and name are stored
        // together in one value object.
        orderServiceEntity.AssignPerformingPhysician(OrderServicePerformingPhysicianValueObject.Create(
            assignPerformingPhysicianDto.PerformingPhysicianId,
            assignPerformingPhysicianDto.PerformingPhysicianName));

        return Result.Ok().ToResultDto();
    }

    /// <summary>
    /// Sets the stat flag and publishes OrderServiceStatChangedLocalEto; onUnitOfWorkComplete
    /// defers the event until the unit of work completes, so handlers don't see a change that is
    /// rolled back.
    /// </summary>
    public async Task<ResultDto> ChangePriorityAsync(Guid id, bool stat)
    {
        var orderServiceResult = await OrderServiceManager.GetAsync(id);
        if (orderServiceResult.IsFailed)
            return Result.Fail(orderServiceResult.Errors).ToResultDto();
        var orderServiceEntity = orderServiceResult.Value;
        orderServiceEntity.ChangePriority(stat);

        await LocalEventBus.PublishAsync(new OrderServiceStatChangedLocalEto
        {
            TenantId = orderServiceEntity.TenantId ?? Guid.Empty,
            OrderId = orderServiceEntity.Order.OrderId,
            OrderServiceId = orderServiceEntity.Id,
            CurrentUser = CurrentUser.ToCustomCurrentUser()
        },
        onUnitOfWorkComplete: true);
        Logger.LogDebug("OrderServiceStatChangedLocalEto Event Published");

        return Result.Ok().ToResultDto();
    }

    /// <summary>
    /// Marks the service authorized and publishes OrderServiceAuthorizedLocalEto with the same
    /// fields and the same deferral as ChangePriorityAsync.
    /// </summary>
    public async Task<ResultDto> AuthorizeAsync(Guid id)
    {
        var orderServiceResult = await OrderServiceManager.GetAsync(id);
        if (orderServiceResult.IsFailed)
            return Result.Fail(orderServiceResult.Errors).ToResultDto();
        var orderServiceEntity = orderServiceResult.Value;
        orderServiceEntity.Authorize();

        await LocalEventBus.PublishAsync(new OrderServiceAuthorizedLocalEto
        {
            TenantId = orderServiceEntity.TenantId ?? Guid.Empty,
            OrderId = orderServiceEntity.Order.OrderId,
            OrderServiceId = orderServiceEntity.Id,
            CurrentUser = CurrentUser.ToCustomCurrentUser()
        }, onUnitOfWorkComplete: true);

        Logger.LogDebug("OrderServiceStatChangedLocalEto Event Published");





        return Result.Ok().ToResultDto();
    }

    /// <summary>
    /// Any false Value from the manager is reported as OrderNotFound, whatever made the update
    /// fail.
    /// </summary>
    public async Task<ResultDto<bool>> UpdateOrderServiceCommentAsync(Guid id, string newComment)
    {
        var updateComment = await OrderServiceManager.UpdateOrderServiceCommentAsync(id, newComment);
        if (updateComment.Value)
        {
            var result = Result.Ok(true);
            return result.ToResultDto();
        }

        var notFoundMessage = Localizer["OrderNotFound"];
        return Result.Fail<bool>(notFoundMessage).ToResultDto();

    }

    public async Task<ResultDto<bool>> UpdateOrderServiceStartProcedureAsync(Guid id)
    {
        // Any exception from starting the procedure gets the same StartProcedureBefore message as
        // a false result; the exception is logged, not returned.
        try
        {
            var updateResult = await OrderServiceManager.UpdateOrderServiceStartProcedureAsync(id);
            // The null-conditional covers a null result object; null and false both fall through
            // to the localized error.
            if (updateResult?.Value ?? false)
            {
                var result = Result.Ok(true);
                return result.ToResultDto();
            }

            var errorMessage = Localizer["StartProcedureBefore"];
            return Result.Fail<bool>(errorMessage).ToResultDto();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to start the procedure of order service {id}", id);
            var errorMessage = Localizer["StartProcedureBefore"];
            return Result.Fail<bool>(errorMessage).ToResultDto();
        }
    }

    /// <summary>
    /// Succeeds only when the manager returns true; null or false give EndProcedureBefore, and with
    /// no try block exceptions propagate to the caller.
    /// </summary>
    public async Task<ResultDto<bool>> UpdateOrderServiceEndProcedureAsync(Guid id)
    {
        var updateResult = await OrderServiceManager.UpdateOrderServiceEndProcedureAsync(id);
        if (updateResult?.Value ?? false)
        {
            var result = Result.Ok(true);
            return result.ToResultDto();
        }

        var errorMessage = Localizer["EndProcedureBefore"];
        return Result.Fail<bool>(errorMessage).ToResultDto();
    }

    /// <summary>
    /// Same rule as the end-procedure method, with ResetProcedureBefore as the failure message.
    /// </summary>
    public async Task<ResultDto<bool>> UpdateOrderServiceResetProcedureAsync(Guid id)
    {
        var updateResult = await OrderServiceManager.UpdateOrderServiceResetProcedureAsync(id);
        if (updateResult?.Value ?? false)
        {
            var result = Result.Ok(true);
            return result.ToResultDto();
        }

        var errorMessage = Localizer["ResetProcedureBefore"];
        return Result.Fail<bool>(errorMessage).ToResultDto();
    }


    /// <summary>
    /// Streams a report blob as a .docx named after the patient; a blank or non-relative path
    /// throws ArgumentException instead of returning a failed result.
    /// </summary>
    public async Task<IRemoteStreamContent> DownloadReportAsync(string reportFilePath, string patientName)
    {
        if (string.IsNullOrWhiteSpace(reportFilePath))
        {
            throw new ArgumentException("ReportFilePath cannot be null or empty", nameof(reportFilePath));
        }

        // Decode the reportFilePath from URL encoding
        var decodedIdentifier = HttpUtility.UrlDecode(reportFilePath);

        // The check runs on the decoded value, so an encoded path such as %2e%2e/x is seen as ../x
        // and rejected.
        if (!IsContainerRelativeName(decodedIdentifier))
        {
            throw new ArgumentException("ReportFilePath must be a relative name inside the report container", nameof(reportFilePath));
        }

        // Get tenant-specific storage provider and create tenant-aware container
        var blobContainerFactory = LazyServiceProvider.LazyGetService<IBlobContainerFactory>();
        // The Pacs.StorageProvider setting is read per tenant and its value, possibly null, is
        // handed to the container factory as is.
        var tenantStorageProvider = await SettingProvider.GetOrNullAsync("Pacs.StorageProvider");
        var blobContainer = blobContainerFactory.Create(tenantStorageProvider);

        var blobResult =await blobContainer.GetAsync(decodedIdentifier);

        if (blobResult == null)
        {
            throw new EntityNotFoundException("Blob with identifier '" + decodedIdentifier + "' not found");
        }

        // The content type always marks the stream as a Word document, whatever the blob holds.
        return new RemoteStreamContent(blobResult, $"{patientName}-Report.docx",
            "application/vnd.openxmlformats-officedocument.wordprocessingml.document");
    }

    /// <summary>
    /// Rejects blank names, names with a NUL character, rooted paths, and any slash- or
    /// backslash-separated segment that trims to two dots; e.g. reports/a.docx passes, reports/../x
    /// and /tmp/x fail, and a..b passes since only whole segments are compared.
    /// </summary>
    private static bool IsContainerRelativeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.IndexOf('\0') >= 0 || Path.IsPathRooted(name))
        {
            return false;
        }

        return name.Split('/', '\\').All(segment => segment.Trim() != "..");
    }



    /// <summary>
    /// Publishes the worklist hand-off as a distributed event deferred to unit-of-work completion,
    /// so success here means the event was queued, not handled; a publish exception is logged and
    /// becomes SendToPatientPortalError.
    /// </summary>
    public async Task<ResultDto> SendToPatientPortalAsync(SendToPatientPortalDto input)
    {
        try
        {
            // Publish the distributed event to Patient Portal handler
            await DistributedEventBus.PublishAsync(new SendWorklistToPatientPortalDistributedEventEto
            {
                TenantId = CurrentTenant.Id,
                CurrentUser = new CurrentUserEto(CurrentUser.Id ?? Guid.Empty, CurrentUser.UserName),
                AccessionNumber = input.AccessionNumber,
                StudyUid = input.StudyUid,
                OrderServiceId = input.OrderServiceId
                }, onUnitOfWorkComplete: true);


            return Result.Ok().ToResultDto();

        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error sending worklist to patient portal for AccessionNumber: {AccessionNumber}", input.AccessionNumber);
            return Result.Fail(Localizer["SendToPatientPortalError"]).ToResultDto();
        }
    }
}
