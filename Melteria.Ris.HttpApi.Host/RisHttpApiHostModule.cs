/*
 * Makes the HTTP host an ABP module on top of the application and EF Core modules. It registers
 * the inventory alert notifier as transient and adds the HTTP context accessor.
 */
using Melteria.Ris.EntityFrameworkCore;
using Melteria.Ris.Notifications;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Melteria.Ris;

[DependsOn(
    typeof(RisApplicationModule),
    typeof(RisEntityFrameworkCoreModule)
)]
public class RisHttpApiHostModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddTransient<IInventoryAlertNotifier, InventoryAlertNotifier>();
        // The current authority branch is read from the request (X-Branch-Id).
        context.Services.AddHttpContextAccessor();
    }
}
