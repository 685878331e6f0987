/*
 * Turns a request to save the caller's RIS preferences into a distributed event instead of storing
 * them here: the service stamps the current user's id onto the event, publishes it and then logs
 * the publish.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application.Services;
using Volo.Abp.EventBus.Distributed;

namespace Melteria.Ris.Settings;


public class SettingsAppService : ApplicationService, ISettingsAppService
{
    private readonly IDistributedEventBus DistributedEventBus;

    public SettingsAppService(IDistributedEventBus distributedEventBus)
    {
        DistributedEventBus = distributedEventBus;
    }

    public async Task SetRisUserPreferencesAsync(RisUserPreferencesDto input)
    {
        // An anonymous caller has no Id, so the event goes out with Guid.Empty as UserId.
        var eventData = new RisUserPreferencesUpdatedEto
        {
            UserId = CurrentUser.Id ?? Guid.Empty,
            Preferences = input
        };

        await DistributedEventBus.PublishAsync(eventData, true, true);
        Logger.LogInformation("RisUserPreferencesUpdated Published by Service : {service}, Method : {method}", nameof(SettingsAppService), nameof(SetRisUserPreferencesAsync));
    }
}
