/*
 * Local event payload for an order service leaving the worklist; it names no order, just service
 * and study identifiers.
 */
using System;

namespace Melteria.Ris.LocalEventArgs;

public class OrderServiceWorklistCancelledLocalEto : RisLocalEto
{
    public Guid OrderServiceId { get; set; }

    public string AccessionNumber { get; set; }

    public Guid? StudyUid { get; set; }

    public string DicomStudyId { get; set; }

    public string DicomPatientId { get; set; }
}
