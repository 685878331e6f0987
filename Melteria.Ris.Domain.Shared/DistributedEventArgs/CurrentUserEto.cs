using Volo.Abp.Users;

namespace Melteria.Ris.DistributedEventArgs;

/// <summary>
/// The user an event was raised by. It lives beside the local ETOs because they carry it into
/// the distributed ones.
/// </summary>
public record CurrentUserEto(Guid Id, string UserName);

public static class CurrentUserEtoExtensions
{
    /// <summary>An anonymous caller gives an empty id.</summary>
    public static CurrentUserEto ToCustomCurrentUser(this ICurrentUser currentUser)
    {
        return new CurrentUserEto(currentUser.Id ?? Guid.Empty, currentUser.UserName);
    }
}
