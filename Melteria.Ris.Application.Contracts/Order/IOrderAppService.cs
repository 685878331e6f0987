/*
 * The order contract: creating and querying orders, cancelling them, editing visit info,
 * attachments and extra inputs, adding services, collecting money, reading transaction history and
 * logs, and exporting lists as file streams. Most calls reply in ResultDto, but a few return raw
 * values or a bare Task, so callers must not assume one wrapper.
 */
using Melteria.Ris.Enums;
using Melteria.Ris.OrderService;
using Melteria.Ris.Shared;
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Melteria.Ris.Order;

public interface IOrderAppService : IApplicationService
{
    /// <summary>
    /// The nullable return type lets the code come back as null, and it is not wrapped in
    /// ResultDto.
    /// </summary>
    Task<string?> GetOrderCodeByReservationIdAsync(Guid reservationId);

    Task<ResultDto<OrderDto>> GetAsync(Guid id);

    Task<ResultDto<OrderAttachmentsDto>> GetAttachmentsAsync(Guid id);

    Task<ResultDto<PagedResultDto<OrderDto>>> GetListAsync(OrderGetListDto input);

    /// <summary>
    /// Both list-with-details calls take the same OrderGetListDto filter and return
    /// OrderServiceDirDto rows, one per ordered service rather than per order.
    /// </summary>
    Task<ResultDto<PagedResultDto<OrderServiceDirDto>>> GetListWithDetailsAsync(OrderGetListDto input);

    Task<ResultDto<PagedResultDto<OrderServiceDirDto>>> TechnicianOrdersFilteredDetailsQuery(OrderGetListDto input);

    Task<ResultDto<PagedResultDto<OrderInvoiceDto>>> GetOrderInvoiceListAsync(OrderGetListDto input);

    Task<ResultDto<OrderDto>> CreateAsync(CreateUpdateOrderDto input);

    Task<ResultDto<AddOrderServiceDto>> GetAddOrderServiceDtoAsync(Guid id);

    Task<ResultDto> DeleteAsync(Guid id);

    Task<ResultDto<OrderDto>> CancelAsync(Guid id, CancellationReasonDto reason);

    Task<ResultDto<OrderDto>> UpdateOrderVisitInfoAsync(Guid id, UpdateOrderVisitInfoDto input);

    Task<ResultDto<OrderDto>> UpdateOrderAttachmentsAsync(Guid id, ICollection<OrderValueObjectDto> attachedFiles);

    Task<ResultDto<OrderDto>> UpdateOrderMedicalAttachmentsAsync(Guid id, ICollection<OrderValueObjectDto> attachedFiles);

    Task<ResultDto<OrderDto>> UpdateOrderExtraInputsAsync(Guid id, ICollection<OrderProviderExtraInputDto> extraInputs);

    Task<IRemoteStreamContent> ExportServiceDirAsync(OrderGetListDto input);

    Task<IRemoteStreamContent> ExportTechnicianScreenAsync(OrderGetListDto input);

    Task<ResultDto<OrderDto>> CollectMoneyAsync(CollectOrderMoneyDto input);

    Task<ResultDto<OrderMoneyDto>> GetOrderMoneyAsync(Guid orderId);

    Task<ResultDto<OrderDto>> AddOrderServicesAsync(Guid id, AddOrderServiceDto input);

    Task<List<Guid>> GetServicesIdsAsync(Guid orderId);

    /// <summary>
    /// Returns a bare Task with no result, so success is not reported back to the caller.
    /// </summary>
    Task PublishOrderServiceClaimsEventAsync(Guid orderId);

    Task<ResultDto<OrderTransactionHistoryListDto>> GetOrderTransactionHistoryAsync(Guid orderId);

    /// <summary>
    /// Second overload adds a nullable payment type filter, which null leaves unset.
    /// </summary>
    Task<ResultDto<OrderTransactionHistoryListDto>> GetOrderTransactionHistoryAsync(Guid orderId, PaymentTypeEnum? paymentTypeFilter);

    Task<ResultDto> ChangeTransactionPaymentMethodAsync(ChangePaymentMethodDto input);

    Task<ResultDto<PagedResultDto<OrderLogDto>>> GetOrderLogListAsync(GetOrderLogListDto input);

    Task<ResultDto<bool>> HasPatientOrdersOrReservationsAsync(Guid patientId);
}
