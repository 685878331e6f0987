/*
 * Domain-service contract for orders: queries over orders and their services, and commands that
 * change an OrderEntity and hand it back inside a FluentResults Result. Callers check IsFailed
 * before reading Value, since reading Value of a failed result throws. Payment methods take Money,
 * so the currency travels with the amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.Ris.Args.Order;
using Melteria.Ris.Enums;
using Melteria.Ris.OrderService;
using Volo.Abp.Domain.Services;

namespace Melteria.Ris.Order;

public interface IOrderManager : IDomainService
{
    Task<Result<IQueryable<OrderEntity>>> GetQueryableAsync();

    Task<Result<OrderEntity>> GetAsync(Guid id);

    /// <summary>
    /// The nullable return means callers must handle a missing code.
    /// </summary>
    Task<string?> GetCodeByReservationIdAsync(Guid reservationId);

    Task<List<Guid>> GetServiceIdsAsync(Guid orderId);

    Task<Result<List<OrderServiceLineItem>>> GetOrderOrderServiceLineItemsAsync(Guid orderId);

    Task<Dictionary<Guid, DateTime>> GetLatestOrderDatesByPatientIdsAsync(List<Guid> patientIds);

    Task<string> GetPatientNameAsync(Guid patientId);

    /// <summary>
    /// The three filters share OrderCreateFilteredQueryArgs; the first yields entities, the other
    /// two project to OrderServiceDirArgs.
    /// </summary>
    Task<Result<IQueryable<OrderEntity>>> CreateFilteredQuery(OrderCreateFilteredQueryArgs args);

    Task<Result<IQueryable<OrderServiceDirArgs>>> CreateFilteredQueryWithDetails(OrderCreateFilteredQueryArgs args);

    Task<Result<IQueryable<OrderServiceDirArgs>>> TechnicianOrdersFilteredQuery(OrderCreateFilteredQueryArgs args);

    Task<Result<OrderEntity>> CreateAsync(OrderEntity order);

    Task<Result<OrderEntity>> AddServicesAsync(OrderEntity order, List<OrderServiceValueObject> services);

    Task<Result<OrderEntity>> UpdateServiceDataAsync(OrderEntity order, UpdateOrderServiceDataArgs args);

    Task<Result<OrderEntity>> UpdateVisitInfoAsync(OrderEntity order, UpdateOrderVisitInfoArgs args);

    Task<Result<OrderEntity>> UpdateVisitAttachmentsAsync(OrderEntity order, List<OrderValueObjectArgs> attachedFiles);

    Task<Result<OrderEntity>> UpdateVisitMedicalAttachmentsAsync(OrderEntity order, List<OrderValueObjectArgs> attachedFiles);

    Task<Result<OrderEntity>> UpdateVisitExtraInputsAsync(OrderEntity order, List<CreateUpdateOrderProviderExtraInputArgs> extraInputs);

    /// <summary>
    /// CancelAsync takes a cancellation reason; the synchronous Cancel takes none.
    /// </summary>
    Task<Result<OrderEntity>> CancelAsync(OrderEntity order, OrderCancellationReasonValueObject reason);

    Result<OrderEntity> Cancel(OrderEntity order);

    Result<OrderEntity> UpdateOrderStatus(OrderEntity order, OrderStatusEnum status);

    Task<Result> DeleteAsync(Guid id);

    /// <summary>
    /// Both service updates address a service by orderServiceId alone, the key OrderEntity uses to
    /// find it in Services.
    /// </summary>
    Task<Result> UpdateOrderServiceValueObjectStatusAsync(Guid orderServiceId, OrderServiceStatusEnum status);

    Task<Result> UpdateOrderServiceValueObjectProcedureDatesAsync(Guid orderServiceId, DateTime? startProcedureDate, DateTime? endProcedureDate);

    Task<Result> MergeReferringPhysicianOrder(Guid activatedId, string physicianName, List<Guid> deactivatedIds);

    /// <summary>
    /// paymentType defaults to Payment and userShiftId may be null; the tuple returns the order
    /// with the payment created.
    /// </summary>
    Task<Result<(OrderEntity Order, OrderPaymentEntity Payment)>> AddOrderPayment(Money amount, OrderEntity order, Guid? userShiftId,
        PaymentMethodEnum paymentMethod, PaymentTypeEnum paymentType = PaymentTypeEnum.Payment);

    /// <summary>
    /// The refund reason comes as an optional id plus text and comment; paymentId is nullable.
    /// </summary>
    Task<Result<(OrderEntity Order, OrderPaymentEntity RefundPayment)>> AddOrderRefund(Money refund, OrderEntity order, Guid? paymentId,
        PaymentMethodEnum paymentMethod, Guid? refundReasonId, string refundReason, string comment);

    /// <summary>
    /// Takes one order and several reservations.
    /// </summary>
    Task<Result<ReservationPaymentsTransferResult>> TransferReservationPaymentsToOrderAsync(Guid orderId, List<Guid> reservationIds);
}
