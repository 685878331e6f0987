using System.Collections.Generic;
using System.Threading.Tasks;
using Melteria.Inventory.Alerts;

namespace Melteria.Ris.Notifications
{
    /// <summary>
    /// Delivers the inventory-alert digest (low stock and expiring lots).
    /// Implementations are registered by the host.
    /// </summary>
    public interface IInventoryAlertNotifier
    {
        /// <summary>
        /// Both lists are delivered together in one call as a single digest.
        /// </summary>
        Task NotifyAsync(
            List<LowStockAlertDto> lowStock,
            List<ExpiringLotAlertDto> expiring);
    }
}
