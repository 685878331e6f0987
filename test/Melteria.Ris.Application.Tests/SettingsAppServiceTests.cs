using System.Security.Claims;
using Melteria.Ris.Settings;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Users;
using Xunit;

namespace Melteria.Ris;

public class SettingsAppServiceTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public SettingsAppServiceTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Saving_preferences_publishes_them_for_the_current_user_when_the_call_completes()
    {
        var userId = Guid.NewGuid();
        PreferencesRecorder.Received.Clear();
        using (CurrentUser.Change(new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, userId.ToString()) }, "Test"))))
        {
            await _fixture.WithUnitOfWorkAsync(async sp =>
            {
                await sp.GetRequiredService<ISettingsAppService>().SetRisUserPreferencesAsync(new RisUserPreferencesDto { ["Theme"] = "Dark" });
                Assert.Empty(PreferencesRecorder.Received);
                return true;
            });
        }

        var eto = Assert.Single(PreferencesRecorder.Received);
        Assert.Equal(userId, eto.UserId);
        Assert.Equal("Dark", eto.Preferences["Theme"]);
    }
}

public class PreferencesRecorder : IDistributedEventHandler<RisUserPreferencesUpdatedEto>, ITransientDependency
{
    public static readonly List<RisUserPreferencesUpdatedEto> Received = new();

    public Task HandleEventAsync(RisUserPreferencesUpdatedEto eventData)
    {
        Received.Add(eventData);
        return Task.CompletedTask;
    }
}
