namespace Melteria.Ris.DistributedEventArgs;

/// <summary>Asks for an approval request for an order service that needs pre-authorisation.</summary>
public class OrderPreAuthApprovalRequestedEto
{
    public Guid? TenantId { get; set; }

    public CurrentUserEto CurrentUser { get; set; }

    public Guid OrderId { get; set; }

    public Guid OrderServiceId { get; set; }
}

public class MedicalAttachedFileDto
{
    public Guid FileId { get; set; }

    public string FileName { get; set; }
}

/// <summary>Published per worklist item when an order's medical attachments change.</summary>
public class OrderMedicalAttachmentsUpdatedDistributedEventEto
{
    public Guid? TenantId { get; set; }

    public CurrentUserEto CurrentUser { get; set; }

    public Guid OrderId { get; set; }

    public string OrderCode { get; set; }

    public string AccessionNumber { get; set; }

    public string StudyUid { get; set; }

    public List<MedicalAttachedFileDto> MedicalAttachedFiles { get; set; }
}

public class OrderVisitInfoUpdatedDistributedEventEto
{
    public Guid? TenantId { get; set; }

    public CurrentUserEto CurrentUser { get; set; }

    public Guid OrderId { get; set; }

    public string OrderCode { get; set; }

    public string Comments { get; set; }

    public string[] Diagnosis { get; set; } = Array.Empty<string>();

    public string ClinicalNotes { get; set; }

    public Melteria.Ris.Enums.PriorityEnum Priority { get; set; }

    public string ReferringPhysicianName { get; set; }
}
