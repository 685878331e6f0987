/*
 * Application contract for reservations: create, read, update and delete, status changes,
 * rescheduling, cancellation with or without refund, duplicate-service checks, export and
 * downpayments. Every call but the export returns a ResultDto, so callers read success and data
 * from it.
 */
using Melteria.Ris.Enums;
using Melteria.Ris.Shared;
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Melteria.Ris.Reservation;

public interface IReservationAppService : IApplicationService
{
    Task<ResultDto<ReservationDto>> GetAsync(Guid id);

    Task<ResultDto<PagedResultDto<ReservationDto>>> GetListAsync(ReservationGetListDto input);

    /// <summary>
    /// Returns a list because one request may book several reservations, as Quantity on
    /// ReservationServiceCreateUpdateDto describes.
    /// </summary>
    Task<ResultDto<List<ReservationDto>>> CreateAsync(CreateUpdateReservationDto input);

    Task<ResultDto> UpdateAsync(Guid id, CreateUpdateReservationDto input);

    Task<ResultDto> DeleteAsync(Guid id);

    Task<ResultDto<ReservationDto>> ChangeStatusAsync(Guid id, ReservationStatusEnum status);

    /// <summary>
    /// Takes the reservation ids as a single string, unlike the Guid id of ChangeStatusAsync, plus
    /// the affected service ids.
    /// </summary>
    Task<ResultDto> ChangeManyStatusAsync(string ids, IReadOnlyCollection<Guid> serviceIds, ReservationStatusEnum status);

    /// <summary>
    /// confirmScheduleOverride defaults to false; CreateUpdateReservationDto carries the same flag
    /// for creation.
    /// </summary>
    Task<ResultDto<ReservationDto>> RescheduleAsync(Guid id, DateTime newDate, bool confirmScheduleOverride = false);

    Task<ResultDto<ReservationDto>> CancelAsync(Guid id, CancellationReasonDto reason);

    Task<ResultDto<ReservationDto>> CancelWithRefundAsync(Guid id, CancelWithRefundDto input);

    Task<ResultDto<Dictionary<Guid, List<Guid>>>> GetPatientReservedServicesIdsAsync(Guid patientId);

    Task<ResultDto<Dictionary<Guid, List<Guid>>>> GetPatientReservedServicesInSameBranchIdsAsync(Guid patientId, Guid reservationId);

    Task<ResultDto<Dictionary<Guid, List<Guid>>>> GetPatientReservedServicesInSameBranchIdsForConfirmationAsync(Guid patientId, Guid reservationId);

    Task<ResultDto<List<DuplicateReservationServiceDto>>> CheckDuplicateServicesAsync(Guid patientId, Guid reservationId, List<Guid> serviceIds);

    /// <summary>
    /// Reuses the list filter and returns a raw stream instead of a ResultDto.
    /// </summary>
    Task<IRemoteStreamContent> ExportReservationsAsync(ReservationGetListDto input);

    Task<ResultDto<ReservationDownpaymentResultDto>> RecordDownpaymentAsync(Guid reservationId, ReservationDownpaymentDto input);

    Task<ResultDto<List<ReservationDownpaymentResultDto>>> GetDownpaymentsAsync(Guid reservationId);

    Task<ResultDto<decimal>> GetDownpaymentsTotalAsync(List<Guid> reservationIds);

    Task<ResultDto> UpdateCommentAsync(Guid id, UpdateReservationCommentDto input);
}
