/*
 * Local event payload naming an order and the service it concerns.
 */
using System;

namespace Melteria.Ris.LocalEventArgs;

public class OrderServiceCancelledLocalEto : RisLocalEto
{
    public Guid OrderId { get; set; }

    public Guid OrderServiceId { get; set; }
}
