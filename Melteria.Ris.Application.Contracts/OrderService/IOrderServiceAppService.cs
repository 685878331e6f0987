/*
 * Contract for single ordered services and the worklist: reading and listing them, status,
 * priority, authorization and physician changes, procedure start, end and reset, delivery, report
 * download and sending to the patient portal. Worklist items are looked up by order service id
 * together with study UID and accession number, the same trio that DliverWorkListDirDto and
 * SendToPatientPortalDto carry.
 */
using Melteria.Ris.Enums;
using Melteria.Ris.Shared;
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Melteria.Ris.OrderService;

public interface IOrderServiceAppService : IApplicationService
{
    Task<ResultDto<OrderServiceDto>> GetAsync(Guid id);

    Task<ResultDto<string>> GetOrderServiceCommentAsync(Guid id);

    Task<ResultDto<List<Guid>>> GetOrderCoveragePlanIdsAsync(Guid orderId);

    Task GetOrderServicesWithDetailsAsync();

    Task<ResultDto<List<Guid>>> GetOrderProvidersIdsAsync(Guid orderId);

    Task<ResultDto<PagedResultDto<OrderServiceDto>>> GetListAsync(OrderServiceGetListDto input);

    Task<ResultDto<PagedResultDto<WorkListDirDto>>> GetWorkListListAsync(WorkListGetListDto input);

    Task<ResultDto<WorkListDirDto>> GetWorkListAsync(Guid orderServiceId, string studyUid, string accessionNumber);

    Task<ResultDto> DeliverWorkListAsync(DliverWorkListDirDto input);

    Task<IRemoteStreamContent> ExportWorkListDirAsync(WorkListGetListDto input);

    Task<ResultDto<List<CreateOrderServiceDto>>> GetOrderServicesAsync(Guid orderId);

    Task<ResultDto<OrderServiceDto>> CreateAsync(CreateOrderServiceDto input);

    Task<ResultDto<OrderServiceDto>> UpdateAsync(Guid id, UpdateOrderServiceDto input);

    Task<ResultDto> ChangeStatusAsync(Guid id, OrderServiceStatusEnum status);

    Task<ResultDto<OrderServiceDto>> CancelAsync(Guid id, CancellationReasonDto reason);

    Task<ResultDto> AssignPerformingPhysicianAsync(AssignPerformingPhysicianDto assignPerformingPhysicianDto);

    /// <summary>
    /// Takes a plain bool for the Stat flag rather than a PriorityEnum.
    /// </summary>
    Task<ResultDto> ChangePriorityAsync(Guid id, bool stat);

    Task<ResultDto> AuthorizeAsync(Guid id);

    Task<ResultDto<bool>> UpdateOrderServiceCommentAsync(Guid id, string newComment);

    /// <summary>
    /// Start, end and reset take only the id and return a bool inside ResultDto, so no date is
    /// passed in.
    /// </summary>
    Task<ResultDto<bool>> UpdateOrderServiceStartProcedureAsync(Guid id);

    Task<ResultDto<bool>> UpdateOrderServiceEndProcedureAsync(Guid id);

    Task<ResultDto<bool>> UpdateOrderServiceResetProcedureAsync(Guid id);

    /// <summary>
    /// Takes a file path string and a patient name rather than an id.
    /// </summary>
    Task<IRemoteStreamContent> DownloadReportAsync(string reportFilePath, string patientName);

    Task<ResultDto> SendToPatientPortalAsync(SendToPatientPortalDto input);
}
