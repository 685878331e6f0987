/*
 * Value objects embedded in orders: id-and-name references, an ordered-service snapshot with
 * branch, room, modality and service names, attachment lists and provider documents. The records
 * compare by value; OrderProviderExtraInputDto is a mutable class instead, with a nullable Id.
 */
namespace Melteria.Ris.Order;

public record OrderValueObjectDto(Guid Id, string Name);

public record OrderValueObjectWithCodeDto(Guid Id, string Name, string Code);

public record OrderServiceValueObjectDto(
    Guid OrderId,
    Guid OrderServiceId,
    Guid BranchId,
    string BranchName,
    Guid RoomId,
    string RoomName,
    Guid ModalityId,
    string ModalityName,
    Guid ServiceId,
    string ServiceName,
    string ProviderName,
    Guid? ReservationId);

public record OrderAttachmentsDto(List<OrderValueObjectDto> AttachedFiles, List<OrderValueObjectDto> MedicalAttachedFiles);

public record OrderProviderDocumentDto(
    Guid CoveragePlanId,
    string CoveragePlanName,
    string Text,
    string Description,
    Guid DocumentId,
    bool Required,
    bool Checked,
    Guid? UploadedDocumentId,
    string UploadedDocumentName);

public class OrderProviderExtraInputDto
{
    public Guid? Id { get; set; }

    public int ExtraInputId { get; set; }

    public Guid ProviderId { get; set; }

    public string ProviderName { get; set; }

    public string FieldName { get; set; }

    public string FieldType { get; set; }

    public bool IsHidden { get; set; }

    /// <summary>
    /// SelectedOptionId and SelectedOptionValue are both present, so an option travels as both its
    /// id and its text.
    /// </summary>
    public int? SelectedOptionId { get; set; }

    public string SelectedOptionValue { get; set; }
}
