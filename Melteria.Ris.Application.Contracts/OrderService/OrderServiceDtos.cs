/*
 * Read models and requests for single ordered services and worklist rows. OrderServiceDto and
 * WorkListDirDto are positional records, so their parameter order is part of the contract; the
 * request classes are mutable and filter lists through ABP paging and sorting. WorkListDirDto
 * joins order, patient, study, delivery and assignment data into one row.
 */
using Melteria.DistributedEventArgs;
using Melteria.Ris.Enums;
using Melteria.Ris.Shared;
using Volo.Abp.Application.Dtos;

namespace Melteria.Ris.OrderService;

/// <summary>
/// Holds both CoveragePlanId and CoveragePlanServiceId, and refund data as a flag plus a
/// percentage.
/// </summary>
public record OrderServiceDto(
    Guid Id,
    Guid OrderId,
    string OrderCode,
    Guid? ReservationId,
    Guid BranchId,
    string BranchName,
    Guid RoomId,
    string RoomName,
    Guid ModalityId,
    string ModalityName,
    Guid ProviderId,
    string ProviderName,
    Guid CoveragePlanId,
    string CoveragePlanName,
    Guid CoveragePlanServiceId,
    Guid ServiceId,
    string ServiceName,
    Guid? ParentServiceId,
    string ServiceComment,
    bool PreAuthorization,
    bool Stat,
    bool IsAuthorized,
    int Quantity,
    bool RequiredPerformingPhysician,
    OrderServiceStatusEnum OrderServiceStatus,
    Guid? PerformingPhysicianId,
    string PerformingPhysicianName,
    CancellationReasonDto CancellationReason,
    int TimeConsumed,
    bool Refundable,
    decimal RefundablePercentage);

/// <summary>
/// StudyUid is a string here and StudyStatus is nullable; up to three assigned users are held in
/// separate nullable ids next to IsAssigned.
/// </summary>
public record WorkListDirDto(
    Guid OrderServiceId,
    string StudyUid,
    string AccessionNumber,
    string OrderCode,
    string BranchName,
    string RoomName,
    string ModalityName,
    string ServiceName,
    string ProviderName,
    string CoveragePlanName,
    string PatientName,
    string PatientCode,
    string ReferringPhysicianName,
    OrderServiceStatusEnum Status,
    LateralityEnum Laterality,
    bool FullPaid,
    bool DeliveredPrintedFilms,
    bool DeliveredReport,
    bool DeliveredCD,
    StudyStatus? StudyStatus,
    DateTime? StartDateTime,
    DateTime? EndDateTime,
    string DeliveredTo,
    string Comment,
    string ReportFilePath,
    bool IsAssigned,
    Guid? AssignedUserId,
    Guid? SecondAssignedUserId,
    Guid? ThirdAssignedUserId,
    bool IsSuspended,
    string PerformingPhysicianName);

public class OrderServiceGetListDto : PagedAndSortedResultRequestDto
{
    public Guid? OrderId { get; set; }

    public string OrderCode { get; set; }

    public string ProviderName { get; set; }

    public string CoveragePlanName { get; set; }

    public string ServiceName { get; set; }

    public bool? Stat { get; set; }

    public OrderServiceStatusEnum? OrderServiceStatus { get; set; }

    public string PerformingPhysicianName { get; set; }
}

public class WorkListGetListDto : PagedAndSortedResultRequestDto
{
    public Guid? PatientId { get; set; }

    /// <summary>Patients found by a mobile number search; null applies no such filter.</summary>
    public List<Guid> MobileNumberPatientIds { get; set; }

    public Guid? RoomId { get; set; }

    public Guid? BranchId { get; set; }

    public Guid? ModalityId { get; set; }

    public string OrderCode { get; set; }

    public string PatientCode { get; set; }

    public string PatientName { get; set; }

    /// <summary>
    /// ServiceDateFrom and ServiceDateTo filter by service date, while OrderGetListDto filters by
    /// order date.
    /// </summary>
    public DateTime? ServiceDateFrom { get; set; }

    public DateTime? ServiceDateTo { get; set; }

    public OrderServiceStatusEnum? Status { get; set; }

    public Guid? ServiceId { get; set; }

    public Guid? ProviderId { get; set; }

    public Guid? CoveragePlanId { get; set; }

    public StudyStatus? StudyStatus { get; set; }
}

/// <summary>
/// The same order service id, study UID and accession number that GetWorkListAsync takes identify
/// the item; the three delivery flags are set independently.
/// </summary>
public class DliverWorkListDirDto
{
    public Guid OrderServiceId { get; set; }

    public string StudyUid { get; set; }

    public string AccessionNumber { get; set; }

    public bool DeliveredPrintedFilms { get; set; }

    public bool DeliveredReport { get; set; }

    public bool DeliveredCD { get; set; }

    public string DeliveredTo { get; set; }

    public string Comment { get; set; }
}

public class UpdateOrderServiceDto
{
    public string ServiceComment { get; set; }

    public bool Stat { get; set; }

    /// <summary>
    /// Quantity defaults to 1 when omitted; no lower bound is enforced here.
    /// </summary>
    public int Quantity { get; set; } = 1;

    /// <summary>
    /// PerformingPhysicianId and PerformingPhysicianName travel together, and this type does not
    /// check that they match.
    /// </summary>
    public Guid? PerformingPhysicianId { get; set; }

    public string PerformingPhysicianName { get; set; }

    public DateTime? StartProcedureDate { get; set; }

    public DateTime? EndProcedureDate { get; set; }
}

public class AssignPerformingPhysicianDto
{
    public Guid OrderServiceId { get; set; }

    public Guid PerformingPhysicianId { get; set; }

    public string PerformingPhysicianName { get; set; }

    /// <summary>
    /// Carries the same override confirmation flag as the order creation and service-add requests.
    /// </summary>
    public bool ConfirmScheduleOverride { get; set; }
}

/// <summary>
/// Holds the same three identifiers as SendWorklistToPatientPortalDistributedEventEto, without its
/// tenant and user.
/// </summary>
public class SendToPatientPortalDto
{
    public Guid OrderServiceId { get; set; }

    public string AccessionNumber { get; set; }

    public string StudyUid { get; set; }
}
