/*
 * Raised by OrderEntity when services, attachments or service data change.
 */
using System;

namespace Melteria.Ris.LocalEventArgs;

public class OrderUpdatedLocalEto : RisLocalEto
{
    public Guid OrderId { get; set; }
}
