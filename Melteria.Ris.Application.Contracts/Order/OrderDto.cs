/*
 * Immutable read models for orders: full order details, an invoice summary, a per-service
 * directory row and a log entry. As positional records they compare by value, and their
 * constructor parameter order is the contract, so reordering fields breaks every call that builds
 * them positionally.
 */
using Melteria.Masterdata.Enums;
using Melteria.Ris.Enums;
using Melteria.Ris.Shared;

namespace Melteria.Ris.Order;

public record OrderDto(
    Guid Id,
    string Code,
    DateTime OrderDate,
    OrderValueObjectWithCodeDto Patient,
    bool VipPatient,
    OrderValueObjectDto ReferringPhysician,
    string Diagnosis,
    string Comments,
    string ClinicalNotes,
    bool PendingApproval,
    bool UrgentRequest,
    bool SkipSMS,
    bool FullyPaid,
    decimal RemainingAmount,
    OrderPaymentStatusEnum PaymentStatus,
    PatientClassEnum PatientClass,
    PriorityEnum Priority,
    OrderStatusEnum Status,
    List<OrderServiceValueObjectDto> Services,
    CancellationReasonDto CancellationReason,
    List<OrderValueObjectDto> AttachedFiles,
    List<OrderValueObjectDto> MedicalAttachedFiles,
    List<OrderProviderDocumentDto> ProviderDocuments,
    List<OrderProviderExtraInputDto> ProviderExtraInputs);

/// <summary>
/// Holds totals only, not service lines: discount, sales, net and patient share.
/// </summary>
public record OrderInvoiceDto(
    Guid Id,
    string Code,
    DateTime OrderDate,
    OrderValueObjectWithCodeDto Patient,
    decimal TotalDiscount,
    decimal OrderTotalSales,
    decimal OrderNetTotal,
    decimal OrderPatientTotalAmount,
    PriorityEnum Priority,
    OrderStatusEnum Status);

/// <summary>
/// One row per ordered service, carrying the OrderId and OrderCode it belongs to plus the room,
/// modality and status of that service.
/// </summary>
public record OrderServiceDirDto(
    Guid Id,
    Guid OrderId,
    string OrderCode,
    string BranchName,
    string RoomName,
    string ModalityName,
    string ServiceName,
    string ProviderName,
    string CoveragePlanName,
    string PatientName,
    string PatientCode,
    bool IsVip,
    bool FullPaid,
    DateTime CreationTime,
    DateTime? ServiceDate,
    bool ShowOnWorklist,
    bool SuspendJobOrder,
    OrderServiceStatusEnum Status,
    DateTime? StartDate,
    DateTime? EndDate);

/// <summary>
/// UserId is nullable, so an entry may have no user.
/// </summary>
public record OrderLogDto(
    Guid OrderId,
    Guid? UserId,
    string UserName,
    string FullName,
    OrderActionType Action,
    string ActionDescription,
    DateTime CreationTime);
