/*
 * Local event payload raised by OrderEntity.MarkDeleted, carrying the order id.
 */
using System;

namespace Melteria.Ris.LocalEventArgs;

public class OrderDeletedLocalEto : RisLocalEto
{
    public Guid OrderId { get; set; }
}
