/*
 * Pricing contract for a single line, a service's price under a coverage plan, and a whole order
 * with an order-level discount that IsPercentageDiscount marks as a percent or an amount.
 */
using Melteria.Ris.Args.Order;
using Volo.Abp.Application.Services;

namespace Melteria.Ris.Order;

public interface IOrderCalculationsAppService : IApplicationService
{
    Task<LineItemCalculationResult> CalculateLineItem(LineItemCalculationRequest request);

    Task<FluentResults.Result<(decimal patientPrice, decimal insurancePrice, decimal servicePrice, bool discountable)>> GetServicePrice(Guid serviceId, Guid coveragePlanId);

    Task<OrderCalculationResult> CalculateOrder(LineItemCalculationRequest[] services, decimal extraDiscount, bool IsPercentageDiscount);
}
