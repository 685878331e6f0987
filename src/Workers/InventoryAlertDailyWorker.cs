/*
 * Runs a daily sweep that reads low-stock products and near-expiry lots for all tenants in one
 * pass, then hands each tenant its own share to the notifier. The two evaluator reads run with the
 * tenant filter disabled in a new unit of work. Results are grouped in memory by tenant id, and
 * each tenant is notified under its own tenant context and unit of work, with exceptions logged so
 * other tenants are still handled.
 */
namespace Melteria.Ris.Workers;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melteria.Inventory.Alerts;
using Melteria.Ris.Notifications;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

/// <summary>
/// Daily sweep: finds low-stock products and near-expiry lots for every
/// tenant and takes the configured notification actions.
/// </summary>
public class InventoryAlertDailyWorker : AsyncPeriodicBackgroundWorkerBase {
    public InventoryAlertDailyWorker(AbpAsyncTimer timer, IServiceScopeFactory serviceScopeFactory)
        : base(timer, serviceScopeFactory) {
        // A 24-hour period in milliseconds, giving 86,400,000.
        Timer.Period = (int)TimeSpan.FromHours(24).TotalMilliseconds;
    }

    protected override async Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext) {
        var sp = workerContext.ServiceProvider;
        var evaluator = sp.GetRequiredService<IInventoryAlertEvaluator>();
        var notifier = sp.GetRequiredService<IInventoryAlertNotifier>();
        var uowManager = sp.GetRequiredService<IUnitOfWorkManager>();
        var dataFilter = sp.GetRequiredService<IDataFilter>();
        var currentTenant = sp.GetRequiredService<ICurrentTenant>();
        var logger = sp.GetRequiredService<ILogger<InventoryAlertDailyWorker>>();

        List<LowStockAlertDto> lowStock;
        List<ExpiringLotAlertDto> expiring;
        using (var uow = uowManager.Begin(new AbpUnitOfWorkOptions(), true)) {
            using (dataFilter.Disable<IMultiTenant>()) {
                lowStock = await evaluator.GetLowStockAsync();
                expiring = await evaluator.GetExpiringAsync();
            }
            await uow.CompleteAsync();
        }

        // When neither list has entries, no tenant needs notifying and the sweep ends here.
        if (lowStock.Count == 0 && expiring.Count == 0) return;

        // The tenant list is the union of both alert lists: low stock for tenants A and B plus
        // expiring lots for B and C gives A, B and C, so a tenant can get an empty list for one
        // alert kind.
        var tenantIds = lowStock.Select(x => x.TenantId)
            .Concat(expiring.Select(x => x.TenantId))
            .Distinct()
            .ToList();

        foreach (var tenantId in tenantIds) {
            // Filtering happens outside the try, and comparing nullable ids matches null to null,
            // so alerts with no tenant are grouped together.
            var lowForTenant = lowStock.Where(x => x.TenantId == tenantId).ToList();
            var expForTenant = expiring.Where(x => x.TenantId == tenantId).ToList();
            try {
                using (currentTenant.Change(tenantId)) {
                    // Each tenant gets its own new unit of work, so its notification work
                    // completes or fails apart from other tenants.
                    using (var uow = uowManager.Begin(new AbpUnitOfWorkOptions(), true)) {
                        await notifier.NotifyAsync(lowForTenant, expForTenant);
                        await uow.CompleteAsync();
                    }
                }
            } catch (Exception ex) {
                logger.LogError(ex,
                    "Inventory alert daily sweep failed for tenant {TenantId}", tenantId);
            }
        }
    }
}
