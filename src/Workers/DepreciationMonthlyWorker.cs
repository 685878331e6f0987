/*
 * Runs a daily background sweep that finds which tenants own active fixed assets and asks the
 * depreciation app service to post due depreciation for each one. A first unit of work reads
 * assets across all tenants with the multi-tenant filter disabled and collects their distinct
 * tenant ids. Each tenant is then handled under its own tenant context, with failures logged per
 * tenant so one tenant does not stop the rest.
 */
namespace Melteria.Ris.Workers;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AbpEx.GeneralLedger.FixedAssets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

/// <summary>
/// Sweeps every tenant that has active fixed assets and posts due monthly
/// depreciation.
/// </summary>
public class DepreciationMonthlyWorker : AsyncPeriodicBackgroundWorkerBase {
    public DepreciationMonthlyWorker(AbpAsyncTimer timer, IServiceScopeFactory serviceScopeFactory)
        : base(timer, serviceScopeFactory) {
        // The period is in milliseconds, so 24 hours gives 86,400,000, which fits in an int.
        Timer.Period = (int)TimeSpan.FromHours(24).TotalMilliseconds;
    }

    protected override async Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext) {
        var sp = workerContext.ServiceProvider;
        var fixedAssetRepository = sp.GetRequiredService<IRepository<FixedAssetEntity, Guid>>();
        var uowManager = sp.GetRequiredService<IUnitOfWorkManager>();
        var dataFilter = sp.GetRequiredService<IDataFilter>();
        var currentTenant = sp.GetRequiredService<ICurrentTenant>();
        var logger = sp.GetRequiredService<ILogger<DepreciationMonthlyWorker>>();

        List<Guid?> tenantIds;
        // Passing true asks for a new unit of work rather than joining any ambient one, so this
        // read completes on its own before the per-tenant loop starts.
        using (var uow = uowManager.Begin(new AbpUnitOfWorkOptions(), true)) {
            // With the tenant filter off, the query returns active assets from every tenant, and
            // the using block restores the filter before any per-tenant work runs.
            using (dataFilter.Disable<IMultiTenant>()) {
                var actives = await fixedAssetRepository.GetListAsync(x => x.Status == FixedAssetStatus.Active);
                // Distinct leaves one entry per tenant, and assets with no tenant add a single
                // null entry, which later runs under the host context.
                tenantIds = actives
                    .Select(x => x.TenantId)
                    .Distinct()
                    .ToList();
            }
            await uow.CompleteAsync();
        }

        if (tenantIds.Count == 0) return;

        foreach (var tenantId in tenantIds) {
            try {
                // Changing the tenant makes the service resolved and called below act on this
                // tenant's data, and the previous tenant is restored when the block ends.
                using (currentTenant.Change(tenantId)) {
                    var depreciationService =
                        sp.GetRequiredService<FixedAssetDepreciationAppService>();
                    var result = await depreciationService.RunDueDepreciationAsync(null);
                    // Sweeps that posted at least one period and failed sweeps are logged; zero
                    // postings pass silently.
                    if (result.IsSuccess && result.Value?.PeriodsPosted > 0) {
                        logger.LogInformation(
                            "Depreciation sweep posted {Periods} period(s) totalling {Amount} for tenant {TenantId}",
                            result.Value.PeriodsPosted,
                            result.Value.TotalAmountPosted,
                            tenantId);
                    } else if (result.IsFailed) {
                        logger.LogError(
                            "Depreciation monthly sweep failed for tenant {TenantId}: {Errors}",
                            tenantId,
                            string.Join(", ", result.Errors.Select(e => e.Message)));
                    }
                }
            } catch (Exception ex) {
                // Exceptions are caught inside the loop, so a failure for one tenant is logged and
                // the sweep moves on to the next tenant.
                logger.LogError(ex,
                    "Depreciation monthly sweep failed for tenant {TenantId}", tenantId);
            }
        }
    }
}
