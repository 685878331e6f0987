/*
 * Message contracts sent across services when an order item enters the worklist or an order's
 * visit details change. Each carries TenantId and the acting user beside its payload. The worklist
 * message is wide: patient, physician, study, DICOM and delivery flags all travel inside it, so
 * the receiver gets them in one message.
 */
using Melteria.Masterdata.Enums;
using Melteria.Ris.Enums;
using Melteria.Shared.Common;

namespace Melteria.Ris.DistributedEventArgs;

/// <summary>A worklist item for the modality and the PACS side.</summary>
public class WorkListItemAddedDistributedEventEto
{
    /// <summary>
    /// Nullable TenantId; in ABP multi-tenancy null stands for the host side.
    /// </summary>
    public Guid? TenantId { get; set; }

    public CustomCurrentUser CurrentUser { get; set; }

    public string DicomStudyId { get; set; }

    public string DicomPatientId { get; set; }

    public DateTime StudyDate { get; set; }

    public Guid OrderId { get; set; }

    public string OrderCode { get; set; }

    public Guid OrderServiceId { get; set; }

    public string AccessionNumber { get; set; }

    public LateralityEnum Laterality { get; set; }

    /// <summary>
    /// StudyUid is a Guid here, while DicomStudyId and AccessionNumber are free strings.
    /// </summary>
    public Guid StudyUid { get; set; }

    public Guid Branch { get; set; }

    public string Comment { get; set; }

    /// <summary>
    /// Diagnosis starts as an empty list here, while the visit-info message carries it as a string
    /// array defaulting to Array.Empty, so the two messages differ in shape for the same data.
    /// </summary>
    public List<string> Diagnosis { get; set; } = new();

    public string ClinicalNotes { get; set; }

    public PriorityEnum Priority { get; set; }

    public int ImagesCount { get; set; }

    public string InsuranceCompanyName { get; set; }

    public bool IsWorkListItem { get; set; }

    public string MachineAeTitle { get; set; }

    public string Modality { get; set; }

    public string StudyDescription { get; set; }

    public int ExamDurationInMinutes { get; set; }

    public string ExamRoom { get; set; }

    public string PatientCode { get; set; }

    public string PatientTitle { get; set; }

    public string PatientName { get; set; }

    public string PatientEnglishFirstName { get; set; }

    public string PatientEnglishMiddleName { get; set; }

    public string PatientEnglishLastName { get; set; }

    public string PatientAge { get; set; }

    /// <summary>"M" or "F".</summary>
    public string PatientSex { get; set; }

    public string PatientIdentityNumber { get; set; }

    public string PatientEmail { get; set; }

    public string PatientMobile { get; set; }

    public Guid ReferringPhysicianId { get; set; }

    public string ReferringPhysicianName { get; set; }

    public bool Payed { get; set; }

    public bool ReadyForDelivery { get; set; }

    public bool NotificationAllowed { get; set; }

    public bool SendDicomToPortal { get; set; }

    public bool SendToPortal { get; set; }

    /// <summary>
    /// MedicalAttachedFiles has no initializer, so it is null unless the publisher fills it.
    /// </summary>
    public List<MedicalAttachedFileDto> MedicalAttachedFiles { get; set; }
}

public class OrderVisitInfoUpdatedDistributedEventEto
{
    public Guid? TenantId { get; set; }

    public CustomCurrentUser CurrentUser { get; set; }

    public Guid OrderId { get; set; }

    public string OrderCode { get; set; }

    public string Comments { get; set; }

    public string[] Diagnosis { get; set; } = Array.Empty<string>();

    public string ClinicalNotes { get; set; }

    public PriorityEnum Priority { get; set; }

    public string ReferringPhysicianName { get; set; }
}
