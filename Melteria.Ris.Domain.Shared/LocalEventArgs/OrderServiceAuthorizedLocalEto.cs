/*
 * Local event payload naming an order and one of its services.
 */
using System;

namespace Melteria.Ris.LocalEventArgs;

public class OrderServiceAuthorizedLocalEto : RisLocalEto
{
    public Guid OrderId { get; set; }

    public Guid OrderServiceId { get; set; }
}
