/*
 * Reporting contract that totals payments by PaymentTypeEnum and, inside each type, by
 * PaymentMethodEnum, wrapped in ResultDto.
 */
using Melteria.Ris.Enums;
using Melteria.Shared.Common;
using Volo.Abp.Application.Services;

namespace Melteria.Ris.Reports;

public interface IReportsAppService : IApplicationService
{
    /// <summary>Payments of the date range (both ends included) totalled by type, then by method.</summary>
    Task<ResultDto<List<PaymentTypeSummaryDto>>> GetPaymentsByTypeAsync(GetPaymentsByTypeInputDto input);
}

public class GetPaymentsByTypeInputDto
{
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    /// <summary>
    /// Nullable, unlike the two dates, which are always required values.
    /// </summary>
    public PaymentMethodEnum? PaymentMethod { get; set; }
}

public class PaymentTypeSummaryDto
{
    public PaymentTypeEnum PaymentType { get; set; }
    public decimal TotalAmount { get; set; }
    public int TransactionCount { get; set; }
    /// <summary>
    /// Starts as an empty list, so it is never null unless a caller assigns null.
    /// </summary>
    public List<PaymentMethodBreakdownDto> ByPaymentMethod { get; set; } = new();
}

public class PaymentMethodBreakdownDto
{
    public PaymentMethodEnum PaymentMethod { get; set; }
    public decimal Amount { get; set; }
    public int Count { get; set; }
}
