// Stand-ins for the module classes of the maker's sibling modules that the RIS depends on; their
// services live in the files beside this one.
using Volo.Abp.Modularity;

namespace Melteria.CallCenter
{
    public class CallCenterApplicationModule : AbpModule
    {
    }
}

namespace Melteria.Invoicing
{
    public class InvoicingApplicationModule : AbpModule
    {
    }
}
