/*
 * Stores one history entry of an order and is only created through Create. Create assigns a new
 * random Guid as the id. Private setters keep every value fixed after that.
 */
using System;
using Melteria.Ris.Enums;
using Volo.Abp.Domain.Entities;

namespace Melteria.Ris.Order;

/// <summary>
/// One history entry of an order: who did what and when.
/// </summary>
public class OrderLog : Entity<Guid>
{
    public Guid OrderId { get; private set; }
    public Guid? CreatorId { get; private set; }
    public string UserName { get; private set; }
    public string FullName { get; private set; }
    public OrderActionType Action { get; private set; }
    public string ActionDescription { get; private set; }
    public DateTime CreationTime { get; private set; }

    private OrderLog()
    {
    }

    /// <summary>
    /// The creation time comes from the caller, not from a clock, so the entry keeps whatever
    /// moment the caller records. Null is allowed for the creator id.
    /// </summary>
    public static OrderLog Create(Guid orderId, Guid? creatorId, string userName, string fullName, OrderActionType action, string actionDescription, DateTime creationTime)
    {
        return new OrderLog
        {
            Id = Guid.NewGuid(),
            OrderId = orderId,
            CreatorId = creatorId,
            UserName = userName,
            FullName = fullName,
            Action = action,
            ActionDescription = actionDescription,
            CreationTime = creationTime
        };
    }
}
