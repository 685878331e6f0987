/*
 * Serves the order screens: it reads orders, lists them in pages and exports them, creates orders,
 * adds services to them, takes payments, cancels orders, edits visit data and shows payment
 * history and logs. Creating an order runs in a fixed order. The schedule guard checks the request
 * first, then missing reservations are created, then the order is stored. Its services, worklist
 * items, money lines, payments and journal entries follow, then a log entry, and claim and
 * pre-authorisation events come last. Failures after the order is stored roll back the current
 * unit of work. Edits and cancels are gated by day limits read from settings, unless a bypass
 * permission is granted.
 */
using FluentResults;
using Melteria.Ris.Enums;
using Melteria.Masterdata.Extensions;
using Melteria.Ris.Localization;
using Melteria.Shared.Common;
using Melteria.Masterdata.CoveragePlan;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Volo.Abp.Domain.ChangeTracking;
using Volo.Abp.Domain.Repositories;
using Melteria.Masterdata.Provider;
using Melteria.Masterdata.Service;
using Melteria.Ris.Caching;
using Melteria.Ris.OrderService;
using Melteria.Ris.Reservation;
using Melteria.Ris.UserShift;
using Melteria.Ris.Shared;
using Melteria.Ris.DistributedEventArgs;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Settings;

namespace Melteria.Ris.Order;

/// <summary>
/// Coordinates domain managers, other app services, cached master data and the event bus, returning
/// FluentResults converted to ResultDto rather than throwing for expected failures.
/// </summary>
public class OrderAppService : ApplicationService, IOrderAppService
{
    private readonly IOrderManager OrderManager;
    private readonly IReservationAppService ReservationAppService;
    private readonly IReservationManager ReservationManager;
    private readonly IOrderServiceManager OrderServiceManager;
    private readonly IOrderCalculationsAppService OrderCalculationsAppService;
    private readonly ICoveragePlanAppService CoveragePlanAppService;
    private readonly IProviderAppService ProviderAppService;
    private readonly IServiceServiceAppService ServiceAppService;
    private readonly IDistributedEventBus DistributedEventBus;
    /// <summary>
    /// Read only by the three date-limitation checks, each of which asks for an integer day count
    /// under its own setting name.
    /// </summary>
    private readonly ISettingProvider _settingProvider;
    /// <summary>
    /// Used for the bypass and payment-method permissions; the pricing helpers use the base class
    /// AuthorizationService instead, and both are asked for permissions by name.
    /// </summary>
    private readonly IAuthorizationService _authorizationService;
    /// <summary>
    /// Supplies modality, coverage plan, provider and service details while order services are
    /// built; the pricing helpers fetch coverage plans through CoveragePlanAppService instead.
    /// </summary>
    private readonly ICachedMasterdataService CachedMasterdata;
    private readonly Ris.ScheduleEnforcement.IReservationScheduleGuard ScheduleGuard;
    /// <summary>
    /// Resolves the user-facing time-limit error texts returned by the edit and cancel gates.
    /// </summary>
    private IStringLocalizer<RisResource> Localizer;

    /// <summary>
    /// Only stores the injected services; UserShiftManager, OrderMoneyManager,
    /// OrderLedgerAppService, IOrderRepository and the reservation payment repository are resolved
    /// lazily inside the methods that need them.
    /// </summary>
    public OrderAppService(IOrderManager orderManager, IOrderServiceManager orderServiceManager, IReservationAppService reservationAppService, IReservationManager reservationManager, IStringLocalizer<RisResource> localizer, IOrderCalculationsAppService orderCalculationsAppService, ICoveragePlanAppService coveragePlanAppService, IProviderAppService providerAppService, IServiceServiceAppService serviceAppService, IDistributedEventBus distributedEventBus, ISettingProvider settingProvider, IAuthorizationService authorizationService, ICachedMasterdataService cachedMasterdata, Ris.ScheduleEnforcement.IReservationScheduleGuard scheduleGuard)
    {
        OrderManager = orderManager;
        ScheduleGuard = scheduleGuard;
        OrderServiceManager = orderServiceManager;
        ReservationAppService = reservationAppService;
        ReservationManager = reservationManager;
        OrderCalculationsAppService = orderCalculationsAppService;
        CoveragePlanAppService = coveragePlanAppService;
        ProviderAppService = providerAppService;
        ServiceAppService = serviceAppService;
        DistributedEventBus = distributedEventBus;
        Localizer = localizer;
        _settingProvider = settingProvider;
        _authorizationService = authorizationService;
        CachedMasterdata = cachedMasterdata;
    }

    /// <summary>
    /// Read-only lookup with ABP entity change tracking turned off; it passes the manager's
    /// nullable code straight through.
    /// </summary>
    [DisableEntityChangeTracking]
    public Task<string?> GetOrderCodeByReservationIdAsync(Guid reservationId)
    {
        return OrderManager.GetCodeByReservationIdAsync(reservationId);
    }

    [DisableEntityChangeTracking]
    public async Task<ResultDto<OrderDto>> GetAsync(Guid id)
    {
        // A failed lookup, for example an unknown id, is returned as a failed ResultDto carrying
        // the manager's errors instead of an exception.
        var resultEntity = await OrderManager.GetAsync(id);
        if (resultEntity.IsFailed)
            return Result.Fail<OrderDto>(resultEntity.Errors).ToResultDto();

        var dto = OrderMapper.ToOrderDto(resultEntity.Value);

        return Result.Ok(dto).ToResultDto();
    }

    [DisableEntityChangeTracking]
    public async Task<ResultDto<OrderAttachmentsDto>> GetAttachmentsAsync(Guid id)
    {
        var orderResult = await OrderManager.GetAsync(id);
        if (orderResult.IsFailed)
            return Result.Fail<OrderAttachmentsDto>(orderResult.Errors).ToResultDto();

        var order = orderResult.Value;

        // Both lists are projected to id and name pairs; when either collection is null the
        // null-conditional leaves that side of the DTO null rather than empty.
        var attachments = new OrderAttachmentsDto(
            order.AttachedFiles?
                .Select(f => new OrderValueObjectDto(f.FileId, f.FileName))
                .ToList(),
            order.MedicalAttachedFiles?
                .Select(f => new OrderValueObjectDto(f.FileId, f.FileName))
                .ToList()
        );

        return Result.Ok(attachments).ToResultDto();
    }
    [DisableEntityChangeTracking]
    public async Task<ResultDto<PagedResultDto<OrderDto>>> GetListAsync(OrderGetListDto input)
    {
        // A zero id from the client is treated as "no filter" by turning it into null before the
        // query arguments are built; the other list endpoints pass these ids through unchanged.
        input.DDLOptionId = input.DDLOptionId == 0 ? null : input.DDLOptionId;
        input.ExtraInputId = input.ExtraInputId == 0 ? null : input.ExtraInputId;
        var queryArgs = OrderMapper.ToOrderCreateFilteredQueryArgs(input);
        var filteredQuery = (await OrderManager.CreateFilteredQuery(queryArgs)).Value;

        // Counting runs on the filtered query before sorting and paging, so TotalCount is the size
        // of the whole filtered set, not of the page.
        var totalCount = await AsyncExecuter.CountAsync(filteredQuery);

        // Sorting must come before paging so that the skip and take land on a stable order; with
        // SkipCount 20 and MaxResultCount 10 this returns rows 21 to 30 of the sorted set.
        filteredQuery = filteredQuery
            .ApplySorting(input.Sorting)
            .ApplyPaging(input.SkipCount, input.MaxResultCount);

        var entities = await AsyncExecuter.ToListAsync(filteredQuery);

        var dtos = entities
            .Select(x => OrderMapper.ToOrderDto(x))
            .ToList();

        return Result.Ok(new PagedResultDto<OrderDto>()
        {
            Items = dtos,
            TotalCount = totalCount,
        }).ToResultDto();
    }
    /// <summary>
    /// Same count, sort, page and map sequence as GetListAsync, but over the detailed per-service
    /// query and mapped to service-direction rows; it is also the page source for
    /// ExportServiceDirAsync.
    /// </summary>
    public async Task<ResultDto<PagedResultDto<OrderServiceDirDto>>> GetListWithDetailsAsync(OrderGetListDto input)
    {
        var queryArgs = OrderMapper.ToOrderCreateFilteredQueryArgs(input);

        var filteredQuery = (await OrderManager.CreateFilteredQueryWithDetails(queryArgs)).Value;

        var totalCount = await AsyncExecuter.CountAsync(filteredQuery);

        filteredQuery = filteredQuery
            .ApplySorting(input.Sorting)
            .ApplyPaging(input.SkipCount, input.MaxResultCount);

        var entities = await AsyncExecuter.ToListAsync(filteredQuery);

        var dtos = entities
            .Select(x => OrderMapper.ToOrderServiceDirDto(x))
            .ToList();


        return Result.Ok(new PagedResultDto<OrderServiceDirDto>()
        {
            Items = dtos,
            TotalCount = totalCount
        }).ToResultDto();
    }

    /// <summary>
    /// Same paging pattern over the technician query; ExportTechnicianScreenAsync reads every page
    /// of it.
    /// </summary>
    public async Task<ResultDto<PagedResultDto<OrderServiceDirDto>>> TechnicianOrdersFilteredDetailsQuery(OrderGetListDto input)
    {
        var queryArgs = OrderMapper.ToOrderCreateFilteredQueryArgs(input);

        var filteredQuery = (await OrderManager.TechnicianOrdersFilteredQuery(queryArgs)).Value;

        var totalCount = await AsyncExecuter.CountAsync(filteredQuery);

        filteredQuery = filteredQuery
            .ApplySorting(input.Sorting)
            .ApplyPaging(input.SkipCount, input.MaxResultCount);

        var entities = await AsyncExecuter.ToListAsync(filteredQuery);

        var dtos = entities
            .Select(x => OrderMapper.ToOrderServiceDirDto(x))
            .ToList();


        return Result.Ok(new PagedResultDto<OrderServiceDirDto>()
        {
            Items = dtos,
            TotalCount = totalCount
        }).ToResultDto();
    }
    /// <summary>
    /// Reuses the plain filtered order query and only changes the mapping to invoice rows.
    /// </summary>
    public async Task<ResultDto<PagedResultDto<OrderInvoiceDto>>> GetOrderInvoiceListAsync(OrderGetListDto input)
    {
        var queryArgs = OrderMapper.ToOrderCreateFilteredQueryArgs(input);

        var filteredQuery = (await OrderManager.CreateFilteredQuery(queryArgs)).Value;

        var totalCount = await AsyncExecuter.CountAsync(filteredQuery);

        filteredQuery = filteredQuery
            .ApplySorting(input.Sorting)
            .ApplyPaging(input.SkipCount, input.MaxResultCount);

        var entities = await AsyncExecuter.ToListAsync(filteredQuery);

        var dtos = entities
            .Select(x => OrderMapper.ToOrderInvoiceDto(x))
            .ToList();

        return Result.Ok(new PagedResultDto<OrderInvoiceDto>()
        {
            Items = dtos,
            TotalCount = totalCount
        }).ToResultDto();
    }
    public async Task<ResultDto<OrderDto>> CreateAsync(CreateUpdateOrderDto input)
    {
        // An active shift is ensured before anything else because its id is stamped on the order,
        // its services and money records; CurrentUser.Id!.Value throws if the caller has no user
        // id.
        var userShiftManager = LazyServiceProvider.LazyGetRequiredService<UserShiftManager>();
        var userShiftId = (await userShiftManager.EnsureActiveShiftAsync(CurrentUser.Id!.Value)).Id;
        // The order id is generated here, so the services built later can refer to it through the
        // stored order.
        var createOrderArgs = OrderMapper.ToCreateOrderArgs(input, GuidGenerator.Create(), userShiftId);
        // Builds the order only in memory; it is persisted by OrderManager.CreateAsync after the
        // schedule guard and reservation steps pass.
        var orderObject = OrderEntity.Create(createOrderArgs);


        // Schedule enforcement gate: block at the order-creation side so all parents
        // match their child services' bindings.
        var orderScheduleGuardResult = await ScheduleGuard.EvaluateAsync(new Ris.ScheduleEnforcement.ScheduleGuardInput
        {
            BranchId = Guid.Empty, // Order doesn't carry branchId directly.
            DateTime = orderObject.OrderDate,
            Lines = input.Services.Select(s => new Ris.ScheduleEnforcement.ScheduleGuardLine
            {
                RoomId = s.RoomId,
                ServiceId = s.ServiceId,
                PerformerId = s.PerformingPhysicianId
            }).ToList(),
            HasBypassModalitySchedule = await _authorizationService.IsGrantedAsync("Ris.CanBypassModalitySchedule"),
            UserConfirmedOverride = input.ConfirmScheduleOverride
        });

        // Any status other than Allowed stops creation. The metadata flag is true only for
        // SoftBlocked, telling the client it may ask the user and resend with
        // ConfirmScheduleOverride set; any other blocked status carries false.
        if (orderScheduleGuardResult.Status != Ris.ScheduleEnforcement.ScheduleGuardStatus.Allowed)
        {
            var scheduleError = new Error(orderScheduleGuardResult.Message)
                .WithMetadata("RequiresScheduleConfirmation", orderScheduleGuardResult.Status == Ris.ScheduleEnforcement.ScheduleGuardStatus.SoftBlocked);
            return Result.Fail<OrderDto>(scheduleError).ToResultDto();
        }

        // Services without a reservation get one before the order exists, and the returned
        // collection now carries a ReservationId on every service, which CreateMoneyData later
        // uses to transfer reservation payments.
        var reservationResult = await AddReservationIfNotReservedAsync(input.Services, orderObject.Patient, orderObject.OrderDate, input.ConfirmScheduleOverride);

        if (reservationResult.IsFailed)
        {
            return Result.Fail<OrderDto>(reservationResult.Errors).ToResultDto();
        }

        // Replaces the input services with the reservation-filled collection so the rest of the
        // method sees the assigned reservation ids.
        input.Services = reservationResult.Value;

        // After this point the order exists in the unit of work, so later failures call
        // RollbackAsync instead of just returning.
        var createOrderResult = await OrderManager.CreateAsync(orderObject);
        if (createOrderResult.IsFailed)
        {
            return Result.Fail<OrderDto>(createOrderResult.Errors).ToResultDto();
        }

        // Each input service is turned into an order service entity with its worklist items before
        // all of them are stored together by CreateManyAsync.
        var serviceEntities = new List<OrderServiceEntity>();
        foreach (var service in input.Services)
        {
            // Master data comes from the cache: the modality gives the AE title and group, the
            // coverage plan the suspension and claim flags, the provider the inactive notice and
            // the service the worklist settings.
            var modality = await CachedMasterdata.GetModalityAsync(service.ModalityId);

            var coveragePlan = await CachedMasterdata.GetCoveragePlanAsync(service.CoveragePlanId);

            var provider = await CachedMasterdata.GetProviderAsync(service.ProviderId);

            var serviceDetails = await CachedMasterdata.GetServiceAsync(service.ServiceId);

            // The DTO is filled with order and patient snapshot values first because the mapper
            // builds the entity arguments from the DTO.
            service.OrderCode = createOrderResult.Value.Code;

            service.OrderId = createOrderResult.Value.Id;

            service.OrderServiceStatus = OrderServiceStatusEnum.PendingApproval;

            service.SuspendJobOrder = coveragePlan.SuspendJobOrder;

            service.AutoGeneratedClaim = coveragePlan.AutoGeneratedClaim;

            service.ShowOnWorklist = serviceDetails.ShowOnWorklist;

            service.PatientId = input.Patient.Id;

            service.PatientCode = input.Patient.Code;

            service.PatientName = input.Patient.Name;

            // Populate notes from snapshots taken at master data read time
            service.ProviderInactiveNotice = !provider.IsActive ? provider.InactiveNotice : null;

            // An empty suspension reason is stored as null, so the notes field is either a real
            // reason or absent.
            service.CoveragePlanSuspensionNotes = !string.IsNullOrEmpty(coveragePlan.SuspensionReason)
                ? coveragePlan.SuspensionReason
                : null;

            // New service ids come from GuidGenerator, and the shift and modality snapshot values
            // are passed alongside the DTO.
            var createOrderServiceArgs =
                OrderServiceMapper.ToCreateOrderServiceArgs(service, GuidGenerator.Create(), userShiftId,
                    modality.AEtitle, modality.GroupId, modality.GroupName);
            var orderService = OrderServiceEntity.Create(createOrderServiceArgs);

            // Picks the worklist lateralities. A service configured to split gets Left and Right.
            // Otherwise quantity 2 with RequireLTRT also gets both sides, RequireLTRT alone gets
            // the single requested Side, which must then be set, and everything else gets None.
            LateralityEnum[] worklistItems = serviceDetails.SplitToRTAndLTWorkList ? [LateralityEnum.Left, LateralityEnum.Right] : (service.Quantity == 2 && service.RequireLTRT)
                ? [LateralityEnum.Left, LateralityEnum.Right]
                : service.RequireLTRT ? [service.Side!.Value] : [LateralityEnum.None];

            // Only the two-sided case repeats by quantity. A split service with Quantity 3 loops 3
            // times over two sides and adds 6 items, indexed 0, 0, 1, 1, 2, 2. Quantity 2 with
            // RequireLTRT gives 4 items, and one side or None gives one item whatever the
            // quantity.
            var loopCount = worklistItems.Length == 2 && worklistItems.Contains(LateralityEnum.Left) && worklistItems.Contains(LateralityEnum.Right) ? service.Quantity : 1;

            for (int i = 0; i < loopCount; i++)
            {
                foreach (var laterality in worklistItems)
                {
                    // The index i tells the repeated items of one laterality apart; ShowOnWorklist
                    // is passed through to the manager with every item.
                    await OrderServiceManager.AddWorklistItemAsync(
                        orderService,
                        OrderServiceWorklistValueObject.Create(laterality, createOrderResult.Value.Patient.Code, i),
                        serviceDetails.ShowOnWorklist);
                }
            }

            serviceEntities.Add(orderService);
        }

        // Services are saved in one batch; on failure the already created order is rolled back
        // with them.
        var orderServicesResult = await OrderServiceManager.CreateManyAsync(serviceEntities);
        if (!orderServicesResult.IsSuccess)
        {
            await UnitOfWorkManager.Current.RollbackAsync();
            return Result.Fail<OrderDto>(orderServicesResult.Errors).ToResultDto();
        }

        // The stored service entities are copied into value objects that the order itself keeps as
        // its service list.
        var orderServiceValueObjects =
            serviceEntities.Select(os =>
                    OrderServiceValueObject.Create(OrderMapper.ToOrderServiceValueObjectArgs(os))).ToList();

        var result = await OrderManager.AddServicesAsync(createOrderResult.Value, orderServiceValueObjects);

        if (result.IsFailed)
        {
            await UnitOfWorkManager.Current.RollbackAsync();
            return Result.Fail<OrderDto>(result.Errors).ToResultDto();
        }

        // Money is built after the services are attached because each line item takes its order id
        // from the service's order reference and its prices per ServiceId.
        var moneyResult = await CreateMoneyData(result.Value, input, serviceEntities, userShiftId);
        if (moneyResult.IsFailed)
        {
            await UnitOfWorkManager.Current.RollbackAsync();
            return Result.Fail<OrderDto>(moneyResult.Errors).ToResultDto();
        }

        AddOrderLog(result.Value, OrderActionType.Create);

        // Claim events are published only after money exists, because each event reads the
        // service's line item amounts and the order's remaining amount.
        await PublishOrderServiceClaimsEventAsync(createOrderResult.ValueOrDefault.Id);
        // Runs last, so pre-authorisation requests are queued only for an order whose services,
        // money and payments were all created.
        await PublishPreAuthApprovalRequestsAsync(result.Value, serviceEntities);

        return Result.Ok(OrderMapper.ToOrderDto(result.Value)).ToResultDto();
    }

    private async Task PublishPreAuthApprovalRequestsAsync(OrderEntity order, List<OrderServiceEntity> orderServices)
    {
        // With no pre-authorised service the method returns early and leaves PendingApproval
        // untouched.
        var preAuthServices = orderServices.Where(os => os.PreAuthorization).ToList();
        if (preAuthServices.Count == 0) return;
        // Marks the order as pending approval once, however many pre-authorised services it has.
        if (!order.PendingApproval) order.ChangePendingApproval(true);
        foreach (var orderService in preAuthServices)
        {
            // One event per pre-authorised service. The flags tell the ABP bus to send the event
            // when the unit of work completes and to store it in the outbox, so a rolled back unit
            // of work sends nothing.
            await DistributedEventBus.PublishAsync(new OrderPreAuthApprovalRequestedEto
            {
                TenantId = order.TenantId,
                CurrentUser = CurrentUser.ToCustomCurrentUser(),
                OrderId = order.Id,
                OrderServiceId = orderService.Id
            }, onUnitOfWorkComplete: true, useOutbox: true);
        }
    }

    public async Task<ResultDto<AddOrderServiceDto>> GetAddOrderServiceDtoAsync(Guid id)
    {
        // Eager-loads line items, payments and provider extra inputs in one query because the
        // mapper needs all three together with the services.
        var order = await (await OrderManager.GetQueryableAsync()).ValueOrDefault.Include(x => x.OrderMoney.OrderServiceLineItems).Include(o => o.OrderPayments).Include(o => o.ProviderExtraInputs).FirstOrDefaultAsync(x => x.Id == id);
        if (order is null)
            return Result.Fail<AddOrderServiceDto>("Failed to get order data").ToResultDto();

        // Services are loaded separately and mapped back into creation DTOs, with their line
        // items, so the client can edit the current set.
        var orderServiceResult = await GetOrderServicesAsync(id);
        if (orderServiceResult.IsFailed)
            return Result.Fail<AddOrderServiceDto>(orderServiceResult.Errors).ToResultDto();

        return Result.Ok(OrderMapper.ToAddOrderServiceDto(order, orderServiceResult.Value)).ToResultDto();
    }

    public async Task<ResultDto> DeleteAsync(Guid id)
    {
        // Deletion rules live in the manager; its errors are passed through unchanged.
        var result = await OrderManager.DeleteAsync(id);
        if (result.IsFailed)
        {
            return Result.Fail<bool>(result.Errors).ToResultDto();
        }

        return Result.Ok().ToResultDto();
    }

    public async Task<ResultDto<OrderDto>> CancelAsync(Guid id, CancellationReasonDto reason)
    {
        var entityResult = await OrderManager.GetAsync(id);
        if (entityResult.IsFailed)
        {
            return Result.Fail<OrderDto>(entityResult.Errors).ToResultDto();
        }

        // The cancel window uses its own day setting. The bypass permission is checked only when
        // the date test fails, because of the short-circuiting OR, and the same permission also
        // bypasses the update window.
        var canCancelInLimitation = await IsOrderDateWithinCancelLimitation(entityResult.Value.OrderDate) || await _authorizationService.IsGrantedAsync("Ris.Order.CanBypassUpdateOrderDateLimitation");
        if (!canCancelInLimitation)
        {
            return Result.Fail<OrderDto>(Localizer["CancelTimeExceededError"].Value).ToResultDto();
        }

        // The cancellation reason is mapped to a value object, and the manager decides whether the
        // order may be cancelled.
        var result = await OrderManager.CancelAsync(entityResult.Value, OrderMapper.ToOrderCancellationReasonValueObject(reason));
        if (result.IsFailed)
        {
            return Result.Fail<OrderDto>(result.Errors).ToResultDto();
        }

        // The log is added to the entity returned by the manager, so it is saved with the
        // cancellation.
        AddOrderLog(result.Value, OrderActionType.Cancel);

        return Result.Ok(OrderMapper.ToOrderDto(result.Value)).ToResultDto();
    }

    public async Task<ResultDto<OrderDto>> UpdateOrderVisitInfoAsync(Guid id, UpdateOrderVisitInfoDto input)
    {
        var entityResult = await OrderManager.GetAsync(id);
        if (entityResult.IsFailed)
        {
            return Result.Fail<OrderDto>(entityResult.Errors).ToResultDto();
        }

        var entity = entityResult.Value;

        // Every edit endpoint uses the same gate: within the update day window or holding the
        // bypass permission. A failure returns the localised UpdateTimeExceededError text.
        var canEditInLimitation = await IsOrderDateWithinUpdateLimitation(entity.OrderDate) || await _authorizationService.IsGrantedAsync("Ris.Order.CanBypassUpdateOrderDateLimitation");
        if (!canEditInLimitation)
        {
            return Result.Fail<OrderDto>(Localizer["UpdateTimeExceededError"].Value).ToResultDto();
        }

        var updatedEntity = await OrderManager.UpdateVisitInfoAsync(entity, OrderMapper.ToUpdateOrderVisitInfoArgs(input));
        if (updatedEntity.IsFailed)
        {
            return Result.Fail<OrderDto>(updatedEntity.Errors).ToResultDto();
        }

        AddOrderLog(updatedEntity.Value, OrderActionType.Edit);

        return Result.Ok(OrderMapper.ToOrderDto(updatedEntity.Value)).ToResultDto();
    }

    public async Task<ResultDto<OrderDto>> UpdateOrderAttachmentsAsync(Guid id, ICollection<OrderValueObjectDto> attachedFiles)
    {
        var entityResult = await OrderManager.GetAsync(id);
        if (entityResult.IsFailed)
        {
            return Result.Fail<OrderDto>(entityResult.Errors).ToResultDto();
        }

        var entity = entityResult.Value;

        var canEditInLimitation = await IsOrderDateWithinUpdateLimitation(entity.OrderDate) || await _authorizationService.IsGrantedAsync("Ris.Order.CanBypassUpdateOrderDateLimitation");
        if (!canEditInLimitation)
        {
            return Result.Fail<OrderDto>(Localizer["UpdateTimeExceededError"].Value).ToResultDto();
        }

        // A null list passes through as null and an empty list as an empty one; what either means
        // is decided inside the manager.
        var updatedEntity = await OrderManager.UpdateVisitAttachmentsAsync(entity,
            attachedFiles?.ToOrderValueObjectArgsList()?.ToList());
        if (updatedEntity.IsFailed)
        {
            return Result.Fail<OrderDto>(updatedEntity.Errors).ToResultDto();
        }

        AddOrderLog(updatedEntity.Value, OrderActionType.EditAttachment);

        return Result.Ok(OrderMapper.ToOrderDto(updatedEntity.Value)).ToResultDto();
    }
    public async Task<ResultDto<OrderDto>> UpdateOrderMedicalAttachmentsAsync(Guid id, ICollection<OrderValueObjectDto> attachedFiles)
    {
        var entityResult = await OrderManager.GetAsync(id);
        if (entityResult.IsFailed)
        {
            return Result.Fail<OrderDto>(entityResult.Errors).ToResultDto();
        }

        var entity = entityResult.Value;

        var canEditInLimitation = await IsOrderDateWithinUpdateLimitation(entity.OrderDate) || await _authorizationService.IsGrantedAsync("Ris.Order.CanBypassUpdateOrderDateLimitation");
        if (!canEditInLimitation)
        {
            return Result.Fail<OrderDto>(Localizer["UpdateTimeExceededError"].Value).ToResultDto();
        }

        // Same flow as the plain attachments update, but it writes the medical attachment list and
        // logs EditMedicalAttachment.
        var updatedEntity = await OrderManager.UpdateVisitMedicalAttachmentsAsync(entity,
            attachedFiles?.ToOrderValueObjectArgsList()?.ToList());
        if (updatedEntity.IsFailed)
        {
            return Result.Fail<OrderDto>(updatedEntity.Errors).ToResultDto();
        }

        AddOrderLog(updatedEntity.Value, OrderActionType.EditMedicalAttachment);

        return Result.Ok(OrderMapper.ToOrderDto(updatedEntity.Value)).ToResultDto();
    }

    public async Task<ResultDto<OrderDto>> UpdateOrderExtraInputsAsync(Guid id, ICollection<OrderProviderExtraInputDto> extraInputs)
    {
        var entityResult = await OrderManager.GetAsync(id);
        if (entityResult.IsFailed)
        {
            return Result.Fail<OrderDto>(entityResult.Errors).ToResultDto();
        }

        var entity = entityResult.Value;

        var canEditInLimitation = await IsOrderDateWithinUpdateLimitation(entity.OrderDate) || await _authorizationService.IsGrantedAsync("Ris.Order.CanBypassUpdateOrderDateLimitation");
        if (!canEditInLimitation)
        {
            return Result.Fail<OrderDto>(Localizer["UpdateTimeExceededError"].Value).ToResultDto();
        }

        // Each extra input is mapped with the order id so the stored rows point at this order; a
        // null collection is passed as null.
        var updatedEntity = await OrderManager.UpdateVisitExtraInputsAsync(entity,
            extraInputs?.Select(x => OrderMapper.ToCreateUpdateOrderProviderExtraInputArgs(x, entity.Id))?.ToList());
        if (updatedEntity.IsFailed)
        {
            return Result.Fail<OrderDto>(updatedEntity.Errors).ToResultDto();
        }

        AddOrderLog(updatedEntity.Value, OrderActionType.ProviderExtraInputChage);

        return Result.Ok(OrderMapper.ToOrderDto(updatedEntity.Value)).ToResultDto();
    }

    public async Task<IRemoteStreamContent> ExportServiceDirAsync(OrderGetListDto input)
    {
        // Every page is read at the shared page cap (MaxMaxResultCount), which stays as it is for
        // other requests. The export always starts at the first row, whatever page the screen was on.
        var items = await input.GetAllPagesAsync(() => GetListWithDetailsAsync(input));

        // Each export writes to a unique file in the system temp folder, named by a new Guid, so
        // exports that run at the same time do not overwrite each other's files.
        var tempPath = Path.GetTempPath();
        var guid = Guid.NewGuid();
        var fileName = tempPath + guid + ".xlsx";

        // The list of property names is handed to ExcelHelper together with the rows and the
        // localiser, which provides the column texts.
        ExcelHelper.ExportListToExcel(
            items,
            Localizer,
            fileName, [
                "Id", "OrderId", "StartDate", "EndDate"
            ]
        );

        // The stream is handed to RemoteStreamContent and not disposed here. The caller that
        // writes the response owns it; closing it deletes the file.
        Stream dataStream = ExcelHelper.OpenTemporaryFile(fileName);
        var remoteStreamContent = new RemoteStreamContent(dataStream, "data.xlsx");
        return remoteStreamContent;
    }
    public async Task<IRemoteStreamContent> ExportTechnicianScreenAsync(OrderGetListDto input)
    {
        // Reads every page of the technician query, using the same paging helper as the
        // service-direction export.
        var items = await input.GetAllPagesAsync(() => TechnicianOrdersFilteredDetailsQuery(input));

        var tempPath = Path.GetTempPath();
        var guid = Guid.NewGuid();
        var fileName = tempPath + guid + ".xlsx";

        ExcelHelper.ExportListToExcel(
            items,
            Localizer,
            fileName, [
                "Id", "OrderId"
            ]
        );

        Stream dataStream = ExcelHelper.OpenTemporaryFile(fileName);
        // The download name carries the UTC time in the yyyyMMdd_HHmmss pattern; the temp file
        // itself keeps its Guid name.
        var remoteStreamContent = new RemoteStreamContent(dataStream, $"TechnicianScreen_{DateTime.UtcNow:yyyyMMdd_HHmmss}.xlsx");
        return remoteStreamContent;
    }
    public async Task<ResultDto<OrderDto>> CollectMoneyAsync(CollectOrderMoneyDto input)
    {
        // The order money record is updated before the payment rows are added, so both share the
        // shift id resolved next.
        var orderMoneyManager = LazyServiceProvider.LazyGetRequiredService<OrderMoneyManager>();

        var userShiftManager = LazyServiceProvider.LazyGetRequiredService<UserShiftManager>();
        var userShiftId = (await userShiftManager.EnsureActiveShiftAsync(CurrentUser.Id!.Value)).Id;

        var orderResult = await OrderManager.GetAsync(input.OrderId);
        if (orderResult.IsFailed)
            return Result.Fail<OrderDto>(orderResult.Errors).ToResultDto();

        // Receives the total of all payments in the request, for example 300 + 200 = 500, as a
        // single amount before the individual payments are recorded.
        await orderMoneyManager.UpdateAsync(orderResult.Value.Id, input.Payments.Sum(x => x.Amount), userShiftId);

        var orderPayments = new List<OrderPaymentEntity>();
        foreach (var payment in input.Payments)
        {
            // A payment without a type is recorded as a normal Payment.
            var paymentType = payment.PaymentType ?? PaymentTypeEnum.Payment;

            // The method text is parsed case-insensitively into PaymentMethodEnum, so "cash" and
            // "Cash" map to the same value; a name with no matching member makes Enum.Parse throw.
            var result = await OrderManager.AddOrderPayment(new Money(payment.Amount, Currency.Egp), orderResult.Value, userShiftId,
                (PaymentMethodEnum)Enum.Parse(typeof(PaymentMethodEnum), payment.Type, true), paymentType);
            // One failed payment rolls back the money update and any payments added before it.
            if (result.IsFailed)
            {
                await UnitOfWorkManager.Current.RollbackAsync();
                return Result.Fail<OrderDto>(result.Errors).ToResultDto();
            }

            orderPayments.Add(result.Value.Payment);
        }

        // Journal entries are written only when the total is above zero, so a request whose
        // amounts sum to zero or less records payments without posting them.
        if (input.Payments.Sum(x => x.Amount) > 0)
        {
            var journalResult = await LazyServiceProvider.LazyGetRequiredService<OrderLedgerAppService>().CreatePatientPaymentJournalEntries(orderPayments, true);
            if (journalResult.IsFailed)
            {
                await UnitOfWorkManager.Current.RollbackAsync();
                return Result.Fail<OrderDto>(journalResult.Errors).ToResultDto();
            }
        }

        AddOrderLog(orderResult.Value, OrderActionType.Pay);

        return Result.Ok(OrderMapper.ToOrderDto(orderResult.Value)).ToResultDto();
    }

    public async Task<ResultDto<OrderMoneyDto>> GetOrderMoneyAsync(Guid orderId)
    {
        // Loads the money record and payments with the order in one query; an unknown id becomes a
        // failed result with a fixed message.
        var orderEntity = await (await OrderManager.GetQueryableAsync()).Value.Include(x => x.OrderMoney).Include(x => x.OrderPayments).FirstOrDefaultAsync(x => x.Id == orderId);

        if (orderEntity is null)
            return Result.Fail<OrderMoneyDto>("Order Not Found").ToResultDto();

        return Result.Ok(OrderMapper.ToOrderMoneyDto(orderEntity)).ToResultDto();
    }

    public async Task<ResultDto<OrderDto>> AddOrderServicesAsync(Guid id, AddOrderServiceDto input)
    {
        var userShiftManager = LazyServiceProvider.LazyGetRequiredService<UserShiftManager>();
        var userShiftId = (await userShiftManager.EnsureActiveShiftAsync(CurrentUser.Id!.Value)).Id;

        var entityResult = await OrderManager.GetAsync(id);
        if (entityResult.IsFailed)
        {
            return Result.Fail<OrderDto>(entityResult.Errors).ToResultDto();
        }

        var entity = entityResult.Value;

        // Adding services to an existing order uses the update window and its bypass permission
        // before the schedule guard is consulted.
        var canEditInLimitation = await IsOrderDateWithinUpdateLimitation(entity.OrderDate) || await _authorizationService.IsGrantedAsync("Ris.Order.CanBypassUpdateOrderDateLimitation");
        if (!canEditInLimitation)
        {
            return Result.Fail<OrderDto>(Localizer["UpdateTimeExceededError"].Value).ToResultDto();
        }

        // Schedule enforcement gate (same as Create): block at the order-add side so all
        // parents match their child services' bindings.
        var addOrderScheduleResult = await ScheduleGuard.EvaluateAsync(new Ris.ScheduleEnforcement.ScheduleGuardInput
        {
            BranchId = Guid.Empty,
            DateTime = entity.OrderDate,
            Lines = input.Services.Select(s => new Ris.ScheduleEnforcement.ScheduleGuardLine
            {
                RoomId = s.RoomId,
                ServiceId = s.ServiceId,
                PerformerId = s.PerformingPhysicianId
            }).ToList(),
            HasBypassModalitySchedule = await _authorizationService.IsGrantedAsync("Ris.CanBypassModalitySchedule"),
            UserConfirmedOverride = input.ConfirmScheduleOverride
        });

        if (addOrderScheduleResult.Status != Ris.ScheduleEnforcement.ScheduleGuardStatus.Allowed)
        {
            var scheduleError = new Error(addOrderScheduleResult.Message)
                .WithMetadata("RequiresScheduleConfirmation", addOrderScheduleResult.Status == Ris.ScheduleEnforcement.ScheduleGuardStatus.SoftBlocked);
            return Result.Fail<OrderDto>(scheduleError).ToResultDto();
        }

        // Reservations are created against the stored order's patient and date for any added
        // service that has none.
        var reservationResult = await AddReservationIfNotReservedAsync(input.Services, entity.Patient, entity.OrderDate, input.ConfirmScheduleOverride);

        if (reservationResult.IsFailed)
        {
            return Result.Fail<OrderDto>(reservationResult.Errors).ToResultDto();
        }

        input.Services = reservationResult.Value;

        // Builds and stores only the services not already on the order; the returned list drives
        // the order update, the money lines and the claim events.
        var addedServicesResult = await AddOrderServicesEntitiesAsync(entity, input, userShiftId);
        if (addedServicesResult.IsFailed)
        {
            await UnitOfWorkManager.Current.RollbackAsync();
            return Result.Fail<OrderDto>(addedServicesResult.Errors).ToResultDto();
        }

        // update order service data
        var updatedEntity = await OrderManager.UpdateServiceDataAsync(entity, OrderMapper.ToUpdateOrderServiceDataArgs(input, entity.Id, addedServicesResult.Value));
        if (updatedEntity.IsFailed)
        {
            await UnitOfWorkManager.Current.RollbackAsync();
            return Result.Fail<OrderDto>(updatedEntity.Errors).ToResultDto();
        }

        // Prices and discounts for the new services are added as line items on the existing money
        // record.
        await AddOrderMoneyData(entity.Id, input, addedServicesResult.Value, userShiftId);

        AddOrderLog(updatedEntity.Value, OrderActionType.AddServices);

        // Claim events are published only for the ids of the services added in this call, not for
        // the services the order already had.
        await PublishOrderServicesClaimsEventAsync(id, addedServicesResult.Value.Select(s => s.Id).ToList());

        return Result.Ok(OrderMapper.ToOrderDto(updatedEntity.Value)).ToResultDto();
    }

    public async Task<List<Guid>> GetServicesIdsAsync(Guid orderId)
    {
        return await OrderManager.GetServiceIdsAsync(orderId);
    }

    private async Task<Result<List<OrderServiceEntity>>> AddOrderServicesEntitiesAsync(OrderEntity entity, AddOrderServiceDto input, Guid userShiftId)
    {
        // Existing service ids are read without change tracking, since the query is only used to
        // build the skip set.
        HashSet<Guid> existingServiceIds;
        using (OrderServiceManager.DisableTracking())
        {
            var orderServiceQuery = await OrderServiceManager.GetQueryableAsync();
            if (orderServiceQuery.IsFailed)
                return Result.Fail<List<OrderServiceEntity>>(orderServiceQuery.Errors);

            existingServiceIds = orderServiceQuery.Value.Where(x => x.Order.OrderId == entity.Id).Select(x => x.ServiceId).ToHashSet();
        }

        var newServices = new List<OrderServiceEntity>();
        // Input services whose ServiceId is already on the order are skipped. The check is only
        // against stored services, so two input lines with the same new ServiceId would both be
        // created.
        foreach (var inputService in input.Services.Where(s => !existingServiceIds.Contains(s.ServiceId)))
        {
            var modality = await CachedMasterdata.GetModalityAsync(inputService.ModalityId);

            inputService.OrderCode = entity.Code;

            inputService.OrderId = entity.Id;

            inputService.OrderServiceStatus = OrderServiceStatusEnum.PendingApproval;

            inputService.PatientId = entity.Patient.Id;

            inputService.PatientCode = entity.Patient.Code;

            inputService.PatientName = entity.Patient.Name;

            // Fetch coveragePlan and provider to populate snapshot booleans + notes
            var coveragePlan = await CachedMasterdata.GetCoveragePlanAsync(inputService.CoveragePlanId);
            var provider = await CachedMasterdata.GetProviderAsync(inputService.ProviderId);

            inputService.SuspendJobOrder = coveragePlan.SuspendJobOrder;
            inputService.AutoGeneratedClaim = coveragePlan.AutoGeneratedClaim;
            inputService.ProviderInactiveNotice = !provider.IsActive ? provider.InactiveNotice : null;
            inputService.CoveragePlanSuspensionNotes = !string.IsNullOrEmpty(coveragePlan.SuspensionReason) ? coveragePlan.SuspensionReason : null;

            var serviceDetails = await CachedMasterdata.GetServiceAsync(inputService.ServiceId);

            inputService.ShowOnWorklist = serviceDetails.ShowOnWorklist;

            var createOrderServiceArgs =
                OrderServiceMapper.ToCreateOrderServiceArgs(inputService, GuidGenerator.Create(), userShiftId,
                    modality.AEtitle, modality.GroupId, modality.GroupName);
            var orderServiceEntity = OrderServiceEntity.Create(createOrderServiceArgs);

            // Same laterality choice as in CreateAsync: split or two-sided quantity 2 gives Left
            // and Right, one required side gives that Side, otherwise None.
            LateralityEnum[] worklistItems = serviceDetails.SplitToRTAndLTWorkList ? [LateralityEnum.Left, LateralityEnum.Right] : (inputService.Quantity == 2 && inputService.RequireLTRT)
                ? [LateralityEnum.Left, LateralityEnum.Right]
                : inputService.RequireLTRT ? [inputService.Side!.Value] : [LateralityEnum.None];

            // Here the repeat count comes from the created entity's Quantity, which the mapper
            // derived from the DTO, rather than from the DTO itself.
            var loopCount = worklistItems.Length == 2 && worklistItems.Contains(LateralityEnum.Left) && worklistItems.Contains(LateralityEnum.Right) ? orderServiceEntity.Quantity : 1;

            for (int i = 0; i < loopCount; i++)
            {
                foreach (var laterality in worklistItems)
                {
                    await OrderServiceManager.AddWorklistItemAsync(
                        orderServiceEntity,
                        OrderServiceWorklistValueObject.Create(laterality, entity.Patient.Code, i),
                        serviceDetails.ShowOnWorklist);
                }
            }

            newServices.Add(orderServiceEntity);
        }

        // All new services are stored in one call; the caller rolls back the unit of work when
        // this fails.
        var orderServicesResult = await OrderServiceManager.CreateManyAsync(newServices);
        if (orderServicesResult.IsFailed)
        {
            return Result.Fail<List<OrderServiceEntity>>(orderServicesResult.Errors);
        }

        return Result.Ok(newServices);
    }

    private async Task<Result<ICollection<CreateOrderServiceDto>>> AddReservationIfNotReservedAsync(ICollection<CreateOrderServiceDto> input, OrderPatientValueObject patient, DateTime orderDate, bool confirmScheduleOverride = false)
    {
        // When every service already has a reservation, nothing is created and the input is
        // returned unchanged.
        if (input.Any(s => s.ReservationId == null))
        {
            // All unreserved services go into a single reservation request for the given patient
            // and order date, carrying the user's schedule-override confirmation.
            var reservationCreationResult =
                await ReservationAppService.CreateAsync(
                    input.Where(x => x.ReservationId == null).ToList().ToCreateUpdateReservationDto(patient, orderDate, confirmScheduleOverride));
            if (reservationCreationResult.IsFailed)
                return Result.Fail(reservationCreationResult.Errors);

            // Flattens the services of every returned reservation so each input service can find
            // its own by coverage plan service id.
            var reservedServices = reservationCreationResult.Value.SelectMany(s => s.Services).ToList();

            foreach (var service in input.Where(s => s.ReservationId == null))
            {
                // Find returns the first match, so two input services with the same
                // CoveragePlanServiceId get the same reservation; when no match exists the ! lets
                // the dereference throw a NullReferenceException.
                service.ReservationId = reservedServices
                    .Find(rs => rs.CoveragePlanServiceId == service.CoveragePlanServiceId)!.ReservationId;
            }
        }

        // Returns the same collection it received, now mutated, so callers can assign it back to
        // their input.
        return Result.Ok(input);
    }

    private async Task<ResultDto<List<CreateOrderServiceDto>>> GetOrderServicesAsync(Guid orderId)
    {
        // Line items and service entities are read separately and joined in the mapper to rebuild
        // the editable service DTOs.
        var orderServiceLineItems = (await OrderManager.GetOrderOrderServiceLineItemsAsync(orderId)).Value;

        var query = (await OrderServiceManager.GetQueryableAsync()).Value;
        var services = await query.Where(s => s.Order.OrderId == orderId).ToListAsync();

        var servicesDto = OrderServiceMapper.ToCreateOrderServiceDto(services, orderServiceLineItems);

        return Result.Ok(servicesDto).ToResultDto();
    }

    private async Task<OrderMoneyEntity> AddOrderMoneyData(Guid orderId, AddOrderServiceDto input, List<OrderServiceEntity> services, Guid? userShiftId)
    {
        var orderMoneyManager = LazyServiceProvider.LazyGetRequiredService<OrderMoneyManager>();

        // Maps each ServiceId to patient price, insurance price, their total and an override flag;
        // TryAdd keeps the first entry, so repeated ServiceIds share one price.
        var servicesMap = new Dictionary<Guid, (decimal PatientPrice, decimal InsurancePrice, decimal TotalOrderServicePrice, bool PricingOverride)>();

        // Cache CoveragePlan lookups by ID to avoid repeated API calls for the same coverage plan
        var coveragePlanCache = new Dictionary<Guid, CoveragePlanDto>();
        foreach (var item in services)
        {
            var createServiceObject = input.Services.First(s => s.ServiceId == item.ServiceId);

            CoveragePlanDto coveragePlan;
            if (!coveragePlanCache.TryGetValue(item.CoveragePlanId, out coveragePlan!))
            {
                coveragePlan = (await CoveragePlanAppService.GetAsync(item.CoveragePlanId)).Value;
                coveragePlanCache[item.CoveragePlanId] = coveragePlan;
            }
            // The plan must allow the override and the user must hold the permission; the
            // short-circuit skips the permission check when the plan does not allow it.
            var canOverridePrice = coveragePlan.AllowOverrideServicePrice
                                      && await AuthorizationService.IsGrantedAsync("Ris.CanOverrideServicePrice");

            var canOverridePercentage = coveragePlan.AllowOverridePatientPercentage
                                           && await AuthorizationService.IsGrantedAsync("Ris.CanOverridePatientPercentage");

            // With either override allowed, the client's prices are trusted as sent, for example
            // patient 300 and insurance 700 giving a total of 1000, and the flag is true when a
            // discount value was sent. Otherwise the price comes from OrderCalculationsAppService.
            if (canOverridePrice || canOverridePercentage)
            {
                servicesMap.TryAdd(item.ServiceId,
                    (createServiceObject.PatientPrice, createServiceObject.InsurancePrice,
                        createServiceObject.PatientPrice + createServiceObject.InsurancePrice, createServiceObject.DiscountValue!=null));
            }
            else
            {
                servicesMap.TryAdd(item.ServiceId,
                    (await OrderCalculationsAppService.GetServicePrice(item.ServiceId, item.CoveragePlanId)).Value);
            }
        }

        // The Select is lazy; it runs once, when ToList is called below, after the price map is
        // complete.
        var orderLineItems = services.Select(item =>
        {
            // First throws if the input has no service with this ServiceId, so every stored
            // service must come from the input.
            var createServiceObject = input.Services.First(s => s.ServiceId == item.ServiceId);

            var orderServiceLineItem = new OrderServiceLineItem(item.Order.OrderId,
                item.ServiceId,
                item.Quantity,
                ServicePrice.Create(
                    new Money(servicesMap[item.ServiceId].PatientPrice, Currency.Egp),
                    new Money(servicesMap[item.ServiceId].InsurancePrice, Currency.Egp)));

            // A discount is applied here only when it is above zero, unlike CreateMoneyData, which
            // applies any non-null value. The percentage form is based on the line's patient
            // amount, and the note joins comment and reason text with a space.
            if (createServiceObject.DiscountValue is > 0)
            {
                orderServiceLineItem = orderServiceLineItem.ApplyDiscount(
                    createServiceObject.isPercentageDiscount ? PercentageDiscount.Create(
                        createServiceObject.DiscountValue!.Value,
                        orderServiceLineItem.PatientAmount,
                        createServiceObject.DiscountComment + " " + createServiceObject.DiscountReasonText)
                    : ValueDiscount.Create(createServiceObject.DiscountValue!.Value, createServiceObject.DiscountComment + " " + createServiceObject.DiscountReasonText)
                    );
            }

            return orderServiceLineItem;
        });

        return await orderMoneyManager.AddServiceLineAsync(orderId, orderLineItems.ToList(), userShiftId);
    }
    private async Task<Result> CreateMoneyData(OrderEntity orderEntity, CreateUpdateOrderDto input, List<OrderServiceEntity> services, Guid? userShiftId)
    {
        var orderMoneyManager = LazyServiceProvider.LazyGetRequiredService<OrderMoneyManager>();

        // Same pricing rules as AddOrderMoneyData, used when the order and its money record are
        // created together.
        var servicesMap = new Dictionary<Guid, (decimal PatientPrice, decimal InsurancePrice, decimal TotalOrderServicePrice, bool PricingOverride)>();

        // Cache CoveragePlan lookups by ID to avoid repeated API calls for the same coverage plan
        var coveragePlanCache = new Dictionary<Guid, CoveragePlanDto>();
        foreach (var item in services)
        {
            var createServiceObject = input.Services.First(s => s.ServiceId == item.ServiceId);

            CoveragePlanDto coveragePlan;
            if (!coveragePlanCache.TryGetValue(item.CoveragePlanId, out coveragePlan!))
            {
                coveragePlan = (await CoveragePlanAppService.GetAsync(item.CoveragePlanId)).Value;
                coveragePlanCache[item.CoveragePlanId] = coveragePlan;
            }
            var canOverridePrice = coveragePlan.AllowOverrideServicePrice
                                      && await AuthorizationService.IsGrantedAsync("Ris.CanOverrideServicePrice");

            var canOverridePercentage = coveragePlan.AllowOverridePatientPercentage
                                           && await AuthorizationService.IsGrantedAsync("Ris.CanOverridePatientPercentage");

            if (canOverridePrice || canOverridePercentage)
            {
                servicesMap.TryAdd(item.ServiceId,
                    (createServiceObject.PatientPrice, createServiceObject.InsurancePrice,
                        createServiceObject.PatientPrice + createServiceObject.InsurancePrice, createServiceObject.DiscountValue!=null));
            }
            else
            {
                servicesMap.TryAdd(item.ServiceId,
                    (await OrderCalculationsAppService.GetServicePrice(item.ServiceId, item.CoveragePlanId)).Value);
            }
        }

        var orderLineItems = services.Select(item =>
        {
            var createServiceObject = input.Services.First(s => s.ServiceId == item.ServiceId);

            var orderServiceLineItem = new OrderServiceLineItem(item.Order.OrderId,
                item.ServiceId,
                item.Quantity,
                ServicePrice.Create(
                    new Money(servicesMap[item.ServiceId].PatientPrice, Currency.Egp),
                    new Money(servicesMap[item.ServiceId].InsurancePrice, Currency.Egp)));

            // Any non-null discount is applied, including zero, with the same percentage or
            // fixed-value choice and the same joined note text.
            if (createServiceObject.DiscountValue != null)
            {
                orderServiceLineItem = orderServiceLineItem.ApplyDiscount(
                    createServiceObject.isPercentageDiscount ? PercentageDiscount.Create(
                        createServiceObject.DiscountValue.Value,
                        orderServiceLineItem.PatientAmount,
                        createServiceObject.DiscountComment + " " + createServiceObject.DiscountReasonText)
                    : ValueDiscount.Create(createServiceObject.DiscountValue.Value, createServiceObject.DiscountComment + " " + createServiceObject.DiscountReasonText)
                    );
            }

            return orderServiceLineItem;
        });

        // Order-level discount is applied alongside service line items
        var extraDiscount = input.ExtraDiscount > 0
            ? ValueDiscount.Create(input.ExtraDiscount, string.Empty)
            : EmptyDiscount.Zero;

        // The money record is created with all line items and the order-level discount before any
        // payment is transferred or added, because the payments attach to it.
        await orderMoneyManager.CreateAsync(orderEntity.Id, orderLineItems.ToList(), userShiftId, extraDiscount);

        // Transfer ALL reservation payments from ALL reservations with this patient+branch
        var reservationIdsToTransfer = input.Services
            .Where(s => s.ReservationId.HasValue)
            .Select(s => s.ReservationId!.Value)
            .Distinct()
            .ToList();

        if (reservationIdsToTransfer.Any())
        {
            // Find ALL reservations with same patient + branch
            var sameBranchReservationsResult = await ReservationAppService.GetPatientReservedServicesInSameBranchIdsAsync(
                orderEntity.Patient.Id,
                reservationIdsToTransfer.First());

            var distinctReservationIds = reservationIdsToTransfer;
            // If the lookup fails, only the input's own reservations are transferred. With input
            // {A, B} and lookup keys {B, C}, the union gives {A, B, C}.
            if (sameBranchReservationsResult.IsSuccess)
            {
                distinctReservationIds = reservationIdsToTransfer.Union(sameBranchReservationsResult.Value.Keys).ToList();
            }

            var transferResult = await OrderManager.TransferReservationPaymentsToOrderAsync(
                orderEntity.Id,
                distinctReservationIds);

            // Create journal entries for the transferred payments
            if (transferResult.IsSuccess && transferResult.Value.TransferredPairs.Any())
            {
                var orderLedgerAppService = LazyServiceProvider.LazyGetRequiredService<OrderLedgerAppService>();
                foreach (var (transferredOrderPayment, sourceReservationPayment) in transferResult.Value.TransferredPairs)
                {
                    var linkageResult = await orderLedgerAppService.CreateDownpaymentLinkageJournalEntriesAsync(
                        orderEntity.Id,
                        transferredOrderPayment,
                        orderEntity.Patient.Name,
                        orderEntity.Patient.Code,
                        orderEntity.Patient.Id,
                        sourceReservationPayment.ReservationId);
                    // The first failed linkage stops the method; CreateAsync then rolls back the
                    // whole unit of work.
                    if (linkageResult.IsFailed)
                        return linkageResult;
                }
            }
        }

        // Create remaining payments from the order creation wizard (if not fully paid by reservation)
        foreach (var payment in input.Payments)
        {
            var result = await OrderManager.AddOrderPayment(new Money(payment.Amount, Currency.Egp), orderEntity, userShiftId,
                (PaymentMethodEnum)Enum.Parse(typeof(PaymentMethodEnum), payment.Type, true));
            if (result.IsFailed)
                return Result.Fail(result.Errors);
        }

        // Initial journal entries for the order are written before any payment entries, and a
        // failure ends the method with that result.
        var journalResult = await LazyServiceProvider.LazyGetRequiredService<OrderLedgerAppService>().CreateInitialJournalEntriesAsync(orderEntity.Id, userShiftId);
        if (journalResult.IsFailed)
            return journalResult;
        // Payment journal entries are posted over the order's full payment collection, but only
        // when the wizard's payment total is above zero.
        if (input.Payments.Sum(x => x.Amount) > 0)
            return await LazyServiceProvider.LazyGetRequiredService<OrderLedgerAppService>().CreatePatientPaymentJournalEntries(orderEntity.OrderPayments);
        return Result.Ok();
    }

    public async Task PublishOrderServiceClaimsEventAsync(Guid orderId)
    {
        // ValueOrDefault gives null when the lookup fails; the loop then dereferences the order,
        // which throws a NullReferenceException.
        var order = (await OrderManager.GetAsync(orderId)).ValueOrDefault;

        var services = await OrderServiceManager.GetByOrderIdAsync(orderId);
        foreach (var service in services)
        {
            // Each service is matched to its money line by ServiceId; First throws when the money
            // record has no line for that service.
            var orderServiceLineItem = order.OrderMoney.OrderServiceLineItems.First(x => x.ServiceId == service.ServiceId);

            // Builds one claim snapshot from the order, the patient, the service's branch, room,
            // modality and coverage data, and the line item amounts.
            var eventData = new Etos.ClaimOrderServiceEto
            {
                TenantId = order.TenantId,
                OrderId = orderId,
                OrderCode = order.Code,
                OrderDate = order.OrderDate,
                UserShiftId = order.UserShiftId,
                PatientId = order.Patient.Id,
                PatientCode = order.Patient.Code,
                PatientName = order.Patient.Name,
                VipPatient = order.Patient.IsVip,
                ReferringPhysicianId = order.ReferringPhysician.Id,
                ReferringPhysicianName = order.ReferringPhysician.Name,
                ReservationId = service.ReservationId,
                BranchId = service.Branch.Id,
                BranchName = service.Branch.Name,
                RoomId = service.Room.Id,
                RoomName = service.Room.Name,
                ProviderId = service.ProviderId,
                ProviderName = service.ProviderName,
                CoveragePlanId = service.CoveragePlanId,
                CoveragePlanName = service.CoveragePlanName,
                CoveragePlanServiceId = service.CoveragePlanServiceId,
                ServiceId = service.ServiceId,
                ServiceName = service.ServiceName,
                Quantity = service.Quantity,
                AutoGeneratedClaim = service.AutoGeneratedClaim,
                Refundable = service.Refundable,
                RefundablePercentage = service.RefundablePercentage,
                TotalSalesAmount = orderServiceLineItem.TotalSalesAmount.Amount,
                NetTotal = orderServiceLineItem.NetTotal.Amount,
                DiscountValue = orderServiceLineItem.Discount.Value.Amount,
                DiscountedPatientAmount = orderServiceLineItem.DiscountedPatientAmount.Amount,
                InsuranceAmount = orderServiceLineItem.InsuranceAmount.Amount,
                PatientAmount = orderServiceLineItem.PatientAmount.Amount,
                Remaining = order.OrderMoney.RemainingAmount.Amount,
                ModalityGroupId = service.ModalityGroup.Id,
                ModalityGroupName = service.ModalityGroup.Name,
                ModalityId = service.Modality.Id,
                ModalityName = service.Modality.Name,
                IsAdditionalService = service.ParentServiceId != null,
                ProviderExtraInputs = order.ProviderExtraInputs.ToDictionary(
                    x => x.FieldName,
                    x => x.SelectedOptionValue,
                    StringComparer.OrdinalIgnoreCase)
            };

            // The same event object is published once per unit of quantity: a line item with
            // Quantity 3 yields three identical claim events.
            for (int i = 1; i <= orderServiceLineItem.Quantity; i++)
            {
                await DistributedEventBus.PublishAsync(eventData);
            }
        }
    }

    private async Task PublishOrderServicesClaimsEventAsync(Guid orderId, List<Guid> orderServiceIds)
    {
        var order = (await OrderManager.GetAsync(orderId)).ValueOrDefault;

        // Loads every service of the order and keeps only those whose id is in the given list, so
        // earlier services get no second claim.
        var services = (await OrderServiceManager.GetByOrderIdAsync(orderId)).Where(s => orderServiceIds.Contains(s.Id));
        foreach (var service in services)
        {
            var orderServiceLineItem = order.OrderMoney.OrderServiceLineItems.First(x => x.ServiceId == service.ServiceId);

            var eventData = new Etos.ClaimOrderServiceEto
            {
                TenantId = order.TenantId,
                OrderId = orderId,
                OrderCode = order.Code,
                OrderDate = order.OrderDate,
                UserShiftId = order.UserShiftId,
                PatientId = order.Patient.Id,
                PatientCode = order.Patient.Code,
                PatientName = order.Patient.Name,
                VipPatient = order.Patient.IsVip,
                ReferringPhysicianId = order.ReferringPhysician.Id,
                ReferringPhysicianName = order.ReferringPhysician.Name,
                ReservationId = service.ReservationId,
                BranchId = service.Branch.Id,
                BranchName = service.Branch.Name,
                RoomId = service.Room.Id,
                RoomName = service.Room.Name,
                ProviderId = service.ProviderId,
                ProviderName = service.ProviderName,
                CoveragePlanId = service.CoveragePlanId,
                CoveragePlanName = service.CoveragePlanName,
                CoveragePlanServiceId = service.CoveragePlanServiceId,
                ServiceId = service.ServiceId,
                ServiceName = service.ServiceName,
                Quantity = service.Quantity,
                AutoGeneratedClaim = service.AutoGeneratedClaim,
                Refundable = service.Refundable,
                RefundablePercentage = service.RefundablePercentage,
                TotalSalesAmount = orderServiceLineItem.TotalSalesAmount.Amount,
                NetTotal = orderServiceLineItem.NetTotal.Amount,
                DiscountValue = orderServiceLineItem.Discount.Value.Amount,
                DiscountedPatientAmount = orderServiceLineItem.DiscountedPatientAmount.Amount,
                InsuranceAmount = orderServiceLineItem.InsuranceAmount.Amount,
                PatientAmount = orderServiceLineItem.PatientAmount.Amount,
                Remaining = order.OrderMoney.RemainingAmount.Amount,
                ModalityGroupId = service.ModalityGroup.Id,
                ModalityGroupName = service.ModalityGroup.Name,
                ModalityId = service.Modality.Id,
                ModalityName = service.Modality.Name,
                IsAdditionalService = service.ParentServiceId != null,
                ProviderExtraInputs = order.ProviderExtraInputs.ToDictionary(
                    x => x.FieldName,
                    x => x.SelectedOptionValue,
                    StringComparer.OrdinalIgnoreCase)
            };

            // Like the full-order version, one identical event is published per unit of the line
            // item's quantity.
            for (int i = 1; i <= orderServiceLineItem.Quantity; i++)
            {
                await DistributedEventBus.PublishAsync(eventData);
            }
        }
    }

    private async Task<bool> IsOrderDateWithinUpdateLimitation(DateTime orderDate)
    {
        try
        {
            // The day count defaults to 0 when the setting is missing, which puts the bound at the
            // current moment.
            var limitationDays = await _settingProvider.GetAsync<int>("Ris.UpdateOrderDateLimitationInDays", 0);

            // Calculate the maximum allowed date
            var maxAllowedDate = DateTime.Now.AddDays(-limitationDays);

            // Compare the order date with the maximum allowed date
            var isWithinLimitation = orderDate >= maxAllowedDate;

            return isWithinLimitation;
        }
        catch (Exception)
        {
            // Any error while reading the setting counts as outside the window, so only the bypass
            // permission can then allow the edit.
            return false;
        }
    }
    /// <summary>
    /// Same rule as the update window, read from the cancel-specific day setting.
    /// </summary>
    private async Task<bool> IsOrderDateWithinCancelLimitation(DateTime orderDate)
    {
        try
        {
            var limitationDays = await _settingProvider.GetAsync<int>("Ris.CancelOrderDateLimitationInDays", 0);

            // Calculate the maximum allowed date
            var maxAllowedDate = DateTime.Now.AddDays(-limitationDays);

            // Compare the order date with the maximum allowed date
            var isWithinLimitation = orderDate >= maxAllowedDate;

            return isWithinLimitation;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Same rule again with the payment-method-change day setting; it feeds both the history flags
    /// and ChangeTransactionPaymentMethodAsync.
    /// </summary>
    private async Task<bool> IsOrderDateWithinChangePaymentLimitation(DateTime orderDate)
    {
        try
        {
            var limitationDays = await _settingProvider.GetAsync<int>("Ris.ChangeTransactionPaymentMethodDateLimitationInDays", 0);

            // Calculate the maximum allowed date
            var maxAllowedDate = DateTime.Now.AddDays(-limitationDays);

            // Compare the order date with the maximum allowed date
            var isWithinLimitation = orderDate >= maxAllowedDate;

            return isWithinLimitation;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Convenience overload that asks for the history of every payment type.
    /// </summary>
    [DisableEntityChangeTracking]
    [Authorize("Ris.Order")]
    public Task<ResultDto<OrderTransactionHistoryListDto>> GetOrderTransactionHistoryAsync(Guid orderId) =>
        GetOrderTransactionHistoryAsync(orderId, null);

    [DisableEntityChangeTracking]
    [Authorize("Ris.Order")]
    public async Task<ResultDto<OrderTransactionHistoryListDto>> GetOrderTransactionHistoryAsync(
        Guid orderId, PaymentTypeEnum? paymentTypeFilter)
    {
        var orderResult = await OrderManager.GetAsync(orderId);
        if (orderResult.IsFailed)
        {
            return Result.Fail<OrderTransactionHistoryListDto>(orderResult.Errors).ToResultDto();
        }

        var order = orderResult.Value;

        // Load the order payments
        await LazyServiceProvider.LazyGetRequiredService<IOrderRepository>().EnsureCollectionLoadedAsync(
            order,
            x => x.OrderPayments
        );

        // Check permissions
        var hasChangePermission = await _authorizationService.IsGrantedAsync("Ris.Order.ChangeTransactionPaymentMethod");
        // Both checks are made once per request and combined per payment below.
        var isWithinDateLimitation = await IsOrderDateWithinChangePaymentLimitation(order.OrderDate);

        // Map transactions using IEnumerable to convert OrderPayments to OrderTransactionHistoryDto
        IEnumerable<OrderPaymentEntity> paymentsQuery = order.OrderPayments.AsEnumerable();
        if (paymentTypeFilter.HasValue)
        {
            paymentsQuery = paymentsQuery.Where(p => p.PaymentType == paymentTypeFilter.Value);
        }

        var payments = paymentsQuery.ToList();
        // Only downpayments can come from reservations, so only their ids are looked up in the
        // reservation payment table.
        var downpaymentIds = payments
            .Where(p => p.PaymentType == PaymentTypeEnum.Downpayment)
            .Select(p => p.Id)
            .ToList();

        var reservationIdMap = new Dictionary<Guid, Guid>();
        if (downpaymentIds.Any())
        {
            var reservationPaymentRepo = LazyServiceProvider.LazyGetRequiredService<IRepository<ReservationPaymentEntity, Guid>>();
            var sourceReservationPayments = await reservationPaymentRepo.GetListAsync(
                rp => rp.TransferredToOrderPaymentId.HasValue && downpaymentIds.Contains(rp.TransferredToOrderPaymentId.Value));

            foreach (var rp in sourceReservationPayments)
            {
                // Maps each order payment id back to the reservation it came from, through the
                // reservation payment's TransferredToOrderPaymentId.
                reservationIdMap[rp.TransferredToOrderPaymentId!.Value] = rp.ReservationId;
            }
        }

        // Newest first. A payment with no reservation link gets null, and the payment method can
        // be changed only with the permission, inside the date window and for positive amounts.
        var transactions = payments
            .OrderByDescending(p => p.CreationTime)
            .Select(payment => new OrderTransactionHistoryDto(
                payment.Id,
                payment.OrderId,
                reservationIdMap.TryGetValue(payment.Id, out var reservationId) ? reservationId : null,
                payment.Amount.Amount,
                payment.PaymentMethod,
                payment.PaymentType,
                payment.CreationTime,
                payment.RefundReason,
                payment.Comment,
                IsRefunded: payment.Amount.Amount < 0,  // Negative amounts represent refunds
                CanChangePaymentMethod: hasChangePermission && isWithinDateLimitation && payment.Amount.Amount > 0
            ))
            .ToArray();

        // Insured line items are grouped by service and summed: two lines for one service with
        // insurance 200 and 150 give one row of 350. Names come from the first matching service,
        // or an empty string when there is none.
        var insuranceDetails = order.OrderMoney.OrderServiceLineItems
            .Where(li => li.InsuranceAmount.Amount > 0)
            .GroupBy(li => li.ServiceId)
            .Select(g =>
            {
                var svc = order.Services
                    .FirstOrDefault(s => s.ServiceId == g.Key);
                return new OrderInsuranceDetailDto(
                    g.Key,
                    svc?.ServiceName ?? string.Empty,
                    svc?.CoveragePlanName ?? string.Empty,
                    g.Sum(li => li.InsuranceAmount.Amount));
            })
            .ToArray();

        var historyDto = new OrderTransactionHistoryListDto(
            order.Id,
            order.Code,
            order.OrderDate,
            transactions,
            order.OrderMoney.OrderInsuranceTotalAmount.Amount,
            insuranceDetails);

        return Result.Ok(historyDto).ToResultDto();
    }

    [Authorize("Ris.Order.ChangeTransactionPaymentMethod")]
    public async Task<ResultDto> ChangeTransactionPaymentMethodAsync(ChangePaymentMethodDto input)
    {
        try
        {
            // Find the order and payment using IOrderRepository
            var orderRepository = LazyServiceProvider.LazyGetRequiredService<IOrderRepository>();
            var orders = await orderRepository.GetQueryableAsync();

            // The order is found through the payment it owns, so the client sends only the
            // transaction id.
            var orderWithPayment = await orders
                .Include(o => o.OrderPayments)
                .FirstOrDefaultAsync(o => o.OrderPayments.Any(p => p.Id == input.TransactionId));

            if (orderWithPayment is null)
            {
                return Result.Fail("Order with the specified transaction not found").ToResultDto();
            }

            var originalPayment = orderWithPayment.OrderPayments.First(p => p.Id == input.TransactionId);

            // Validate that this is not a refund transaction
            if (originalPayment.Amount.Amount <= 0)
            {
                return Result.Fail("Cannot change payment method for refund transactions").ToResultDto();
            }

            // Validate date limitation
            var isWithinLimitation = await IsOrderDateWithinChangePaymentLimitation(orderWithPayment.OrderDate);
            if (!isWithinLimitation)
            {
                return Result.Fail("Cannot change payment method: Order date exceeds the allowed limitation").ToResultDto();
            }

            // Get user shift
            var userShiftManager = LazyServiceProvider.LazyGetRequiredService<UserShiftManager>();
            var userShiftId = (await userShiftManager.EnsureActiveShiftAsync(CurrentUser.Id!.Value)).Id;

            // Capture old payment method before changing
            var originalPaymentMethod = originalPayment.PaymentMethod;

            // Change the original payment method (modify in place instead of creating reversal + new payment)
            originalPayment.ChangePaymentMethod(input.NewPaymentMethod);

            // Create journal entries for the payment method change (not a refund)
            var orderLedgerAppService = LazyServiceProvider.LazyGetRequiredService<OrderLedgerAppService>();
            // The journal records the move between the two methods on the payment, which was
            // changed in place, with the order and the current shift.
            var journalResult = await orderLedgerAppService.CreatePaymentMethodChangeJournalEntries(originalPayment, originalPaymentMethod, input.NewPaymentMethod, orderWithPayment, userShiftId);
            if (journalResult.IsFailed)
            {
                await UnitOfWorkManager.Current.RollbackAsync();
                return Result.Fail(journalResult.Errors).ToResultDto();
            }

            // Log the action
            AddOrderLog(orderWithPayment, OrderActionType.Other, $"{originalPaymentMethod} -> {input.NewPaymentMethod}");

            return Result.Ok().ToResultDto();
        }
        catch (Exception ex)
        {
            // Any exception becomes a failed result carrying the exception message, rather than
            // being thrown to the caller; the changes made so far are rolled back.
            await UnitOfWorkManager.Current.RollbackAsync();
            return Result.Fail($"Failed to change payment method: {ex.Message}").ToResultDto();
        }
    }

    [DisableEntityChangeTracking]
    [Authorize("Ris.Order.CanViewOrderLog")]
    public async Task<ResultDto<PagedResultDto<OrderLogDto>>> GetOrderLogListAsync(GetOrderLogListDto input)
    {
        var orderQueryableResult = await OrderManager.GetQueryableAsync();
        // Reads the log rows of one order straight from the order query, so the count and the page
        // run in the database.
        var dbQuery = orderQueryableResult.Value.Where(x => x.Id == input.OrderId).SelectMany(x => x.Logs);

        var totalCount = await AsyncExecuter.CountAsync(dbQuery);

        // Any non-blank Sorting value gives oldest first; the text itself is not parsed. A blank
        // value gives newest first.
        dbQuery = string.IsNullOrWhiteSpace(input.Sorting) ? dbQuery.OrderByDescending(x => x.CreationTime) : dbQuery.OrderBy(x => x.CreationTime);
        dbQuery = dbQuery
            .Skip(input.SkipCount)
            .Take(input.MaxResultCount);

        var data = await AsyncExecuter.ToListAsync(dbQuery);

        return Result.Ok(new PagedResultDto<OrderLogDto>(
            totalCount,
            data.Select(x => OrderMapper.ToOrderLogDto(x)).ToImmutableList()
        )).ToResultDto();
    }

    private void AddOrderLog(OrderEntity order, OrderActionType action, string description = "")
    {
        // The display name joins first name and surname and trims the result, so a missing surname
        // leaves just the first name. The time is stored in UTC, and the log is only added to the
        // entity, which is saved with it.
        order.AddLog(OrderLog.Create(
            order.Id,
            CurrentUser.Id,
            CurrentUser.UserName,
            $"{CurrentUser.Name} {CurrentUser.SurName}".Trim(),
            action,
            description,
            DateTime.UtcNow
        ));
    }

    [DisableEntityChangeTracking]
    public async Task<ResultDto<bool>> HasPatientOrdersOrReservationsAsync(Guid patientId)
    {
        // Check Orders
        var orders = await OrderManager.GetQueryableAsync();
        // Orders are checked first, and reservations are queried only when the patient has no
        // order.
        var hasOrders = await orders.Value.AnyAsync(x => x.Patient.Id == patientId);

        if (hasOrders)
        {
            return Result.Ok(true).ToResultDto();
        }

        // Check Reservations
        var reservations = await ReservationManager.GetQueryableAsync();
        var hasReservations = await reservations.Value.AnyAsync(x => x.Patient.Id == patientId);

        return Result.Ok(hasReservations).ToResultDto();
    }
}
