/*
 * Carries an order's money to and from the application layer: the stored totals with their
 * payments, a collection of payments against an order, a change of one transaction's payment
 * method, the transaction history with insurance shares, and a refund request. The totals view and
 * a collection request share OrderPaymentsDto, so a payment reads the same coming in as going out.
 */
using Melteria.Ris.Enums;

namespace Melteria.Ris.Order;

/// <summary>
/// ServicesDiscount is the sum of the line-item discounts; ExtraDiscount is the order-level one.
/// </summary>
public record OrderMoneyDto(
    decimal OrderTotalSales,
    decimal OrderInsuranceTotalAmount,
    decimal OrderPatientNetTotalAmount,
    decimal ServicesDiscount,
    decimal ExtraDiscount,
    decimal OrderNetTotal,
    decimal PaidAmount,
    decimal RemainingAmount,
    OrderPaymentsDto[] Payments);

/// <summary>
/// Type is the payment method's name (parsed case-insensitively); a missing PaymentType is a
/// regular payment.
/// </summary>
public class OrderPaymentsDto
{
    public string Type { get; set; }

    public string CurrencyCode { get; set; }

    public decimal Amount { get; set; }

    public PaymentTypeEnum? PaymentType { get; set; }
}

public class CollectOrderMoneyDto
{
    public Guid OrderId { get; set; }

    /// <summary>
    /// Starts empty, so a request that sends no payments carries an empty list rather than null.
    /// </summary>
    public List<OrderPaymentsDto> Payments { get; set; } = new();
}

public class ChangePaymentMethodDto
{
    public Guid TransactionId { get; set; }

    /// <summary>
    /// Unlike OrderPaymentsDto.Type, the method here is the enum value itself, not its name.
    /// </summary>
    public PaymentMethodEnum NewPaymentMethod { get; set; }
}

public record OrderTransactionHistoryDto(
    Guid Id,
    Guid OrderId,
    Guid? ReservationId,
    decimal Amount,
    PaymentMethodEnum PaymentMethod,
    PaymentTypeEnum PaymentType,
    DateTime CreationTime,
    string RefundReason,
    string Comment,
    bool IsRefunded,
    bool CanChangePaymentMethod);

public record OrderInsuranceDetailDto(Guid ServiceId, string ServiceName, string CoveragePlanName, decimal InsuranceAmount);

public record OrderTransactionHistoryListDto(
    Guid OrderId,
    string OrderCode,
    DateTime OrderDate,
    OrderTransactionHistoryDto[] Transactions,
    decimal TotalInsuranceAmount,
    OrderInsuranceDetailDto[] InsuranceDetails);

public class RefundOrderRequest
{
    public Guid OrderId { get; set; }

    /// <summary>
    /// The money to give back; IOrderRefundAppService.GetRefundableAmountAsync gives the order's
    /// overpaid amount to set it against.
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>Name of a payment method, e.g. "Cash".</summary>
    public string PaymentMethod { get; set; }

    public Guid? RefundReasonId { get; set; }

    public string RefundReason { get; set; }

    public string Comment { get; set; }
}
