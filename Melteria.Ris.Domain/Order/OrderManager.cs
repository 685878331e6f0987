/*
 * Reads orders, builds filtered list queries and applies guarded changes to orders through the
 * order repository and two other repositories. Broken rules come back as FluentResults failures
 * instead of exceptions. Most change methods first check the order's status, then call a method on
 * the order entity, then update it with autoSave. Cancel and UpdateOrderStatus only change the
 * entity in memory, so the caller has to save it. The list queries share FilterOrders and
 * FilterServices and are returned unexecuted, so callers can add paging before running them.
 * Lookups by service id go through FindByOrderServiceIdAsync, which loads the whole order via
 * GetAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.Ris.Args.Order;
using Melteria.Ris.Enums;
using Melteria.Ris.OrderService;
using Melteria.Ris.Reservation;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Melteria.Ris.Order;

/// <summary>
/// Reads, filters and changes orders. A cancelled order takes no edits, services or payments; a
/// completed order cannot be cancelled; an order with money paid or with performed services cannot
/// be deleted.
/// </summary>
public class OrderManager : DomainService, IOrderManager
{
    private readonly IOrderRepository _orderRepository;
    /// <summary>
    /// Queried directly for service rows, which feed GetServiceIdsAsync and the per-service list
    /// queries.
    /// </summary>
    private readonly IRepository<OrderServiceEntity, Guid> _orderServiceRepository;
    /// <summary>
    /// Holds the reservation payments that TransferReservationPaymentsToOrderAsync moves onto
    /// orders.
    /// </summary>
    private readonly IRepository<ReservationPaymentEntity, Guid> _reservationPaymentRepository;

    public OrderManager(
        IOrderRepository orderRepository,
        IRepository<OrderServiceEntity, Guid> orderServiceRepository,
        IRepository<ReservationPaymentEntity, Guid> reservationPaymentRepository)
    {
        _orderRepository = orderRepository;
        _orderServiceRepository = orderServiceRepository;
        _reservationPaymentRepository = reservationPaymentRepository;
    }

    public async Task<Result<IQueryable<OrderEntity>>> GetQueryableAsync()
    {
        // Hands back the repository query as it is; this result never fails.
        return Result.Ok(await _orderRepository.GetQueryableAsync());
    }

    public async Task<Result<OrderEntity>> GetAsync(Guid id)
    {
        // includeDetails asks the repository for the order together with its related data.
        // DeleteAsync, FindByOrderServiceIdAsync and the transfer method all load orders through
        // this lookup.
        var order = await _orderRepository.FindAsync(id, includeDetails: true);
        return order == null ? Result.Fail<OrderEntity>($"Order {id} not found") : Result.Ok(order);
    }

    public async Task<string?> GetCodeByReservationIdAsync(Guid reservationId)
    {
        // Picks the order with the latest OrderDate among those holding a service for the
        // reservation and returns only its code. The result is null when no order matches.
        var query = (await _orderRepository.GetQueryableAsync())
            .Where(o => o.Services.Any(s => s.ReservationId == reservationId))
            .OrderByDescending(o => o.OrderDate)
            .Select(o => o.Code);
        return await AsyncExecuter.FirstOrDefaultAsync(query);
    }

    public async Task<List<Guid>> GetServiceIdsAsync(Guid orderId)
    {
        // Returns the ids of the order's non-cancelled services, each listed once even when the
        // same service appears on several rows.
        var query = (await _orderServiceRepository.GetQueryableAsync())
            .Where(s => s.Order.OrderId == orderId && s.OrderServiceStatus != OrderServiceStatusEnum.ServiceCancelled)
            .Select(s => s.ServiceId)
            .Distinct();
        return await AsyncExecuter.ToListAsync(query);
    }

    public async Task<Result<List<OrderServiceLineItem>>> GetOrderOrderServiceLineItemsAsync(Guid orderId)
    {
        // Only OrderMoney and its line items are included. A missing order fails, while an order
        // without OrderMoney gives an empty list.
        var order = await (await _orderRepository.GetQueryableAsync())
            .Include(o => o.OrderMoney.OrderServiceLineItems)
            .FirstOrDefaultAsync(o => o.Id == orderId);
        if (order == null)
        {
            return Result.Fail<List<OrderServiceLineItem>>($"Order {orderId} not found");
        }
        return Result.Ok(order.OrderMoney?.OrderServiceLineItems.ToList() ?? new List<OrderServiceLineItem>());
    }

    public async Task<Dictionary<Guid, DateTime>> GetLatestOrderDatesByPatientIdsAsync(List<Guid> patientIds)
    {
        // Gives one entry per patient that has at least one order, holding the greatest OrderDate.
        // Patients without orders are absent from the dictionary, and an empty id list gives an
        // empty dictionary.
        var query = (await _orderRepository.GetQueryableAsync())
            .Where(o => patientIds.Contains(o.Patient.Id))
            .GroupBy(o => o.Patient.Id)
            .Select(g => new { PatientId = g.Key, Latest = g.Max(o => o.OrderDate) });
        return (await AsyncExecuter.ToListAsync(query)).ToDictionary(x => x.PatientId, x => x.Latest);
    }

    public async Task<string> GetPatientNameAsync(Guid patientId)
    {
        // Returns the patient name as stored on that patient's newest order, or null when the
        // patient has no order.
        var query = (await _orderRepository.GetQueryableAsync())
            .Where(o => o.Patient.Id == patientId)
            .OrderByDescending(o => o.OrderDate)
            .Select(o => o.Patient.Name);
        return await AsyncExecuter.FirstOrDefaultAsync(query);
    }

    public async Task<Result<IQueryable<OrderEntity>>> CreateFilteredQuery(OrderCreateFilteredQueryArgs args)
    {
        // The trailing AsQueryable turns the include chain back into a plain IQueryable so that
        // FilterOrders can reassign it.
        var query = (await _orderRepository.GetQueryableAsync())
            .Include(o => o.OrderMoney)
            .Include(o => o.ProviderExtraInputs)
            .AsQueryable();
        query = FilterOrders(query, args);
        // Sorting happens after filtering, newest first; the query is not run here.
        return Result.Ok<IQueryable<OrderEntity>>(query.OrderByDescending(o => o.OrderDate));
    }

    public async Task<Result<IQueryable<OrderServiceDirArgs>>> CreateFilteredQueryWithDetails(OrderCreateFilteredQueryArgs args)
    {
        // The service-level filters narrow the service rows here; the order-level filters are
        // applied inside ToServiceDirQueryAsync.
        var services = FilterServices(await _orderServiceRepository.GetQueryableAsync(), args);
        return Result.Ok(await ToServiceDirQueryAsync(services, args));
    }

    /// <summary>
    /// What the technician screen lists: services that go to the worklist, are approved and not
    /// cancelled, and whose job order is not suspended.
    /// </summary>
    public async Task<Result<IQueryable<OrderServiceDirArgs>>> TechnicianOrdersFilteredQuery(OrderCreateFilteredQueryArgs args)
    {
        // The worklist conditions are added on top of the caller's filters, so a row must pass
        // both.
        var services = FilterServices(await _orderServiceRepository.GetQueryableAsync(), args)
            .Where(s => s.ShowOnWorklist
                        && !s.SuspendJobOrder
                        && s.OrderServiceStatus != OrderServiceStatusEnum.PendingApproval
                        && s.OrderServiceStatus != OrderServiceStatusEnum.ServiceCancelled);
        return Result.Ok(await ToServiceDirQueryAsync(services, args));
    }

    public async Task<Result<OrderEntity>> CreateAsync(OrderEntity order)
    {
        // A patient whose id is an empty Guid counts as missing.
        if (order.Patient == null || order.Patient.Id == Guid.Empty)
        {
            return Result.Fail<OrderEntity>("An order needs a patient");
        }
        // The code must not be used by any order the repository returns; this is checked before
        // the insert.
        if (await _orderRepository.AnyAsync(o => o.Code == order.Code))
        {
            return Result.Fail<OrderEntity>($"Order code {order.Code} is already used");
        }
        // The tenant always comes from the current context, whatever the incoming entity carries.
        order.SetTenant(CurrentTenant.Id);
        await _orderRepository.InsertAsync(order, autoSave: true);
        return Result.Ok(order);
    }

    public async Task<Result<OrderEntity>> AddServicesAsync(OrderEntity order, List<OrderServiceValueObject> services)
    {
        // EnsureEditable already returns a Result<OrderEntity>, so its failure is handed back
        // unchanged.
        var editable = EnsureEditable(order);
        if (editable.IsFailed)
        {
            return editable;
        }
        var known = order.Services.Select(s => s.OrderServiceId).ToHashSet();
        // Every submitted service must name this order, including ones already on it. A single
        // foreign entry fails the whole call before anything is added.
        var foreign = services.FirstOrDefault(s => s.OrderId != order.Id);
        if (foreign != null)
        {
            return Result.Fail<OrderEntity>($"Service {foreign.OrderServiceId} belongs to another order");
        }
        // Services already on the order are skipped silently, so repeating a call adds nothing
        // twice. Example: the order holds A and B and the input is A and C; only C is added.
        order.AddServices(services.Where(s => !known.Contains(s.OrderServiceId)).ToList());
        await _orderRepository.UpdateAsync(order, autoSave: true);
        return Result.Ok(order);
    }

    public async Task<Result<OrderEntity>> UpdateServiceDataAsync(OrderEntity order, UpdateOrderServiceDataArgs args)
    {
        var editable = EnsureEditable(order);
        if (editable.IsFailed)
        {
            return editable;
        }
        if (args.AddedServices != null)
        {
            var known = order.Services.Select(s => s.OrderServiceId).ToHashSet();
            // The filtered list replaces AddedServices on the caller's own args object, so the
            // caller sees the reduced list afterwards.
            args.AddedServices = args.AddedServices.Where(s => !known.Contains(s.OrderServiceId)).ToList();
        }
        order.UpdateServiceData(args);
        await _orderRepository.UpdateAsync(order, autoSave: true);
        return Result.Ok(order);
    }

    public async Task<Result<OrderEntity>> UpdateVisitInfoAsync(OrderEntity order, UpdateOrderVisitInfoArgs args)
    {
        var editable = EnsureEditable(order);
        if (editable.IsFailed)
        {
            return editable;
        }
        order.UpdateVisitInfo(args);
        await _orderRepository.UpdateAsync(order, autoSave: true);
        return Result.Ok(order);
    }

    public async Task<Result<OrderEntity>> UpdateVisitAttachmentsAsync(OrderEntity order, List<OrderValueObjectArgs> attachedFiles)
    {
        var editable = EnsureEditable(order);
        if (editable.IsFailed)
        {
            return editable;
        }
        order.UpdateAttachedFiles(attachedFiles);
        await _orderRepository.UpdateAsync(order, autoSave: true);
        return Result.Ok(order);
    }

    public async Task<Result<OrderEntity>> UpdateVisitMedicalAttachmentsAsync(OrderEntity order, List<OrderValueObjectArgs> attachedFiles)
    {
        var editable = EnsureEditable(order);
        if (editable.IsFailed)
        {
            return editable;
        }
        order.UpdateMedicalAttachedFiles(attachedFiles);
        await _orderRepository.UpdateAsync(order, autoSave: true);
        return Result.Ok(order);
    }

    /// <summary>
    /// A null list leaves the extra inputs as they are.
    /// </summary>
    public async Task<Result<OrderEntity>> UpdateVisitExtraInputsAsync(OrderEntity order, List<CreateUpdateOrderProviderExtraInputArgs> extraInputs)
    {
        var editable = EnsureEditable(order);
        if (editable.IsFailed)
        {
            return editable;
        }
        // The current PendingApproval, UrgentRequest and SkipSMS values are passed back so
        // UpdateServiceData keeps them. Only the extra inputs come from the caller, and no
        // services are added.
        order.UpdateServiceData(new UpdateOrderServiceDataArgs
        {
            ProviderExtraInputs = extraInputs,
            PendingApproval = order.PendingApproval,
            UrgentRequest = order.UrgentRequest,
            SkipSMS = order.SkipSMS
        });
        await _orderRepository.UpdateAsync(order, autoSave: true);
        return Result.Ok(order);
    }

    public async Task<Result<OrderEntity>> CancelAsync(OrderEntity order, OrderCancellationReasonValueObject reason)
    {
        // The checks run in this order: already cancelled, then completed, then missing reason. So
        // a cancelled order reports that it is cancelled even when no reason was given.
        if (order.Status == OrderStatusEnum.Cancelled)
        {
            return Result.Fail<OrderEntity>($"Order {order.Code} is already cancelled");
        }
        if (order.Status == OrderStatusEnum.Completed)
        {
            return Result.Fail<OrderEntity>($"Order {order.Code} is completed and cannot be cancelled");
        }
        if (reason == null)
        {
            return Result.Fail<OrderEntity>("A cancellation reason is required");
        }
        order.Cancel(reason);
        await _orderRepository.UpdateAsync(order, autoSave: true);
        return Result.Ok(order);
    }

    /// <summary>
    /// Cancels the order once all its services are cancelled. An order already cancelled is left as
    /// it is, so the cancelled event is raised once; without a reason of its own the order records
    /// that its services were cancelled.
    /// </summary>
    public Result<OrderEntity> Cancel(OrderEntity order)
    {
        if (order.Status == OrderStatusEnum.Cancelled)
        {
            // Returning Ok instead of a failure means a repeated call changes nothing and is not
            // an error.
            return Result.Ok(order);
        }
        if (order.Status == OrderStatusEnum.Completed)
        {
            return Result.Fail<OrderEntity>($"Order {order.Code} is completed and cannot be cancelled");
        }
        // A reason already stored on the order is reused; otherwise a reason saying all services
        // were cancelled is built. Nothing is saved here.
        order.Cancel(order.CancellationReason ?? OrderCancellationReasonValueObject.Create(Guid.Empty, "All services cancelled", string.Empty));
        return Result.Ok(order);
    }

    /// <summary>
    /// Moves the order to the status its services imply. Cancelled is final: a cancelled order keeps
    /// its status, and moving to Cancelled goes through Cancel so the event is raised.
    /// </summary>
    public Result<OrderEntity> UpdateOrderStatus(OrderEntity order, OrderStatusEnum status)
    {
        // The same-status check comes first, so turning a cancelled order into Cancelled succeeds.
        // Turning Cancelled into any other status fails. Any other status heading to Cancelled
        // goes through Cancel, where a completed order fails.
        if (order.Status == status)
        {
            return Result.Ok(order);
        }
        if (order.Status == OrderStatusEnum.Cancelled)
        {
            return Result.Fail<OrderEntity>($"Order {order.Code} is cancelled and cannot become {status}");
        }
        if (status == OrderStatusEnum.Cancelled)
        {
            return Cancel(order);
        }
        // Nothing is saved here; the caller persists the order.
        order.ChangeStatus(status);
        return Result.Ok(order);
    }

    public async Task<Result> DeleteAsync(Guid id)
    {
        // Reusing GetAsync means a missing order fails with its not-found message.
        var orderResult = await GetAsync(id);
        if (orderResult.IsFailed)
        {
            return Result.Fail(orderResult.Errors);
        }
        var order = orderResult.Value;
        if (order.Status == OrderStatusEnum.Completed)
        {
            return Result.Fail($"Order {order.Code} is completed and cannot be deleted");
        }
        // The sum covers every payment entry, so entries with negative amounts lower it, and
        // deletion is allowed only when the total is zero or less. Example: entries of 100 and
        // -100 sum to 0, so deletion may go ahead.
        if (order.OrderPayments.Sum(p => p.Amount.Amount) > 0)
        {
            return Result.Fail($"Order {order.Code} has payments; refund them before deleting the order");
        }
        order.MarkDeleted();
        await _orderRepository.DeleteAsync(order, autoSave: true);
        return Result.Ok();
    }

    public async Task<Result> UpdateOrderServiceValueObjectStatusAsync(Guid orderServiceId, OrderServiceStatusEnum status)
    {
        var order = await FindByOrderServiceIdAsync(orderServiceId);
        // A missing order and a service the entity refuses to change give the same failure, and in
        // both cases nothing is saved.
        if (order == null || !order.ChangeServiceStatus(orderServiceId, status))
        {
            return Result.Fail($"No order holds service {orderServiceId}");
        }
        await _orderRepository.UpdateAsync(order, autoSave: true);
        return Result.Ok();
    }

    public async Task<Result> UpdateOrderServiceValueObjectProcedureDatesAsync(Guid orderServiceId, DateTime? startProcedureDate, DateTime? endProcedureDate)
    {
        // Checked only when both dates are given; a null date on either side skips it. Example: a
        // start of 10:00 with an end of 09:00 fails, while equal start and end pass.
        if (startProcedureDate.HasValue && endProcedureDate.HasValue && endProcedureDate < startProcedureDate)
        {
            return Result.Fail("The procedure cannot end before it starts");
        }
        var order = await FindByOrderServiceIdAsync(orderServiceId);
        if (order == null || !order.ChangeServiceProcedureDates(orderServiceId, startProcedureDate, endProcedureDate))
        {
            return Result.Fail($"No order holds service {orderServiceId}");
        }
        await _orderRepository.UpdateAsync(order, autoSave: true);
        return Result.Ok();
    }

    public async Task<Result> MergeReferringPhysicianOrder(Guid activatedId, string physicianName, List<Guid> deactivatedIds)
    {
        // A null or empty list returns before any query runs.
        if (deactivatedIds == null || deactivatedIds.Count == 0)
        {
            return Result.Ok();
        }
        // Orders are matched on their referring physician's id. Each is pointed at the kept
        // physician's id and name, and all of them are saved in one call.
        var orders = await _orderRepository.GetListAsync(o => deactivatedIds.Contains(o.ReferringPhysician.Id));
        foreach (var order in orders)
        {
            order.ChangeReferringPhysician(activatedId, physicianName);
        }
        await _orderRepository.UpdateManyAsync(orders, autoSave: true);
        return Result.Ok();
    }

    /// <summary>
    /// Records a payment and adds it to the order's paid amount.
    /// </summary>
    public async Task<Result<(OrderEntity Order, OrderPaymentEntity Payment)>> AddOrderPayment(Money amount, OrderEntity order, Guid? userShiftId,
        PaymentMethodEnum paymentMethod, PaymentTypeEnum paymentType = PaymentTypeEnum.Payment)
    {
        // Only a cancelled order is refused here; a completed order still takes payments.
        if (order.Status == OrderStatusEnum.Cancelled)
        {
            return Result.Fail<(OrderEntity, OrderPaymentEntity)>($"Order {order.Code} is cancelled and takes no payments");
        }
        // The payment id comes from the ABP GUID generator. AddPayment adds the entry to the
        // order, and the order update persists it.
        var payment = order.AddPayment(GuidGenerator.Create(), amount, paymentType, paymentMethod, userShiftId);
        await _orderRepository.UpdateAsync(order, autoSave: true);
        return Result.Ok((order, payment));
    }

    /// <summary>
    /// Pays back part of what the patient paid: never more than the net paid amount, nor, when a
    /// payment is named, more than that payment.
    /// </summary>
    public async Task<Result<(OrderEntity Order, OrderPaymentEntity RefundPayment)>> AddOrderRefund(Money refund, OrderEntity order, Guid? paymentId,
        PaymentMethodEnum paymentMethod, Guid? refundReasonId, string refundReason, string comment)
    {
        // The refund amount must be greater than zero; zero and negative amounts are refused.
        if (refund.Amount <= 0)
        {
            return Result.Fail<(OrderEntity, OrderPaymentEntity)>("The refund amount must be greater than zero");
        }
        // An empty collection may simply not be loaded yet, so it is loaded before summing. An
        // order with no payments at all stays empty, and any refund then fails against a net of 0.
        if (order.OrderPayments.Count == 0)
        {
            await _orderRepository.EnsureCollectionLoadedAsync(order, o => o.OrderPayments);
        }
        // The net paid amount sums every entry. Example: entries of 100, 50 and -30 give 120, so a
        // refund of 130 fails and a refund of 120 passes.
        var netPaid = order.OrderPayments.Sum(p => p.Amount.Amount);
        if (refund.Amount > netPaid)
        {
            return Result.Fail<(OrderEntity, OrderPaymentEntity)>($"The refund {refund.Amount} exceeds the paid amount {netPaid}");
        }
        if (paymentId.HasValue)
        {
            // A named payment must belong to this order and have a positive amount. Example: with
            // the 120 above, refunding 60 against a payment of 50 still fails.
            var payment = order.OrderPayments.FirstOrDefault(p => p.Id == paymentId.Value);
            if (payment == null || payment.Amount.Amount <= 0)
            {
                return Result.Fail<(OrderEntity, OrderPaymentEntity)>($"Payment {paymentId} is not a payment of order {order.Code}");
            }
            if (refund.Amount > payment.Amount.Amount)
            {
                return Result.Fail<(OrderEntity, OrderPaymentEntity)>($"The refund {refund.Amount} exceeds the payment {payment.Amount.Amount}");
            }
        }
        // AddRefund adds the refund entry to the order, and the order update persists it.
        var refundPayment = order.AddRefund(GuidGenerator.Create(), refund, paymentMethod, null, refundReasonId, refundReason, comment);
        await _orderRepository.UpdateAsync(order, autoSave: true);
        return Result.Ok((order, refundPayment));
    }

    /// <summary>
    /// Moves every active downpayment of the reservations that was not moved yet onto the order, as
    /// a Downpayment payment of the same amount and method, and marks each as moved.
    /// </summary>
    public async Task<Result<ReservationPaymentsTransferResult>> TransferReservationPaymentsToOrderAsync(Guid orderId, List<Guid> reservationIds)
    {
        // The order is looked up first, so an unknown order fails even when no reservations are
        // given.
        var orderResult = await GetAsync(orderId);
        if (orderResult.IsFailed)
        {
            return Result.Fail<ReservationPaymentsTransferResult>(orderResult.Errors);
        }
        var order = orderResult.Value;
        var result = new ReservationPaymentsTransferResult();
        if (reservationIds == null || reservationIds.Count == 0)
        {
            return Result.Ok(result);
        }
        // Only active entries not yet linked to an order payment are taken, so running the
        // transfer again moves nothing twice.
        var reservationPayments = await _reservationPaymentRepository.GetListAsync(p =>
            reservationIds.Contains(p.ReservationId)
            && p.Status == ReservationPaymentStatusEnum.Active
            && p.TransferredToOrderPaymentId == null);
        // Oldest first, so the order's downpayments appear in the sequence the reservation
        // payments were made.
        foreach (var reservationPayment in reservationPayments.OrderBy(p => p.CreationTime))
        {
            // A new Money is built from the reservation payment's amount and currency, and its
            // payment method and user shift carry over.
            var orderPayment = order.AddPayment(GuidGenerator.Create(), new Money(reservationPayment.Amount.Amount, reservationPayment.Amount.Currency),
                PaymentTypeEnum.Downpayment, reservationPayment.PaymentMethod, reservationPayment.UserShiftId);
            // Linking the reservation payment to its new order payment is what excludes it from
            // later transfers.
            reservationPayment.MarkTransferredToOrder(orderPayment.Id);
            result.TransferredPairs.Add((orderPayment, reservationPayment));
        }
        // This update does not pass autoSave; only the order update below asks for an immediate
        // save.
        await _reservationPaymentRepository.UpdateManyAsync(reservationPayments);
        await _orderRepository.UpdateAsync(order, autoSave: true);
        return Result.Ok(result);
    }

    private static Result<OrderEntity> EnsureEditable(OrderEntity order)
    {
        // Cancelled is the only status that blocks edits here; a completed order remains editable.
        return order.Status == OrderStatusEnum.Cancelled
            ? Result.Fail<OrderEntity>($"Order {order.Code} is cancelled and cannot be changed")
            : Result.Ok(order);
    }

    private async Task<OrderEntity> FindByOrderServiceIdAsync(Guid orderServiceId)
    {
        // First only the order id is fetched; the cast to Guid? makes a failed search return null
        // instead of a default Guid. The full order is then loaded through GetAsync.
        var orderId = await AsyncExecuter.FirstOrDefaultAsync((await _orderRepository.GetQueryableAsync())
            .Where(o => o.Services.Any(s => s.OrderServiceId == orderServiceId))
            .Select(o => (Guid?)o.Id));
        return orderId.HasValue ? (await GetAsync(orderId.Value)).ValueOrDefault : null;
    }

    private static IQueryable<OrderEntity> FilterOrders(IQueryable<OrderEntity> query, OrderCreateFilteredQueryArgs args)
    {
        // Each filter is added only when set, and all set filters must hold together.
        if (args.PatientId.HasValue)
        {
            query = query.Where(o => o.Patient.Id == args.PatientId.Value);
        }
        if (args.ReferringPhysicianId.HasValue)
        {
            query = query.Where(o => o.ReferringPhysician.Id == args.ReferringPhysicianId.Value);
        }
        if (args.RoomId.HasValue)
        {
            // Service-level filters keep an order when any of its services matches, and each
            // filter may be met by a different service. For example, the room may match on one
            // service and the modality on another.
            query = query.Where(o => o.Services.Any(s => s.RoomId == args.RoomId.Value));
        }
        if (args.ModalityId.HasValue)
        {
            query = query.Where(o => o.Services.Any(s => s.ModalityId == args.ModalityId.Value));
        }
        if (args.BranchId.HasValue)
        {
            query = query.Where(o => o.Services.Any(s => s.BranchId == args.BranchId.Value));
        }
        if (args.ServiceId.HasValue)
        {
            query = query.Where(o => o.Services.Any(s => s.ServiceId == args.ServiceId.Value));
        }
        if (args.ProviderId.HasValue)
        {
            query = query.Where(o => o.Services.Any(s => s.ProviderId == args.ProviderId.Value));
        }
        if (args.CoveragePlanId.HasValue)
        {
            query = query.Where(o => o.Services.Any(s => s.CoveragePlanId == args.CoveragePlanId.Value));
        }
        if (!string.IsNullOrWhiteSpace(args.OrderCode))
        {
            // Text filters are trimmed and lower-cased once, then matched as substrings of the
            // lower-cased column. So a search for ab finds the code XABY.
            var code = args.OrderCode.Trim().ToLower();
            query = query.Where(o => o.Code.ToLower().Contains(code));
        }
        if (!string.IsNullOrWhiteSpace(args.PatientCode))
        {
            var patientCode = args.PatientCode.Trim().ToLower();
            query = query.Where(o => o.Patient.Code.ToLower().Contains(patientCode));
        }
        if (!string.IsNullOrWhiteSpace(args.PatientName))
        {
            var patientName = args.PatientName.Trim().ToLower();
            query = query.Where(o => o.Patient.Name.ToLower().Contains(patientName));
        }
        if (args.OrderDateFrom.HasValue)
        {
            query = query.Where(o => o.OrderDate >= args.OrderDateFrom.Value);
        }
        if (args.OrderDateTo.HasValue)
        {
            // The upper bound is exclusive. Example: a value at midnight moves to the next
            // midnight, so the whole day is included. A value at 14:30 moves up one tick, so an
            // order at exactly 14:30 still counts.
            var to = EndOfRange(args.OrderDateTo.Value);
            query = query.Where(o => o.OrderDate < to);
        }
        if (args.Status.HasValue)
        {
            query = query.Where(o => o.Status == args.Status.Value);
        }
        if (args.Priority.HasValue)
        {
            query = query.Where(o => o.Priority == args.Priority.Value);
        }
        if (args.ExtraInputId.HasValue)
        {
            // With both set, a single extra-input entry must carry both the input and the option.
            // With only the option set, any entry holding that option matches.
            query = args.DDLOptionId.HasValue
                ? query.Where(o => o.ProviderExtraInputs.Any(e => e.ExtraInputId == args.ExtraInputId.Value && e.SelectedOptionId == args.DDLOptionId.Value))
                : query.Where(o => o.ProviderExtraInputs.Any(e => e.ExtraInputId == args.ExtraInputId.Value));
        }
        else if (args.DDLOptionId.HasValue)
        {
            query = query.Where(o => o.ProviderExtraInputs.Any(e => e.SelectedOptionId == args.DDLOptionId.Value));
        }
        return query;
    }

    /// <summary>
    /// The service-level filters apply to the service row itself; the order-level ones to its order
    /// (see ToServiceDirQueryAsync).
    /// </summary>
    private static IQueryable<OrderServiceEntity> FilterServices(IQueryable<OrderServiceEntity> query, OrderCreateFilteredQueryArgs args)
    {
        // Unlike FilterOrders, these test the service row itself, so a service in another room is
        // dropped even when its order holds a matching service.
        if (args.RoomId.HasValue)
        {
            query = query.Where(s => s.Room.Id == args.RoomId.Value);
        }
        if (args.ModalityId.HasValue)
        {
            query = query.Where(s => s.Modality.Id == args.ModalityId.Value);
        }
        if (args.BranchId.HasValue)
        {
            query = query.Where(s => s.Branch.Id == args.BranchId.Value);
        }
        if (args.ServiceId.HasValue)
        {
            query = query.Where(s => s.ServiceId == args.ServiceId.Value);
        }
        if (args.ProviderId.HasValue)
        {
            query = query.Where(s => s.ProviderId == args.ProviderId.Value);
        }
        if (args.CoveragePlanId.HasValue)
        {
            query = query.Where(s => s.CoveragePlanId == args.CoveragePlanId.Value);
        }
        return query;
    }

    /// <summary>
    /// One row per service, joined with its order; the order-level filters narrow the orders.
    /// </summary>
    private async Task<IQueryable<OrderServiceDirArgs>> ToServiceDirQueryAsync(IQueryable<OrderServiceEntity> services, OrderCreateFilteredQueryArgs args)
    {
        // Only order-level fields are copied, so FilterOrders does not add room, modality, branch,
        // service, provider or plan conditions through Any on the order. Those conditions were
        // already applied to the service rows.
        var orderArgs = new OrderCreateFilteredQueryArgs
        {
            PatientId = args.PatientId,
            ReferringPhysicianId = args.ReferringPhysicianId,
            OrderCode = args.OrderCode,
            PatientCode = args.PatientCode,
            PatientName = args.PatientName,
            OrderDateFrom = args.OrderDateFrom,
            OrderDateTo = args.OrderDateTo,
            Status = args.Status,
            Priority = args.Priority,
            ExtraInputId = args.ExtraInputId,
            DDLOptionId = args.DDLOptionId
        };
        var orders = FilterOrders(await _orderRepository.GetQueryableAsync(), orderArgs);

        // An inner join: services whose order fails the order filters drop out. Rows sort by
        // newest order first, then by service creation time within each order.
        return from s in services
               join o in orders on s.Order.OrderId equals o.Id
               orderby o.OrderDate descending, s.CreationTime
               select new OrderServiceDirArgs
               {
                   // FullPaid is true only when the order has OrderMoney and its remaining amount
                   // is zero or less, so an order without OrderMoney shows as not fully paid.
                   Id = s.Id,
                   OrderId = o.Id,
                   OrderCode = o.Code,
                   BranchName = s.Branch.Name,
                   RoomName = s.Room.Name,
                   ModalityName = s.Modality.Name,
                   ServiceName = s.ServiceName,
                   ProviderName = s.ProviderName,
                   CoveragePlanName = s.CoveragePlanName,
                   PatientName = o.Patient.Name,
                   PatientCode = o.Patient.Code,
                   IsVip = o.Patient.IsVip,
                   FullPaid = o.OrderMoney != null && o.OrderMoney.RemainingAmount.Amount <= 0,
                   CreationTime = s.CreationTime,
                   ServiceDate = o.OrderDate,
                   ShowOnWorklist = s.ShowOnWorklist,
                   SuspendJobOrder = s.SuspendJobOrder,
                   Status = s.OrderServiceStatus,
                   StartDate = s.StartProcedureDate,
                   EndDate = s.EndProcedureDate
               };
    }

    /// <summary>
    /// A date without a time covers that whole day.
    /// </summary>
    private static DateTime EndOfRange(DateTime to) => to.TimeOfDay == TimeSpan.Zero ? to.AddDays(1) : to.AddTicks(1);
}
