/*
 * Domain service that loads order services, builds filtered queries for service lists and the
 * worklist screen, and carries out changes: creation, cancellation, deletion, comments, procedure
 * steps and edits to single worklist entries. Each change follows the same order: validate, call
 * the entity method that changes state and raises local events, stamp those events with tenant and
 * user, then save through the repository. Most reads go through GetServicesAsync, which honours
 * the flag set by DisableTracking, while some lookups read the repository directly and stay
 * tracked. Outcomes are FluentResults values rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.DistributedEventArgs;
using Melteria.Masterdata.Extensions;
using Melteria.Ris.Args;
using Melteria.Ris.Enums;
using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.Order;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Users;

namespace Melteria.Ris.OrderService;

/// <summary>
/// Creates, changes and queries order services and their worklist entries. State changes go
/// through the entity, which raises the local events; this manager checks the transitions first.
/// </summary>
public class OrderServiceManager : DomainService, IOrderServiceManager
{
    private readonly IRepository<OrderServiceEntity, Guid> OrderServiceRepository;
    private readonly IRepository<OrderEntity, Guid> OrderRepository;
    /// <summary>
    /// Shared by every read on this instance that goes through GetServicesAsync. Only
    /// DisableTracking and the action it returns change it.
    /// </summary>
    private bool TrackingDisabled;

    public OrderServiceManager(IRepository<OrderServiceEntity, Guid> orderServiceRepository, IRepository<OrderEntity, Guid> orderRepository)
    {
        OrderServiceRepository = orderServiceRepository;
        OrderRepository = orderRepository;
    }

    /// <summary>
    /// Resolved only when StampEvents finds an event that still lacks a user.
    /// </summary>
    private ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();

    public async Task<Result<OrderServiceEntity>> GetAsync(Guid id)
    {
        var entity = await (await GetServicesAsync()).FirstOrDefaultAsync(x => x.Id == id);
        return entity == null ? Result.Fail<OrderServiceEntity>(NotFound(id)) : Result.Ok(entity);
    }

    public async Task<List<OrderServiceEntity>> GetByOrderIdAsync(Guid orderId)
    {
        // Oldest first, by creation time.
        return await (await GetServicesAsync())
            .Where(x => x.Order.OrderId == orderId)
            .OrderBy(x => x.CreationTime)
            .ToListAsync();
    }

    public async Task<Result<IQueryable<OrderServiceEntity>>> GetQueryableAsync()
    {
        return Result.Ok(await GetServicesAsync());
    }

    /// <summary>
    /// Restores the value seen before this call rather than false, so nested scopes work. For
    /// example: disable, disable again, dispose the inner scope, and tracking stays off until the
    /// outer scope is disposed.
    /// </summary>
    public IDisposable DisableTracking()
    {
        var previous = TrackingDisabled;
        TrackingDisabled = true;
        return new DisposeAction(() => TrackingDisabled = previous);
    }

    public async Task<Result<IQueryable<OrderServiceEntity>>> CreateFilteredQuery(OrderServiceCreateFilteredQueryArgs args)
    {
        var query = await GetServicesAsync();
        // Without arguments every service is returned, newest first.
        if (args == null)
        {
            return Result.Ok(query.OrderByDescending(x => x.CreationTime).AsQueryable());
        }

        if (args.OrderId.HasValue)
        {
            query = query.Where(x => x.Order.OrderId == args.OrderId.Value);
        }
        if (!string.IsNullOrWhiteSpace(args.OrderCode))
        {
            // Text filters are trimmed and compared in lower case as substrings, so " ct " matches
            // a service whose order code contains "CT".
            var orderCode = args.OrderCode.Trim().ToLower();
            query = query.Where(x => x.Order.OrderCode.ToLower().Contains(orderCode));
        }
        if (!string.IsNullOrWhiteSpace(args.ProviderName))
        {
            var providerName = args.ProviderName.Trim().ToLower();
            query = query.Where(x => x.ProviderName.ToLower().Contains(providerName));
        }
        if (!string.IsNullOrWhiteSpace(args.CoveragePlanName))
        {
            var coveragePlanName = args.CoveragePlanName.Trim().ToLower();
            query = query.Where(x => x.CoveragePlanName.ToLower().Contains(coveragePlanName));
        }
        if (!string.IsNullOrWhiteSpace(args.ServiceName))
        {
            var serviceName = args.ServiceName.Trim().ToLower();
            query = query.Where(x => x.ServiceName.ToLower().Contains(serviceName));
        }
        if (args.Stat.HasValue)
        {
            query = query.Where(x => x.Stat == args.Stat.Value);
        }
        if (args.OrderServiceStatus.HasValue)
        {
            query = query.Where(x => x.OrderServiceStatus == args.OrderServiceStatus.Value);
        }
        if (!string.IsNullOrWhiteSpace(args.PerformingPhysicianName))
        {
            var physicianName = args.PerformingPhysicianName.Trim().ToLower();
            // Whenever this filter is given, services without a performing physician are dropped.
            query = query.Where(x => x.PerformingPhysician != null && x.PerformingPhysician.PerformingPhysicianName.ToLower().Contains(physicianName));
        }

        return Result.Ok(query.OrderByDescending(x => x.CreationTime).AsQueryable());
    }

    public async Task<Result<IQueryable<WorkListDirArgs>>> CreateWorkListFilteredQueryAsync(WorkListFilteredQueryArgs args)
    {
        // A null argument behaves like an empty filter.
        args ??= new WorkListFilteredQueryArgs();
        var services = await GetServicesAsync();

        if (args.PatientId.HasValue)
        {
            services = services.Where(x => x.Patient.Id == args.PatientId.Value);
        }
        // A non-null list filters even when it is empty, and then it matches no service.
        if (args.MobileNumberPatientIds != null)
        {
            var patientIds = args.MobileNumberPatientIds;
            services = services.Where(x => patientIds.Contains(x.Patient.Id));
        }
        if (args.RoomId.HasValue)
        {
            services = services.Where(x => x.Room.Id == args.RoomId.Value);
        }
        if (args.BranchId.HasValue)
        {
            services = services.Where(x => x.Branch.Id == args.BranchId.Value);
        }
        if (args.ModalityId.HasValue)
        {
            services = services.Where(x => x.Modality.Id == args.ModalityId.Value);
        }
        if (!string.IsNullOrWhiteSpace(args.OrderCode))
        {
            var orderCode = args.OrderCode.Trim().ToLower();
            services = services.Where(x => x.Order.OrderCode.ToLower().Contains(orderCode));
        }
        if (!string.IsNullOrWhiteSpace(args.PatientCode))
        {
            var patientCode = args.PatientCode.Trim().ToLower();
            services = services.Where(x => x.Patient.Code.ToLower().Contains(patientCode));
        }
        if (!string.IsNullOrWhiteSpace(args.PatientName))
        {
            var patientName = args.PatientName.Trim().ToLower();
            services = services.Where(x => x.Patient.Name.ToLower().Contains(patientName));
        }
        if (args.Status.HasValue)
        {
            services = services.Where(x => x.OrderServiceStatus == args.Status.Value);
        }
        if (args.ServiceId.HasValue)
        {
            services = services.Where(x => x.ServiceId == args.ServiceId.Value);
        }
        if (args.ProviderId.HasValue)
        {
            services = services.Where(x => x.ProviderId == args.ProviderId.Value);
        }
        if (args.CoveragePlanId.HasValue)
        {
            services = services.Where(x => x.CoveragePlanId == args.CoveragePlanId.Value);
        }

        // The service date is the order's date; a date-only upper bound takes in that whole day.
        var orders = await OrderRepository.GetQueryableAsync();
        if (args.ServiceDateFrom.HasValue)
        {
            var from = args.ServiceDateFrom.Value;
            orders = orders.Where(o => o.OrderDate >= from);
        }
        if (args.ServiceDateTo.HasValue)
        {
            var to = args.ServiceDateTo.Value;
            // A bound at exactly midnight is read as a whole day, so midnight of one day becomes
            // midnight of the next as the exclusive limit. Any other time stays inclusive through
            // one extra tick, so a bound of 14:30 admits orders dated 14:30 but none later.
            var toExclusive = to.TimeOfDay == TimeSpan.Zero ? to.AddDays(1) : to.AddTicks(1);
            orders = orders.Where(o => o.OrderDate < toExclusive);
        }
        // Orders are narrowed only when a date bound is given. In that case the left join below
        // finds no order for services outside the range, and the where clause drops those rows.
        var dateFiltered = args.ServiceDateFrom.HasValue || args.ServiceDateTo.HasValue;
        var studyStatus = args.StudyStatus;

        // Produces one row per worklist item. The second from clause is an inner SelectMany, so a
        // service with no worklist items never appears. Orders are joined separately so that the
        // date-filtered set, the referring physician and the order money can be reached.
        var query =
            from os in services
            from wl in os.WorklistItems
            join o in orders on os.Order.OrderId equals o.Id into orderJoin
            from o in orderJoin.DefaultIfEmpty()
            where (studyStatus == null || wl.StudyStatus == studyStatus)
                && (!dateFiltered || o != null)
            orderby os.CreationTime descending, wl.AccessionNumber
            select new WorkListDirArgs
            {
                // FullPaid is true only when the joined order has money data whose remaining
                // amount is zero or less. A missing order gives false and no referring physician.
                OrderServiceId = os.Id,
                StudyUid = wl.StudyUid.HasValue ? wl.StudyUid.Value.ToString() : null,
                AccessionNumber = wl.AccessionNumber,
                OrderCode = os.Order.OrderCode,
                BranchName = os.Branch.Name,
                RoomName = os.Room.Name,
                ModalityName = os.Modality.Name,
                ServiceName = os.ServiceName,
                ProviderName = os.ProviderName,
                CoveragePlanName = os.CoveragePlanName,
                PatientName = os.Patient.Name,
                PatientCode = os.Patient.Code,
                ReferringPhysicianName = o != null && o.ReferringPhysician != null ? o.ReferringPhysician.Name : null,
                Status = os.OrderServiceStatus,
                Laterality = wl.Laterality,
                FullPaid = o != null && o.OrderMoney != null && o.OrderMoney.RemainingAmount.Amount <= 0,
                DeliveredPrintedFilms = wl.DeliveredPrintedFilms,
                DeliveredReport = wl.DeliveredReport,
                DeliveredCD = wl.DeliveredCD,
                StudyStatus = wl.StudyStatus,
                StartDateTime = wl.StartDateTime,
                EndDateTime = wl.EndDateTime,
                DeliveredTo = wl.DeliveredTo,
                Comment = wl.Comment,
                ReportFilePath = wl.ReportFilePath,
                IsAssigned = wl.IsAssigned,
                AssignedUserId = wl.AssignedUserId,
                SecondAssignedUserId = wl.SecondAssignedUserId,
                ThirdAssignedUserId = wl.ThirdAssignedUserId,
                IsSuspended = wl.IsSuspended,
                PerformingPhysicianName = os.PerformingPhysician != null ? os.PerformingPhysician.PerformingPhysicianName : null,
                CreationDate = os.CreationTime
            };

        // The query is returned unexecuted, so callers can page or filter further before it runs.
        return Result.Ok(query);
    }

    public async Task<Result<WorkListDirArgs>> GetWorkListAsync(Guid orderServiceId, string studyUid, string accessionNumber)
    {
        // At least one key is needed, because with both blank the study uid check below would
        // accept every item of the service.
        if (string.IsNullOrWhiteSpace(studyUid) && string.IsNullOrWhiteSpace(accessionNumber))
        {
            return Result.Fail<WorkListDirArgs>("A study uid or an accession number is required to find a worklist item.");
        }

        var query = (await CreateWorkListFilteredQueryAsync(new WorkListFilteredQueryArgs())).Value
            .Where(x => x.OrderServiceId == orderServiceId);
        if (!string.IsNullOrWhiteSpace(accessionNumber))
        {
            query = query.Where(x => x.AccessionNumber == accessionNumber);
        }

        var items = await query.ToListAsync();
        // The study uid is compared after loading, through SameStudyUid, which parses both sides
        // as Guids, so the same uid written in another case still matches. When several items
        // remain, the first in the query's order wins.
        var item = items.FirstOrDefault(x => string.IsNullOrWhiteSpace(studyUid) || SameStudyUid(x.StudyUid, studyUid));
        return item == null
            ? Result.Fail<WorkListDirArgs>(WorklistItemNotFound(studyUid, accessionNumber))
            : Result.Ok(item);
    }

    public async Task<Result> DeliverWorkListListAsync(DeliverWorkListArgs args)
    {
        if (args == null)
        {
            return Result.Fail("The delivery details are required.");
        }

        var serviceResult = await GetAsync(args.OrderServiceId);
        if (serviceResult.IsFailed)
        {
            return Result.Fail(serviceResult.Errors);
        }

        var orderService = serviceResult.Value;
        // A missing service fails with not found before its item is looked up. A cancelled service
        // is refused only after its item has been found.
        var item = FindWorklistItem(orderService, args.StudyUid, args.AccessionNumber);
        if (item == null)
        {
            return Result.Fail(WorklistItemNotFound(args.StudyUid, args.AccessionNumber));
        }
        if (IsCancelled(orderService))
        {
            return Result.Fail(Cancelled(orderService.Id));
        }

        // The item is swapped for a changed copy, keyed by its accession number, rather than
        // edited in place.
        orderService.ReplaceWorklistItem(item.AccessionNumber,
            w => w.WithDelivery(args.DeliveredPrintedFilms, args.DeliveredReport, args.DeliveredCD, args.DeliveredTo, args.Comment));
        await OrderServiceRepository.UpdateAsync(orderService);
        return Result.Ok();
    }

    /// <summary>
    /// Nothing is saved here, so only the in-memory service changes. The result is wrapped in a
    /// completed task because nothing is awaited.
    /// </summary>
    public Task<Result<OrderServiceEntity>> AddWorklistItemAsync(OrderServiceEntity orderService, OrderServiceWorklistValueObject worklistItem, bool showOnWorklist)
    {
        if (orderService == null || worklistItem == null)
        {
            return Task.FromResult(Result.Fail<OrderServiceEntity>("The order service and its worklist item are required."));
        }
        if (IsCancelled(orderService))
        {
            return Task.FromResult(Result.Fail<OrderServiceEntity>(Cancelled(orderService.Id)));
        }
        // Accession numbers must be unique within a service. This checks only the service's own
        // items, while ValidateNewAsync checks the database for new services.
        if (orderService.WorklistItems.Any(w => w.AccessionNumber == worklistItem.AccessionNumber))
        {
            return Task.FromResult(Result.Fail<OrderServiceEntity>($"The accession number {worklistItem.AccessionNumber} is already on order service {orderService.Id}."));
        }

        orderService.AddWorklistItem(worklistItem, showOnWorklist);
        StampEvents(orderService);
        return Task.FromResult(Result.Ok(orderService));
    }

    public async Task<Result<OrderServiceEntity>> CreateAsync(OrderServiceEntity orderService)
    {
        var validation = await ValidateNewAsync(new List<OrderServiceEntity> { orderService });
        if (validation.IsFailed)
        {
            return Result.Fail<OrderServiceEntity>(validation.Errors);
        }

        // StampEvents runs after the entity has raised its events and before the insert, so they
        // carry tenant and user when handed to the repository.
        StampEvents(orderService);
        await OrderServiceRepository.InsertAsync(orderService);
        return Result.Ok(orderService);
    }

    public async Task<Result<List<OrderServiceEntity>>> CreateManyAsync(List<OrderServiceEntity> orderServices)
    {
        // A null or empty list succeeds without touching the database.
        orderServices ??= new List<OrderServiceEntity>();
        if (orderServices.Count == 0)
        {
            return Result.Ok(orderServices);
        }

        // The whole batch is validated before any insert, so one bad service stops all of them.
        var validation = await ValidateNewAsync(orderServices);
        if (validation.IsFailed)
        {
            return Result.Fail<List<OrderServiceEntity>>(validation.Errors);
        }

        foreach (var orderService in orderServices)
        {
            StampEvents(orderService);
        }
        await OrderServiceRepository.InsertManyAsync(orderServices);
        return Result.Ok(orderServices);
    }

    public async Task<Result<OrderServiceEntity>> UpdateAsync(OrderServiceEntity orderService, UpdateOrderServiceArgs args)
    {
        if (orderService == null || args == null)
        {
            return Result.Fail<OrderServiceEntity>("The order service and its changes are required.");
        }
        if (IsCancelled(orderService))
        {
            return Result.Fail<OrderServiceEntity>(Cancelled(orderService.Id));
        }
        // The checks run in order and the first failure is returned. An end date needs a start
        // date and may not precede it, while equal dates pass.
        if (args.Quantity < 1)
        {
            return Result.Fail<OrderServiceEntity>("The quantity must be at least 1.");
        }
        if (args.EndProcedureDate.HasValue && !args.StartProcedureDate.HasValue)
        {
            return Result.Fail<OrderServiceEntity>("A procedure cannot end without a start.");
        }
        if (args.StartProcedureDate.HasValue && args.EndProcedureDate.HasValue && args.EndProcedureDate.Value < args.StartProcedureDate.Value)
        {
            return Result.Fail<OrderServiceEntity>("The procedure cannot end before it starts.");
        }

        orderService.Update(args);
        StampEvents(orderService);
        await OrderServiceRepository.UpdateAsync(orderService);
        return Result.Ok(orderService);
    }

    public async Task<Result<OrderServiceEntity>> CancelAsync(OrderServiceEntity orderService, OrderServiceCancellationReasonValueObject reason)
    {
        var validation = ValidateCancel(orderService, reason);
        if (validation.IsFailed)
        {
            return Result.Fail<OrderServiceEntity>(validation.Errors);
        }

        orderService.Cancel(reason);
        StampEvents(orderService);
        await OrderServiceRepository.UpdateAsync(orderService);
        return Result.Ok(orderService);
    }

    /// <summary>
    /// Cancels all of them or none: every service is checked before the first is changed.
    /// </summary>
    public async Task<Result> CancelManyAsync(List<OrderServiceEntity> orderServices, OrderServiceCancellationReasonValueObject reason)
    {
        orderServices ??= new List<OrderServiceEntity>();
        // Merge gathers the failures of every service, so the caller sees each null or already
        // cancelled entry in one result.
        var validation = Result.Merge(orderServices.Select(x => ValidateCancel(x, reason)).ToArray());
        if (validation.IsFailed)
        {
            return validation;
        }

        foreach (var orderService in orderServices)
        {
            orderService.Cancel(reason);
            StampEvents(orderService);
        }
        await OrderServiceRepository.UpdateManyAsync(orderServices);
        return Result.Ok();
    }

    /// <summary>
    /// Deletes (softly) the given services; the worklist entries of the ones still active are
    /// withdrawn from the modalities.
    /// </summary>
    public async Task<Result> DeleteManyAsync(List<Guid> ids)
    {
        // Duplicate ids are collapsed, and a null list counts as empty and succeeds.
        ids = ids?.Distinct().ToList() ?? new List<Guid>();
        if (ids.Count == 0)
        {
            return Result.Ok();
        }

        // This reads the repository directly, so DisableTracking has no effect here.
        var entities = await (await OrderServiceRepository.GetQueryableAsync()).Where(x => ids.Contains(x.Id)).ToListAsync();
        var missing = ids.Except(entities.Select(x => x.Id)).ToList();
        // When any id is missing, one not-found error per missing id is returned and nothing is
        // deleted.
        if (missing.Count > 0)
        {
            return Result.Fail(missing.Select(NotFound));
        }

        foreach (var entity in entities)
        {
            // StampEvents must follow WithdrawWorklist, since it only stamps events that have
            // already been raised.
            entity.WithdrawWorklist();
            StampEvents(entity);
        }
        await OrderServiceRepository.DeleteManyAsync(entities);
        return Result.Ok();
    }

    public async Task<Result<string>> GetOrderServicesCommentAsync(Guid id)
    {
        // Only the comment column is projected. The anonymous wrapper tells a missing service
        // (null wrapper) apart from a service whose comment is null.
        var comment = await (await GetServicesAsync()).Where(x => x.Id == id)
            .Select(x => new { x.ServiceComment })
            .FirstOrDefaultAsync();
        return comment == null ? Result.Fail<string>(NotFound(id)) : Result.Ok(comment.ServiceComment);
    }

    public async Task<Result<bool>> UpdateOrderServiceCommentAsync(Guid id, string newComment)
    {
        var serviceResult = await GetAsync(id);
        if (serviceResult.IsFailed)
        {
            // A missing service comes back as Ok(false), with the reason logged.
            return Refused(serviceResult.Errors[0].Message);
        }

        serviceResult.Value.ChangeServiceComment(newComment);
        await OrderServiceRepository.UpdateAsync(serviceResult.Value);
        return Result.Ok(true);
    }

    /// <summary>
    /// Starts the procedure now; it can start once, on an approved service that is not cancelled.
    /// </summary>
    public async Task<Result<bool>> UpdateOrderServiceStartProcedureAsync(Guid id)
    {
        var (orderService, refusal) = await GetForProcedureAsync(id);
        if (refusal != null)
        {
            return refusal;
        }
        // Any status other than pending approval passes. The cancelled case was already refused by
        // GetForProcedureAsync.
        if (orderService.OrderServiceStatus == OrderServiceStatusEnum.PendingApproval)
        {
            return Refused($"Order service {id} still waits for approval.");
        }
        if (orderService.StartProcedureDate.HasValue)
        {
            return Refused($"The procedure of order service {id} was started before.");
        }

        // The start takes the clock's current time and the end is cleared.
        orderService.ChangeProcedureDates(Clock.Now, null);
        StampEvents(orderService);
        await OrderServiceRepository.UpdateAsync(orderService);
        return Result.Ok(true);
    }

    /// <summary>
    /// Ends a started procedure now and marks the service performed.
    /// </summary>
    public async Task<Result<bool>> UpdateOrderServiceEndProcedureAsync(Guid id)
    {
        var (orderService, refusal) = await GetForProcedureAsync(id);
        if (refusal != null)
        {
            return refusal;
        }
        if (!orderService.StartProcedureDate.HasValue)
        {
            return Refused($"The procedure of order service {id} has not started.");
        }
        if (orderService.EndProcedureDate.HasValue)
        {
            return Refused($"The procedure of order service {id} was ended before.");
        }

        var end = Clock.Now;
        // When the clock reads earlier than the stored start, the end is clamped to the start. A
        // procedure started at 10:05 with the clock at 10:00 ends at 10:05, so the range never
        // runs backwards.
        orderService.ChangeProcedureDates(orderService.StartProcedureDate, end < orderService.StartProcedureDate.Value ? orderService.StartProcedureDate : end);
        // This relies on the declaration order of the status enum: a service already at Performed
        // or beyond keeps its status.
        if (orderService.OrderServiceStatus < OrderServiceStatusEnum.Performed)
        {
            orderService.ChangeOrderServiceStatus(OrderServiceStatusEnum.Performed);
        }
        StampEvents(orderService);
        await OrderServiceRepository.UpdateAsync(orderService);
        return Result.Ok(true);
    }

    /// <summary>
    /// Clears the procedure dates; a service performed by that procedure goes back to arrived. A
    /// reported service keeps its procedure.
    /// </summary>
    public async Task<Result<bool>> UpdateOrderServiceResetProcedureAsync(Guid id)
    {
        var (orderService, refusal) = await GetForProcedureAsync(id);
        if (refusal != null)
        {
            return refusal;
        }
        // Either date being set allows the reset; only a service with neither date is refused.
        if (!orderService.StartProcedureDate.HasValue && !orderService.EndProcedureDate.HasValue)
        {
            return Refused($"The procedure of order service {id} was reset before.");
        }
        if (orderService.OrderServiceStatus == OrderServiceStatusEnum.Reported)
        {
            return Refused($"Order service {id} is reported; its procedure cannot be reset.");
        }

        orderService.ChangeProcedureDates(null, null);
        // Only Performed moves back to Arrived, and every other status, such as Arrived itself, is
        // kept.
        if (orderService.OrderServiceStatus == OrderServiceStatusEnum.Performed)
        {
            orderService.ChangeOrderServiceStatus(OrderServiceStatusEnum.Arrived);
        }
        StampEvents(orderService);
        await OrderServiceRepository.UpdateAsync(orderService);
        return Result.Ok(true);
    }

    /// <summary>
    /// Records the study's status and report on its worklist entry, and moves the service forward
    /// to the status all its entries have reached (a completed study is performed, a reported or
    /// later one is reported).
    /// </summary>
    public async Task<Result> UpdateWorklistStudyStatusAsync(string studyUid, string accessionNumber, StudyStatus studyStatus, string reportFilePath)
    {
        var found = await FindByStudyAsync(studyUid, accessionNumber);
        if (found.IsFailed)
        {
            return Result.Fail(found.Errors);
        }

        var (orderService, item) = found.Value;
        if (IsCancelled(orderService))
        {
            return Result.Fail(Cancelled(orderService.Id));
        }

        // A blank report path keeps the path already on the item, so an event carrying only a
        // status does not erase an earlier report.
        orderService.ReplaceWorklistItem(item.AccessionNumber,
            w => w.WithStudyStatus(studyStatus, string.IsNullOrWhiteSpace(reportFilePath) ? w.ReportFilePath : reportFilePath));

        // Min over nullable values skips nulls, so studies whose status maps to nothing do not
        // hold the service back, and the result is null when nothing maps. For example, items at
        // Completed and Reported map to Performed and Reported, so the service reaches Performed.
        var reached = orderService.WorklistItems.Min(w => ToOrderServiceStatus(w.StudyStatus));
        // The service only moves forward: a reached status lower than its current one never lowers
        // it.
        if (reached.HasValue && reached.Value > orderService.OrderServiceStatus)
        {
            orderService.ChangeOrderServiceStatus(reached.Value);
        }

        StampEvents(orderService);
        await OrderServiceRepository.UpdateAsync(orderService);
        return Result.Ok();
    }

    public async Task<Result> UpdateWorklistAssignmentAsync(string studyUid, string accessionNumber, bool isAssigned, Guid? firstAssignedUserId, Guid? secondAssignedUserId, Guid? thirdAssignedUserId)
    {
        var found = await FindByStudyAsync(studyUid, accessionNumber);
        if (found.IsFailed)
        {
            return Result.Fail(found.Errors);
        }

        var (orderService, item) = found.Value;
        // When isAssigned is false, all three users are cleared whatever ids were passed.
        orderService.ReplaceWorklistItem(item.AccessionNumber, w => isAssigned
            ? w.WithAssignment(firstAssignedUserId, secondAssignedUserId, thirdAssignedUserId)
            : w.WithAssignment(null, null, null));
        await OrderServiceRepository.UpdateAsync(orderService);
        return Result.Ok();
    }

    public async Task<Result> UpdateWorklistSuspensionAsync(string studyUid, string accessionNumber, bool isSuspended)
    {
        var found = await FindByStudyAsync(studyUid, accessionNumber);
        if (found.IsFailed)
        {
            return Result.Fail(found.Errors);
        }

        var (orderService, item) = found.Value;
        orderService.ReplaceWorklistItem(item.AccessionNumber, w => w.WithSuspension(isSuspended));
        await OrderServiceRepository.UpdateAsync(orderService);
        return Result.Ok();
    }

    /// <summary>
    /// Ordered service ids per branch; a null or empty branch list means every branch (the
    /// dashboards send it so).
    /// </summary>
    public async Task<Result<Dictionary<Guid, List<Guid>>>> GetBranchOrderedServiceAsync(List<Guid> branchIds, List<Guid> orderIds)
    {
        // The flag is taken before the null is replaced, so both null and an empty list mean every
        // branch.
        var allBranches = branchIds == null || branchIds.Count == 0;
        branchIds ??= new List<Guid>();
        var rows = await (await OrderedServicesAsync(orderIds))
            .Where(x => allBranches || branchIds.Contains(x.Branch.Id))
            .Select(x => new { KeyId = x.Branch.Id, x.ServiceId })
            .ToListAsync();
        // With every branch, the keys come from the rows found; otherwise each requested branch is
        // a key even if it has no services. Asking for branches A and B with services only in A
        // gives A with its distinct service ids and B with an empty list.
        var keys = allBranches ? rows.Select(r => r.KeyId) : branchIds;
        return Result.Ok(keys.Distinct().ToDictionary(id => id,
            id => rows.Where(r => r.KeyId == id).Select(r => r.ServiceId).Distinct().ToList()));
    }

    public async Task<Result<Dictionary<Guid, List<Guid>>>> GetRoomsOrderedServicesAsync(List<Guid> roomIds, List<Guid> orderIds)
    {
        // Unlike the branch version, an empty room list yields an empty dictionary rather than
        // every room.
        roomIds ??= new List<Guid>();
        var rows = await (await OrderedServicesAsync(orderIds))
            .Where(x => roomIds.Contains(x.Room.Id))
            .Select(x => new { KeyId = x.Room.Id, x.ServiceId })
            .ToListAsync();
        return Result.Ok(roomIds.Distinct().ToDictionary(id => id,
            id => rows.Where(r => r.KeyId == id).Select(r => r.ServiceId).Distinct().ToList()));
    }

    /// <summary>
    /// Every service of the given orders at the modalities, cancelled ones included (the caller
    /// counts by status).
    /// </summary>
    public async Task<Result<List<OrderServiceEntity>>> GetModalitiesOrderedServiceAsync(List<Guid> modalityIds, List<Guid> orderIds)
    {
        modalityIds ??= new List<Guid>();
        orderIds ??= new List<Guid>();
        // Both lists must match, so a null or empty list of either kind yields no services.
        var services = await (await GetServicesAsync())
            .Where(x => modalityIds.Contains(x.Modality.Id) && orderIds.Contains(x.Order.OrderId))
            .ToListAsync();
        return Result.Ok(services);
    }

    private async Task<IQueryable<OrderServiceEntity>> GetServicesAsync()
    {
        var query = await OrderServiceRepository.GetQueryableAsync();
        // AsNoTracking is applied per query, so the flag counts at the time the query is built.
        return TrackingDisabled ? query.AsNoTracking() : query;
    }

    private async Task<IQueryable<OrderServiceEntity>> OrderedServicesAsync(List<Guid> orderIds)
    {
        orderIds ??= new List<Guid>();
        // Cancelled services are left out here, unlike in GetModalitiesOrderedServiceAsync.
        return (await GetServicesAsync())
            .Where(x => orderIds.Contains(x.Order.OrderId) && x.OrderServiceStatus != OrderServiceStatusEnum.ServiceCancelled);
    }

    private async Task<Result> ValidateNewAsync(List<OrderServiceEntity> orderServices)
    {
        // A null entry ends validation at once, before the loops below would dereference it.
        if (orderServices.Any(x => x == null))
        {
            return Result.Fail("An order service to create is missing.");
        }

        // In-batch problems are collected together, so the caller sees all of them in one result.
        var errors = new List<string>();
        foreach (var orderService in orderServices)
        {
            if (orderService.Quantity < 1)
            {
                errors.Add($"The quantity of service {orderService.ServiceName} must be at least 1.");
            }
            if (orderService.Order == null || orderService.Order.OrderId == Guid.Empty)
            {
                errors.Add($"Service {orderService.ServiceName} belongs to no order.");
            }
        }
        errors.AddRange(orderServices.GroupBy(x => x.Id).Where(g => g.Count() > 1).Select(g => $"Order service {g.Key} is given more than once."));

        var accessionNumbers = orderServices.SelectMany(x => x.WorklistItems).Select(w => w.AccessionNumber).ToList();
        // Accession numbers must be unique across the whole batch, not only within one service.
        errors.AddRange(accessionNumbers.GroupBy(x => x).Where(g => g.Count() > 1).Select(g => $"The accession number {g.Key} is used more than once."));
        if (errors.Count > 0)
        {
            return Result.Fail(errors);
        }

        // Database checks run only when the batch itself passes. Existing ids are reported before
        // accession numbers are checked, so a batch with both problems shows only the first.
        var ids = orderServices.Select(x => x.Id).ToList();
        var existing = await (await OrderServiceRepository.GetQueryableAsync()).Where(x => ids.Contains(x.Id)).Select(x => x.Id).ToListAsync();
        if (existing.Count > 0)
        {
            return Result.Fail(existing.Select(id => $"Order service {id} already exists."));
        }
        // The accession number query is skipped when the batch has no worklist items.
        if (accessionNumbers.Count > 0)
        {
            var takenAccessionNumbers = await (await OrderServiceRepository.GetQueryableAsync())
                .SelectMany(x => x.WorklistItems)
                .Where(w => accessionNumbers.Contains(w.AccessionNumber))
                .Select(w => w.AccessionNumber)
                .ToListAsync();
            if (takenAccessionNumbers.Count > 0)
            {
                // Distinct, because the query returns one row per stored item that matches.
                return Result.Fail(takenAccessionNumbers.Distinct().Select(a => $"The accession number {a} is already in use."));
            }
        }

        return Result.Ok();
    }

    private static Result ValidateCancel(OrderServiceEntity orderService, OrderServiceCancellationReasonValueObject reason)
    {
        if (orderService == null)
        {
            return Result.Fail("The order service to cancel is missing.");
        }
        if (reason == null)
        {
            return Result.Fail($"A cancellation reason is required to cancel order service {orderService.Id}.");
        }
        if (IsCancelled(orderService))
        {
            return Result.Fail(Cancelled(orderService.Id));
        }

        return Result.Ok();
    }

    /// <summary>
    /// Finds the worklist entry a study event names: by accession number in the database, then by
    /// study uid among the entries found (or by the uid alone when no accession number is given).
    /// </summary>
    private async Task<Result<(OrderServiceEntity OrderService, OrderServiceWorklistValueObject Item)>> FindByStudyAsync(string studyUid, string accessionNumber)
    {
        var query = await OrderServiceRepository.GetQueryableAsync();
        List<OrderServiceEntity> candidates;
        // A given accession number decides the database query. The study uid is used there only
        // when no accession number is given, and only if it parses as a Guid.
        if (!string.IsNullOrWhiteSpace(accessionNumber))
        {
            candidates = await query.Where(x => x.WorklistItems.Any(w => w.AccessionNumber == accessionNumber)).ToListAsync();
        }
        else if (Guid.TryParse(studyUid, out var uid))
        {
            candidates = await query.Where(x => x.WorklistItems.Any(w => w.StudyUid == uid)).ToListAsync();
        }
        else
        {
            return Result.Fail<(OrderServiceEntity, OrderServiceWorklistValueObject)>("A study uid or an accession number is required to find a worklist item.");
        }

        // Candidates are checked against both keys in memory, and the first service holding a
        // matching item wins.
        foreach (var candidate in candidates)
        {
            var item = FindWorklistItem(candidate, studyUid, accessionNumber);
            if (item != null)
            {
                return Result.Ok((candidate, item));
            }
        }

        return Result.Fail<(OrderServiceEntity, OrderServiceWorklistValueObject)>(WorklistItemNotFound(studyUid, accessionNumber));
    }

    private static OrderServiceWorklistValueObject FindWorklistItem(OrderServiceEntity orderService, string studyUid, string accessionNumber)
    {
        // Blank keys are ignored, but with both blank every item would match, so that case returns
        // null.
        if (string.IsNullOrWhiteSpace(studyUid) && string.IsNullOrWhiteSpace(accessionNumber))
        {
            return null;
        }

        return orderService.WorklistItems.FirstOrDefault(w =>
            (string.IsNullOrWhiteSpace(accessionNumber) || w.AccessionNumber == accessionNumber)
            && (string.IsNullOrWhiteSpace(studyUid) || SameStudyUid(w.StudyUid?.ToString(), studyUid)));
    }

    /// <summary>
    /// Both sides must parse, so a null stored uid or unparsable input never matches.
    /// </summary>
    private static bool SameStudyUid(string stored, string given) =>
        Guid.TryParse(stored, out var storedUid) && Guid.TryParse(given, out var givenUid) && storedUid == givenUid;

    private static OrderServiceStatusEnum? ToOrderServiceStatus(StudyStatus studyStatus)
    {
        // Statuses not listed map to null, which the Min in UpdateWorklistStudyStatusAsync skips.
        return studyStatus switch
        {
            StudyStatus.Scheduled => OrderServiceStatusEnum.Scheduled,
            StudyStatus.Arrived or StudyStatus.Started => OrderServiceStatusEnum.Arrived,
            StudyStatus.Completed => OrderServiceStatusEnum.Performed,
            StudyStatus.Reported or StudyStatus.Validated or StudyStatus.MRValidated or StudyStatus.Delivered => OrderServiceStatusEnum.Reported,
            _ => null
        };
    }

    /// <summary>
    /// Loads the service a procedure step acts on, or the refusal when it is missing or cancelled.
    /// </summary>
    private async Task<(OrderServiceEntity OrderService, Result<bool> Refusal)> GetForProcedureAsync(Guid id)
    {
        var serviceResult = await GetAsync(id);
        if (serviceResult.IsFailed)
        {
            // Only the first error's message is passed on to the log.
            return (null, Refused(serviceResult.Errors[0].Message));
        }
        // The service is null whenever a refusal is set, so callers test the refusal first.
        return IsCancelled(serviceResult.Value) ? (null, Refused(Cancelled(id))) : (serviceResult.Value, null);
    }

    private static bool IsCancelled(OrderServiceEntity orderService) =>
        orderService.OrderServiceStatus == OrderServiceStatusEnum.ServiceCancelled;

    /// <summary>
    /// Gives the events the entity raised the tenant and the user they happened for.
    /// </summary>
    private void StampEvents(OrderServiceEntity orderService)
    {
        // The service's own tenant wins, and the ambient tenant is the fallback.
        var tenantId = orderService.TenantId ?? CurrentTenant.Id;
        foreach (var record in orderService.GetLocalEvents())
        {
            // Events of other types pass through untouched.
            if (record.EventData is not RisLocalEto eto)
            {
                continue;
            }
            // This only fills gaps: an event that already has a tenant or a user keeps it, so
            // stamping the same service twice changes nothing.
            if (eto.TenantId == Guid.Empty && tenantId.HasValue)
            {
                eto.TenantId = tenantId.Value;
            }
            eto.CurrentUser ??= CurrentUser.ToCustomCurrentUser();
        }
    }

    private static string NotFound(Guid id) => $"Order service {id} was not found.";

    private static string Cancelled(Guid id) => $"Order service {id} is cancelled.";

    /// <summary>
    /// The comment and procedure steps answer false when they cannot be taken (their callers show
    /// one message for that); the reason goes to the log.
    /// </summary>
    private Result<bool> Refused(string reason)
    {
        // The result is a success holding false, so IsFailed stays false and the reason appears
        // only in the log.
        Logger.LogInformation("Order service step refused: {Reason}", reason);
        return Result.Ok(false);
    }

    private static string WorklistItemNotFound(string studyUid, string accessionNumber) =>
        $"No worklist item with study uid '{studyUid}' and accession number '{accessionNumber}' was found.";
}
