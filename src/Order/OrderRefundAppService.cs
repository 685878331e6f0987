using FluentResults;
using Melteria.Ris.Enums;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

namespace Melteria.Ris.Order;

/// <summary>
/// Application service for handling refund operations for orders.
/// </summary>
public class OrderRefundAppService : ApplicationService, IOrderRefundAppService
{
    private readonly IOrderManager _orderManager;
    private readonly IRepository<OrderEntity, Guid> _orderRepository;
    private readonly OrderLedgerAppService _orderLedgerAppService;
    private readonly ICurrentUser _currentUser;

    /// <summary>
    /// Initializes a new instance of the <see cref="OrderRefundAppService"/> class.
    /// </summary>
    /// <param name="orderManager">Order domain service.</param>
    /// <param name="orderRepository">Order repository.</param>
    /// <param name="orderLedgerAppService">GL integration service.</param>
    /// <param name="currentUser">Current user service.</param>
    public OrderRefundAppService(
        IOrderManager orderManager,
        IRepository<OrderEntity, Guid> orderRepository,
        OrderLedgerAppService orderLedgerAppService,
        ICurrentUser currentUser)
    {
        _orderManager = orderManager;
        _orderRepository = orderRepository;
        _orderLedgerAppService = orderLedgerAppService;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Gets the refundable amount for an order (the overpaid amount).
    /// </summary>
    /// <param name="orderId">The order ID.</param>
    /// <returns>The refundable amount.</returns>
    public async Task<decimal> GetRefundableAmountAsync(Guid orderId)
    {
        var order = await _orderRepository.GetAsync(orderId);
        await _orderRepository.EnsurePropertyLoadedAsync(order, o => o.OrderMoney);

        // RemainingAmount goes negative when payments exceed the order total, so a remaining
        // amount of -150 means 150 was overpaid and is refundable.
        var remainingAmount = order.OrderMoney.RemainingAmount.Amount;

        // If remaining amount is zero or positive, nothing can be refunded
        if (remainingAmount >= 0)
            return 0;

        // Refundable amount equals the absolute of remaining amount (overpaid amount)
        return Math.Abs(remainingAmount);
    }

    /// <summary>
    /// Processes a refund for an order.
    /// </summary>
    /// <param name="request">The refund request details.</param>
    /// <returns>A task representing the refund processing.</returns>
    public async Task RefundAsync(RefundOrderRequest request)
    {
        Check.NotNull(request, nameof(request));

        // Zero and negative amounts are rejected before any lookup, so a refund never reduces what
        // was paid.
        if (request.Amount <= 0)
            throw new UserFriendlyException("Refund amount must be greater than zero");

        // GetAsync throws when the order does not exist, which happens before the payment method
        // is parsed.
        var order = await _orderRepository.GetAsync(request.OrderId);

        // Convert payment method string to enum
        if (!Enum.TryParse<PaymentMethodEnum>(request.PaymentMethod, out var paymentMethod) || !Enum.IsDefined(paymentMethod))
            throw new UserFriendlyException("Invalid payment method");

        // Create the refund amount
        var refundAmount = new Money(request.Amount, Currency.Egp);

        // Process refund using OrderManager
        var result = await _orderManager.AddOrderRefund(
            refundAmount,
            order,
            null, // No specific payment to refund against
            paymentMethod,
            request.RefundReasonId,
            request.RefundReason,
            request.Comment);

        // When AddOrderRefund fails, the order is not updated and no ledger entries are written.
        if (!result.IsSuccess)
        {
            throw new UserFriendlyException(string.Join(", ", result.Errors));
        }

        // Update the order
        await _orderRepository.UpdateAsync(result.Value.Order);

        // Create GL journal entries for the refund
        var refundPayments = new List<OrderPaymentEntity> { result.Value.RefundPayment };
        // The journal entries are created only after the order update, from the refund payment
        // returned by AddOrderRefund, so both describe the same refund.
        var glResult = await _orderLedgerAppService.CreateOrderRefundJournalEntries(refundPayments);

        // A failed ledger result throws after the order update has been issued, so the ledger
        // failure reaches the caller as a user-facing error.
        if (!glResult.IsSuccess)
        {
            throw new UserFriendlyException(
                $"Failed to create GL entries: {string.Join(", ", glResult.Errors)}");
        }

        Logger.LogInformation(
            "Refund processed for Order {OrderId}, Amount: {Amount}, Method: {PaymentMethod}",
            request.OrderId, request.Amount, request.PaymentMethod);
    }
}
