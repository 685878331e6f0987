/*
 * ABP module for shared domain types; its one dependency is localization.
 */
using Volo.Abp.Localization;
using Volo.Abp.Modularity;

namespace Melteria.Ris;

[DependsOn(typeof(AbpLocalizationModule))]
public class RisDomainSharedModule : AbpModule
{
}
