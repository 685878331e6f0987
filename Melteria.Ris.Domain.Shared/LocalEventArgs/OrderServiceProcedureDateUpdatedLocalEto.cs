/*
 * Local event payload for one order service's procedure dates; either date may be null.
 */
using System;

namespace Melteria.Ris.LocalEventArgs;

public class OrderServiceProcedureDateUpdatedLocalEto : RisLocalEto
{
    public Guid OrderId { get; set; }

    public Guid OrderServiceId { get; set; }

    public DateTime? StartProcedureDate { get; set; }

    public DateTime? EndProcedureDate { get; set; }
}
