/*
 * Local event payload raised by OrderEntity.Create with the new order's id.
 */
using System;

namespace Melteria.Ris.LocalEventArgs;

public class OrderCreatedLocalEto : RisLocalEto
{
    public Guid OrderId { get; set; }
}
