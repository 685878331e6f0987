using System;
using System.Threading.Tasks;

namespace Melteria.Ris.Notifications;

/// <summary>
/// Notifications on the OrderService approval outcome — approved, rejected
/// (with a reason), or suspended (with a comment).
/// </summary>
public interface IRisApprovalOutcomeNotifier
{
    /// <summary>
    /// Each outcome is keyed by the OrderService id, not by the order id.
    /// </summary>
    Task NotifyApprovedAsync(Guid orderServiceId);
    /// <summary>
    /// Rejection carries a reason; suspension below carries a comment.
    /// </summary>
    Task NotifyRejectedAsync(Guid orderServiceId, string reason);
    Task NotifySuspendedAsync(Guid orderServiceId, string comment);
}
