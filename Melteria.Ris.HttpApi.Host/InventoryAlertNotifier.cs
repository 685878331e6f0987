/*
 * Builds one notification from the low-stock and expiring-lot lists. Each list supplies a count
 * and a semicolon-joined summary, all four as placeholders of a single NotificationData dispatched
 * under the name "Ris.Inventory.AlertDigest".
 */
using System.Globalization;
using Dignite.Abp.Notifications;
using Melteria.Inventory.Alerts;

namespace Melteria.Ris.Notifications;

/// <summary>
/// Sends the inventory-alert digest as one notification.
/// </summary>
public class InventoryAlertNotifier : IInventoryAlertNotifier
{
    private readonly INotificationDispatchService _notificationDispatchService;

    public InventoryAlertNotifier(INotificationDispatchService notificationDispatchService)
    {
        _notificationDispatchService = notificationDispatchService;
    }

    public Task NotifyAsync(List<LowStockAlertDto> lowStock, List<ExpiringLotAlertDto> expiring)
    {
        // Counts use the invariant culture. Empty lists still send a digest, with count 0 and an
        // empty summary. Example: OnHand 3 with ReorderLevel 10 reads "ProductName (3/10)", and
        // expiry dates are written as yyyy-MM-dd.
        var data = new NotificationData()
            .WithPlaceholder("LowStockCount", lowStock.Count.ToString(CultureInfo.InvariantCulture))
            .WithPlaceholder("ExpiringCount", expiring.Count.ToString(CultureInfo.InvariantCulture))
            .WithPlaceholder("LowStock", string.Join("; ", lowStock.Select(x => $"{x.ProductName} ({x.OnHand}/{x.ReorderLevel})")))
            .WithPlaceholder("Expiring", string.Join("; ", expiring.Select(x => $"{x.ProductName} lot {x.LotNumber} ({x.Quantity}) on {x.ExpiryDate:yyyy-MM-dd}")));
        return _notificationDispatchService.DispatchAsync("Ris.Inventory.AlertDigest", data);
    }
}
