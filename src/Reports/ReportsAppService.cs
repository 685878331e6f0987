/*
 * Builds a payment summary for a date range: order payments are filtered by creation time and
 * optionally by payment method in the database, then grouped in memory into per-type totals, each
 * with a per-method breakdown, and returned as a successful result.
 */
using FluentResults;
using Melteria.Ris.Order;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Ris.Reports
{

    public class ReportsAppService : ApplicationService, IReportsAppService
    {


        /// <summary>
        /// Callers must satisfy the "Ris.Order" authorization policy.
        /// </summary>
        [Authorize("Ris.Order")]
        public async Task<ResultDto<List<PaymentTypeSummaryDto>>> GetPaymentsByTypeAsync(GetPaymentsByTypeInputDto input)
        {
            var queryable = await LazyServiceProvider.LazyGetRequiredService<IRepository<OrderPaymentEntity, Guid>>().GetQueryableAsync();

            // Local midnight bounds
            var startDate = input.FromDate.Date;
            // The exclusive upper bound is midnight after ToDate, so a ToDate of the 5th at 14:30
            // still includes every payment on the 5th.
            var endDate = input.ToDate.Date.AddDays(1); // Covers up to 23:59:59 on the end date

            // The query is read-only, so tracking is turned off.
            var query = queryable.AsNoTracking()
                .Where(p => p.CreationTime >= startDate && p.CreationTime < endDate);

            // Optional Filters
            if (input.PaymentMethod.HasValue)
            {
                // The two enums are compared by their underlying numbers, so they only need
                // matching numeric values.
                query = query.Where(p => (int)p.PaymentMethod == (int)input.PaymentMethod.Value);
            }

            // 1. Projection to an anonymous type
            var paymentData = await query.Select(p => new
            {
                p.PaymentType,
                p.PaymentMethod,
                Amount = p.Amount.Amount
            })
            .ToListAsync();

            // 2. LINQ to Objects (in memory)
            var groupedByTypeAndMethod = paymentData
                .GroupBy(p => new { p.PaymentType, p.PaymentMethod })
                .Select(g => new
                {
                    g.Key.PaymentType,
                    g.Key.PaymentMethod,
                    TotalAmount = g.Sum(p => p.Amount),
                    Count = g.Count()
                })
                .ToList();

            // Example: cash payments of 10 and 20 plus one card payment of 20 for a type give
            // TotalAmount 50, TransactionCount 3 and two breakdown rows. No matching payments
            // gives an empty list.
            var result = groupedByTypeAndMethod
                .GroupBy(g => g.PaymentType)
                .Select(typeGroup => new PaymentTypeSummaryDto
                {
                    PaymentType = typeGroup.Key,
                    TotalAmount = typeGroup.Sum(g => g.TotalAmount),
                    TransactionCount = typeGroup.Sum(g => g.Count),
                    ByPaymentMethod = typeGroup
                        .Select(g => new PaymentMethodBreakdownDto
                        {
                            PaymentMethod = g.PaymentMethod,
                            Amount = g.TotalAmount,
                            Count = g.Count
                        })
                        .ToList()
                })
                .OrderBy(s => (int)s.PaymentType)
                .ToList();

            // This method never returns a failed result.
            return Result.Ok(result).ToResultDto();
        }
    }
}
