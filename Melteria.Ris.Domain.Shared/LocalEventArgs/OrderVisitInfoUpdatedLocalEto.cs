/*
 * Raised by OrderEntity.UpdateVisitInfo, carrying the order id.
 */
using System;

namespace Melteria.Ris.LocalEventArgs;

public class OrderVisitInfoUpdatedLocalEto : RisLocalEto
{
    public Guid OrderId { get; set; }
}
