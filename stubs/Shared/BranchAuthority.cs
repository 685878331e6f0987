// Stand-in for the maker's branch authority package (AbpExt.BranchAuthority.Abstractions): the
// branch the current user acts for, read from the X-Branch-Id request header, else the user's
// "branchid" claim; its name from the seed's branches.
using Melteria.Masterdata.Branch;
using Melteria.Stubs;
using Microsoft.AspNetCore.Http;
using Volo.Abp.Users;
using Volo.Abp.DependencyInjection;

namespace AbpExt.BranchAuthority.Abstractions
{
    public interface ICurrentAuthorityBranch
    {
        Guid? Id { get; }
        string? Name { get; }
    }

    public class CurrentAuthorityBranch : ICurrentAuthorityBranch, ITransientDependency
    {
        private readonly IServiceProvider _serviceProvider;

        public CurrentAuthorityBranch(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public Guid? Id
        {
            get
            {
                var http = ((IHttpContextAccessor)_serviceProvider.GetService(typeof(IHttpContextAccessor)))?.HttpContext;
                var value = http?.Request.Headers["X-Branch-Id"].FirstOrDefault()
                            ?? http?.User.FindFirst("branchid")?.Value
                            ?? ((ICurrentUser)_serviceProvider.GetService(typeof(ICurrentUser)))?.FindClaim("branchid")?.Value;
                return Guid.TryParse(value, out var id) ? id : null;
            }
        }

        public string? Name
        {
            get
            {
                var id = Id;
                if (!id.HasValue)
                    return null;
                var store = (SeedStore)_serviceProvider.GetService(typeof(SeedStore));
                return store?.List<BranchDto>("branches").FirstOrDefault(b => b.Id == id.Value)?.Name;
            }
        }
    }
}
