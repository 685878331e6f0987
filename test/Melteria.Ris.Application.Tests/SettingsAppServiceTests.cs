/*
 * Checks that saving user preferences through the settings service raises exactly one
 * preferences-updated event. The event must carry the calling user and the saved values, read from
 * the fixture's record of published events.
 */
using Melteria.Ris.Settings;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Melteria.Ris.RisScenario;

namespace Melteria.Ris;

public class SettingsAppServiceTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public SettingsAppServiceTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Saving_preferences_publishes_them_for_the_current_user()
    {
        // The lambda returns a throwaway true only because CallAsync needs a result type.
        await _fixture.CallAsync<ISettingsAppService, bool>(async s =>
        {
            await s.SetRisUserPreferencesAsync(new RisUserPreferencesDto { ["Theme"] = "Dark" });
            return true;
        });

        var eto = Assert.Single(_fixture.Services.GetRequiredService<PublishedEvents>().Of<RisUserPreferencesUpdatedEto>());
        // No user id is passed to CallAsync, so the test expects the call to run as Receptionist.
        Assert.Equal(Receptionist, eto.UserId);
        Assert.Equal("Dark", eto.Preferences["Theme"]);
    }
}
