/*
 * Request shapes for creating orders, adding services to an existing order, updating visit info or
 * service data, and filtering order lists and logs. Collection members without an initializer are
 * null when the caller leaves them out, while Services and Payments always start as empty lists.
 * Both creation and service-add requests carry ConfirmScheduleOverride, the same flag
 * AssignPerformingPhysicianDto carries.
 */
using Melteria.Masterdata.Enums;
using Melteria.Ris.Enums;
using Melteria.Ris.OrderService;
using Volo.Abp.Application.Dtos;

namespace Melteria.Ris.Order;

public class CreateUpdateOrderDto
{
    public OrderValueObjectWithCodeDto Patient { get; set; }

    public bool VipPatient { get; set; }

    public OrderValueObjectDto ReferringPhysician { get; set; }

    public DateTime OrderDate { get; set; }

    public PriorityEnum Priority { get; set; }

    public PatientClassEnum PatientClass { get; set; }

    public bool PendingApproval { get; set; }

    public bool UrgentRequest { get; set; }

    public bool SkipSMS { get; set; }

    public string Diagnosis { get; set; }

    public string Comments { get; set; }

    public string ClinicalNotes { get; set; }

    /// <summary>
    /// AttachedFiles, MedicalAttachedFiles and the provider collections have no initializer, so a
    /// request that omits them arrives with null, not an empty collection.
    /// </summary>
    public ICollection<OrderValueObjectDto> AttachedFiles { get; set; }

    public ICollection<OrderValueObjectDto> MedicalAttachedFiles { get; set; }

    public ICollection<OrderProviderDocumentDto> OrderProviderDocuments { get; set; }

    public ICollection<OrderProviderExtraInputDto> OrderProviderExtraInput { get; set; }

    public ICollection<CreateOrderServiceDto> Services { get; set; } = new List<CreateOrderServiceDto>();

    /// <summary>Order-level discount amount; zero means none.</summary>
    public decimal ExtraDiscount { get; set; }

    public List<OrderPaymentsDto> Payments { get; set; } = new();

    public bool ConfirmScheduleOverride { get; set; }
}

public class AddOrderServiceDto
{
    public bool PendingApproval { get; set; }

    public bool UrgentRequest { get; set; }

    public bool SkipSMS { get; set; }

    public ICollection<OrderProviderExtraInputDto> OrderProviderExtraInput { get; set; }

    public ICollection<OrderProviderDocumentDto> OrderProviderDocuments { get; set; }

    public ICollection<CreateOrderServiceDto> Services { get; set; } = new List<CreateOrderServiceDto>();

    /// <summary>
    /// Adding services carries an OrderMoneyDto rather than the Payments list used at creation.
    /// </summary>
    public OrderMoneyDto OrderMoney { get; set; }

    public bool ConfirmScheduleOverride { get; set; }
}

public class UpdateOrderServiceDataDto
{
    public ICollection<OrderProviderDocumentDto> OrderProviderDocuments { get; set; }

    public bool PendingApproval { get; set; }

    public bool UrgentRequest { get; set; }

    public bool SkipSMS { get; set; }
}

/// <summary>
/// Diagnosis is one string here, while OrderVisitInfoUpdatedDistributedEventEto carries it as a
/// string array, and the referring physician is an id-and-name pair here but only a name there.
/// </summary>
public class UpdateOrderVisitInfoDto
{
    public PriorityEnum Priority { get; set; }

    public PatientClassEnum PatientClass { get; set; }

    public string Diagnosis { get; set; }

    public string Comments { get; set; }

    public string ClinicalNotes { get; set; }

    public OrderValueObjectDto ReferringPhysician { get; set; }
}

/// <summary>
/// Inherits SkipCount, MaxResultCount and Sorting from ABP; every added filter is nullable or a
/// string, so an empty request leaves each one unset.
/// </summary>
public class OrderGetListDto : PagedAndSortedResultRequestDto
{
    public Guid? PatientId { get; set; }

    public Guid? ReferringPhysicianId { get; set; }

    public Guid? RoomId { get; set; }

    public Guid? ModalityId { get; set; }

    public Guid? BranchId { get; set; }

    public string OrderCode { get; set; }

    public string PatientCode { get; set; }

    public string PatientName { get; set; }

    /// <summary>
    /// OrderDateFrom and OrderDateTo are independent nullable bounds, so either can be left unset.
    /// </summary>
    public DateTime? OrderDateFrom { get; set; }

    public DateTime? OrderDateTo { get; set; }

    public OrderStatusEnum? Status { get; set; }

    public PriorityEnum? Priority { get; set; }

    public Guid? ServiceId { get; set; }

    public Guid? ProviderId { get; set; }

    public Guid? CoveragePlanId { get; set; }

    /// <summary>Zero is read as "no filter".</summary>
    public int? ExtraInputId { get; set; }

    /// <summary>Zero is read as "no filter".</summary>
    public int? DDLOptionId { get; set; }
}

public class GetOrderLogListDto : PagedAndSortedResultRequestDto
{
    public Guid OrderId { get; set; }
}
