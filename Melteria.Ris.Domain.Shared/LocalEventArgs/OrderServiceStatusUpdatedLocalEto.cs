/*
 * Local event payload for an order service's status change, carrying both the previous and the new
 * status.
 */
using System;
using Melteria.Ris.Enums;

namespace Melteria.Ris.LocalEventArgs;

public class OrderServiceStatusUpdatedLocalEto : RisLocalEto
{
    public Guid OrderId { get; set; }

    public Guid OrderServiceId { get; set; }

    public OrderServiceStatusEnum PreviousStatus { get; set; }

    public OrderServiceStatusEnum NewStatus { get; set; }
}
