/*
 * Raised by OrderEntity.UpdateMedicalAttachedFiles, carrying the order whose medical attachments
 * changed.
 */
using System;

namespace Melteria.Ris.LocalEventArgs;

public class OrderMedicalAttachmentsUpdatedLocalEto : RisLocalEto
{
    public Guid OrderId { get; set; }
}
