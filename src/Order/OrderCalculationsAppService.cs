/*
 * Serves order price calculations: line-item and whole-order totals go synchronously to
 * OrderMoneyManager, resolved lazily on each call and wrapped in completed tasks, while service
 * prices are fetched asynchronously from the coverage plan service.
 */
using System;
using System.Threading.Tasks;
using Melteria.Masterdata.CoveragePlanService;
using Melteria.Ris.Args.Order;
using Volo.Abp.Application.Services;

namespace Melteria.Ris.Order;

public class OrderCalculationsAppService : ApplicationService, IOrderCalculationsAppService
{
    public Task<LineItemCalculationResult> CalculateLineItem(LineItemCalculationRequest request)
    {
        var result = LazyServiceProvider.LazyGetRequiredService<OrderMoneyManager>().CalculateOrderServicePrice(request);

        return Task.FromResult(result);
    }
    public async Task<FluentResults.Result<(decimal patientPrice, decimal insurancePrice, decimal servicePrice, bool discountable)>> GetServicePrice(Guid serviceId, Guid coveragePlanId)
    {
        var result = await LazyServiceProvider.LazyGetRequiredService<ICoveragePlanServiceAppService>().GetByServiceAndCoveragePlanIdAsync(serviceId, coveragePlanId);

        // On success the lookup is flattened into a tuple of patient, insurance and service prices
        // plus the discountable flag; on failure its errors pass through unchanged.
        return result.IsSuccess ?FluentResults.Result.Ok((result.Value.PatientPrice, result.Value.InsuranceCoveragePrice, result.Value.ServicePrice, result.Value.Discountable)) : FluentResults.Result.Fail<(decimal patientPrice, decimal insurancePrice, decimal servicePrice, bool discountable)>(result.Errors);

    }
    public Task<OrderCalculationResult> CalculateOrder(LineItemCalculationRequest[] services, decimal extraDiscount,bool IsPercentageDiscount)
    {
        // The fourth argument is always decimal.Zero here, so callers cannot set it through this
        // method.
        var result = LazyServiceProvider.LazyGetRequiredService<OrderMoneyManager>().CalculateOrder(services, extraDiscount,IsPercentageDiscount, decimal.Zero);

        return Task.FromResult(result);
    }
}
