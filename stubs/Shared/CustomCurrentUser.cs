// Stand-in for the maker's shared module (Melteria.Shared and its Masterdata extensions): the
// snapshot of the calling user that events carry across handlers and services.
using Volo.Abp.Users;

namespace Melteria.Shared.Common
{
    public class CustomCurrentUser
    {
        public Guid? Id { get; set; }

        public string UserName { get; set; }

        public string Name { get; set; }

        public Guid? TenantId { get; set; }
    }
}

namespace Melteria.Masterdata.Extensions
{
    using Melteria.Shared.Common;

    public static class CurrentUserExtensions
    {
        public static CustomCurrentUser ToCustomCurrentUser(this ICurrentUser currentUser)
        {
            return new CustomCurrentUser
            {
                Id = currentUser.Id,
                UserName = currentUser.UserName,
                Name = currentUser.Name,
                TenantId = currentUser.TenantId
            };
        }
    }
}
