/*
 * Two worklist messages: one cancels an order service's worklist entry, identified by its DICOM
 * ids, accession number and study UID; the other asks for a study to be sent to the patient
 * portal.
 */
using Melteria.Shared.Common;

namespace Melteria.Ris.DistributedEventArgs;

public class OrderServiceWorklistCancelledDistributedEventEto
{
    public Guid? TenantId { get; set; }

    public CustomCurrentUser CurrentUser { get; set; }

    public string DicomStudyId { get; set; }

    public string DicomPatientId { get; set; }

    public Guid OrderServiceId { get; set; }

    public string AccessionNumber { get; set; }

    public Guid StudyUid { get; set; }
}

public class SendWorklistToPatientPortalDistributedEventEto
{
    public Guid? TenantId { get; set; }

    public CurrentUserEto CurrentUser { get; set; }

    public Guid OrderServiceId { get; set; }

    public string AccessionNumber { get; set; }

    public string StudyUid { get; set; }
}
