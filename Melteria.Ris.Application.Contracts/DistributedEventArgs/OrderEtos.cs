using Melteria.Shared.Common;
namespace Melteria.Ris.DistributedEventArgs;

/// <summary>Asks for an approval request for an order service that needs pre-authorisation.</summary>
public class OrderPreAuthApprovalRequestedEto
{
    public Guid? TenantId { get; set; }

    public CustomCurrentUser CurrentUser { get; set; }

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

    public CustomCurrentUser CurrentUser { get; set; }

    public Guid OrderId { get; set; }

    public string OrderCode { get; set; }

    public string AccessionNumber { get; set; }

    public string StudyUid { get; set; }

    public List<MedicalAttachedFileDto> MedicalAttachedFiles { get; set; }
}
