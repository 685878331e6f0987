/*
 * Local event payload raised by OrderEntity.Cancel with the cancelled order's id.
 */
using System;

namespace Melteria.Ris.LocalEventArgs;

public class OrderCancelledLocalEto : RisLocalEto
{
    public Guid OrderId { get; set; }
}
