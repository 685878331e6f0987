/*
 * ABP module wiring the contracts to the shared domain and DDD contract modules.
 */
using Volo.Abp.Application;
using Volo.Abp.Modularity;

namespace Melteria.Ris;

[DependsOn(
    typeof(RisDomainSharedModule),
    typeof(AbpDddApplicationContractsModule)
)]
public class RisApplicationContractsModule : AbpModule
{
}
