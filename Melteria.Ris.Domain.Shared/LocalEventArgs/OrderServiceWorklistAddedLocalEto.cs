/*
 * Local event payload for an order service added to the worklist, with its accession number,
 * optional study uid, DICOM ids, laterality and a ShowOnWorklist flag.
 */
using System;
using Melteria.Ris.Enums;

namespace Melteria.Ris.LocalEventArgs;

public class OrderServiceWorklistAddedLocalEto : RisLocalEto
{
    public Guid OrderId { get; set; }

    public Guid OrderServiceId { get; set; }

    public string AccessionNumber { get; set; }

    public Guid? StudyUid { get; set; }

    public string DicomStudyId { get; set; }

    public string DicomPatientId { get; set; }

    public LateralityEnum Laterality { get; set; }

    public bool ShowOnWorklist { get; set; }
}
