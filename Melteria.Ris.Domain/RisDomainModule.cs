/*
 * Registers the domain module, loading the shared domain and ABP DDD domain modules first.
 */
using Volo.Abp.Domain;
using Volo.Abp.Modularity;

namespace Melteria.Ris;

[DependsOn(
    typeof(RisDomainSharedModule),
    typeof(AbpDddDomainModule)
)]
public class RisDomainModule : AbpModule
{
}
