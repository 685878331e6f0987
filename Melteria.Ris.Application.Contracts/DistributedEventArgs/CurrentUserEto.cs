namespace Melteria.Ris.DistributedEventArgs;

/// <summary>The user a distributed event was sent by.</summary>
public record CurrentUserEto(Guid Id, string UserName);
