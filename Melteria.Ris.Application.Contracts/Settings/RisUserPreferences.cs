using Volo.Abp.Application.Services;

namespace Melteria.Ris.Settings;

/// <summary>
/// A user's RIS preferences, by name.
/// </summary>
public class RisUserPreferencesDto : Dictionary<string, string>
{
}

/// <summary>
/// Published when a user saves their preferences, for the services that keep them.
/// </summary>
public class RisUserPreferencesUpdatedEto
{
    public Guid UserId { get; set; }

    public RisUserPreferencesDto Preferences { get; set; }
}

public interface ISettingsAppService : IApplicationService
{
    Task SetRisUserPreferencesAsync(RisUserPreferencesDto input);
}
