using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace Melteria.Ris.EntityFrameworkCore;

[DependsOn(typeof(RisDomainModule))]
public class RisEntityFrameworkCoreModule : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        // DateTime values keep their kind-less meaning in "timestamp without time zone" columns.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAbpDbContext<RisDbContext>();
        Configure<AbpDbContextOptions>(options => options.UseNpgsql());
    }

    /// <summary>
    /// Creates the schema when it is missing, before any module starts using it.
    /// </summary>
    public override async Task OnPreApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        await AbpDbSchema.EnsureCreatedAsync(context.ServiceProvider);
    }
}
