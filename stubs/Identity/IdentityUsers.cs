// Stand-in for the identity service's integration API (ABP Identity module, namespace
// Volo.Abp.Identity.Integration): finds users by user name in the in-memory seed
// ("identityUsers"); patients sign in with their patient code as user name.
using Melteria.Stubs;
using Volo.Abp.Application.Services;
using Volo.Abp.Users;

namespace Volo.Abp.Users
{
    public class UserData
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public bool IsActive { get; set; } = true;
    }
}

namespace Volo.Abp.Identity.Integration
{
    public interface IIdentityUserIntegrationService : IApplicationService
    {
        Task<UserData> FindByUserNameAsync(string userName);
    }

    public class IdentityUserIntegrationService : ApplicationService, IIdentityUserIntegrationService
    {
        private readonly SeedStore _store;

        public IdentityUserIntegrationService(SeedStore store)
        {
            _store = store;
        }

        /// <summary>
        /// The active user whose user name matches, ignoring case; null when there is none.
        /// </summary>
        public Task<UserData> FindByUserNameAsync(string userName)
        {
            return Task.FromResult(_store.List<UserData>("identityUsers")
                .FirstOrDefault(u => u.IsActive && string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
