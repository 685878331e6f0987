using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.Ris.Args.Order;
using Melteria.Ris.Order;
using Melteria.Ris.OrderService;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Melteria.Ris;

/// <summary>
/// Prices service lines and orders, and keeps each order's money record: its priced lines, the
/// order-level discount and the paid amount. A line's patient share is unit patient price times
/// quantity, less its discount (an amount, or a percentage of the patient share); the insurer's
/// share is never discounted. Discounts never take an amount below zero.
/// </summary>
public class OrderMoneyManager : DomainService
{
    private readonly IRepository<OrderMoneyEntity, Guid> _orderMoneyRepository;
    private readonly IOrderRepository _orderRepository;

    public OrderMoneyManager(IRepository<OrderMoneyEntity, Guid> orderMoneyRepository, IOrderRepository orderRepository)
    {
        _orderMoneyRepository = orderMoneyRepository;
        _orderRepository = orderRepository;
    }

    public LineItemCalculationResult CalculateOrderServicePrice(LineItemCalculationRequest request)
    {
        var quantity = Math.Max(request.Quantity, 1);
        var patientAmount = request.PatientPrice * quantity;
        var insuranceAmount = request.InsurancePrice * quantity;
        var discount = DiscountAmount(request.DiscountValue ?? 0m, request.IsPercentageDiscount, patientAmount);
        return new LineItemCalculationResult
        {
            ServiceId = request.ServiceId,
            Quantity = quantity,
            PatientAmount = patientAmount,
            InsuranceAmount = insuranceAmount,
            TotalSalesAmount = patientAmount + insuranceAmount,
            DiscountAmount = discount,
            DiscountedPatientAmount = patientAmount - discount,
            NetTotal = patientAmount + insuranceAmount - discount
        };
    }

    /// <summary>
    /// Prices every line, then takes the order-level discount (an amount, or a percentage of the
    /// patient amount left after line discounts) and what was already paid.
    /// </summary>
    public OrderCalculationResult CalculateOrder(LineItemCalculationRequest[] services, decimal extraDiscount, bool isPercentageDiscount, decimal paidAmount)
    {
        var lines = (services ?? Array.Empty<LineItemCalculationRequest>()).Select(CalculateOrderServicePrice).ToList();
        var patientAfterLineDiscounts = lines.Sum(l => l.DiscountedPatientAmount);
        var extra = DiscountAmount(extraDiscount, isPercentageDiscount, patientAfterLineDiscounts);
        var lineDiscounts = lines.Sum(l => l.DiscountAmount);
        var patientNet = patientAfterLineDiscounts - extra;
        return new OrderCalculationResult
        {
            LineItems = lines,
            TotalSales = lines.Sum(l => l.TotalSalesAmount),
            InsuranceTotal = lines.Sum(l => l.InsuranceAmount),
            PatientTotal = lines.Sum(l => l.PatientAmount),
            LineDiscounts = lineDiscounts,
            ExtraDiscountAmount = extra,
            TotalDiscount = lineDiscounts + extra,
            PatientNetTotal = patientNet,
            PaidAmount = paidAmount,
            RemainingAmount = patientNet - paidAmount
        };
    }

    /// <summary>
    /// Creates the order's money record. An order has one; a second call fails.
    /// </summary>
    public async Task<OrderMoneyEntity> CreateAsync(Guid orderId, List<OrderServiceLineItem> lineItems, Guid? userShiftId, Discount extraDiscount)
    {
        if (await _orderMoneyRepository.AnyAsync(m => m.OrderId == orderId))
        {
            throw new InvalidOperationException($"Order {orderId} already has its money record");
        }
        var order = await _orderRepository.GetAsync(orderId);
        var money = OrderMoneyEntity.Create(GuidGenerator.Create(), orderId, order.TenantId, lineItems, userShiftId, extraDiscount);
        order.SetOrderMoney(money);
        await _orderMoneyRepository.InsertAsync(money, autoSave: true);
        return money;
    }

    public async Task<OrderMoneyEntity> AddServiceLineAsync(Guid orderId, List<OrderServiceLineItem> lineItems, Guid? userShiftId)
    {
        var money = await GetByOrderIdAsync(orderId);
        money.AddServiceLines(lineItems);
        money.ChangeUserShift(userShiftId);
        await _orderMoneyRepository.UpdateAsync(money, autoSave: true);
        return money;
    }

    /// <summary>
    /// Takes a cancelled service's line off the order's money record.
    /// </summary>
    public async Task<OrderMoneyEntity> RemoveServiceLineItemAsync(Guid orderId, Guid serviceId)
    {
        var money = await GetByOrderIdAsync(orderId);
        money.RemoveServiceLine(serviceId);
        await _orderMoneyRepository.UpdateAsync(money, autoSave: true);
        return money;
    }

    /// <summary>
    /// Stamps the collecting shift; the paid amount itself grows with each payment row the order
    /// records.
    /// </summary>
    public async Task<Result<OrderMoneyEntity>> UpdateAsync(Guid orderId, decimal collectedAmount, Guid? userShiftId)
    {
        var money = await FindByOrderIdAsync(orderId);
        if (money == null)
        {
            return Result.Fail<OrderMoneyEntity>($"Order {orderId} has no money record");
        }
        money.ChangeUserShift(userShiftId);
        await _orderMoneyRepository.UpdateAsync(money, autoSave: true);
        return Result.Ok(money);
    }

    private async Task<OrderMoneyEntity> FindByOrderIdAsync(Guid orderId)
    {
        return await (await _orderMoneyRepository.GetQueryableAsync())
            .Include(m => m.OrderServiceLineItems)
            .FirstOrDefaultAsync(m => m.OrderId == orderId);
    }

    private async Task<OrderMoneyEntity> GetByOrderIdAsync(Guid orderId)
    {
        return await FindByOrderIdAsync(orderId)
               ?? throw new InvalidOperationException($"Order {orderId} has no money record");
    }

    private static decimal DiscountAmount(decimal value, bool isPercentage, decimal baseAmount)
    {
        if (value <= 0 || baseAmount <= 0)
        {
            return 0m;
        }
        var amount = isPercentage ? baseAmount * Math.Min(value, 100m) / 100m : value;
        return Math.Min(amount, baseAmount);
    }
}
