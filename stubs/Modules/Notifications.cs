// Stand-in for the Dignite.Abp.Notifications module: a dispatched notification is written to the
// log with its name, recipient and placeholders instead of being sent.
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Dignite.Abp.Notifications
{
    public enum UserReferenceType
    {
        NotificationSubscriberUser,
        NotificationSubscriberRole
    }

    public static class UserReferenceTypeMapping
    {
        public static string GetPropertyName(UserReferenceType type) => type switch
        {
            UserReferenceType.NotificationSubscriberUser => "SubscriberUserId",
            _ => "SubscriberRoleName"
        };
    }

    public class NotificationData
    {
        public Dictionary<string, object> Properties { get; } = new();

        public Dictionary<string, string> Placeholders { get; } = new();

        public NotificationData WithPlaceholder(string name, string value)
        {
            Placeholders[name] = value;
            return this;
        }
    }

    public interface INotificationDispatchService
    {
        Task DispatchAsync(string notificationName, NotificationData data);
    }

    public class NotificationDispatchService : INotificationDispatchService, ITransientDependency
    {
        private readonly ILogger<NotificationDispatchService> _logger;

        public NotificationDispatchService(ILogger<NotificationDispatchService> logger)
        {
            _logger = logger;
        }

        public Task DispatchAsync(string notificationName, NotificationData data)
        {
            data.Properties.TryGetValue(UserReferenceTypeMapping.GetPropertyName(UserReferenceType.NotificationSubscriberUser), out var recipient);
            _logger.LogInformation("Notification {NotificationName} to {Recipient}: {Placeholders} {Properties}",
                notificationName, recipient, JsonSerializer.Serialize(data.Placeholders), JsonSerializer.Serialize(data.Properties));
            return Task.CompletedTask;
        }
    }

    public class DigniteAbpNotificationsModule : AbpModule
    {
    }
}
