/*
 * Refund contract for patient accounts: list accounts holding a balance, pay part of it back, and
 * record why. Every result comes wrapped in ResultDto.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Ris.PatientRefund;

public interface IPatientRefundAppService : IApplicationService
{
    /// <summary>Patient accounts that hold money the patient can get back.</summary>
    Task<ResultDto<PagedResultDto<PatientRefundDto>>> GetListAsync(PatientRefundGetListDto input);

    /// <summary>
    /// The reason arrives twice, as an id and as text, so callers pass both along with the free
    /// comment.
    /// </summary>
    Task<ResultDto> RefundAsync(Guid accountId, decimal amount, Guid reasonId, string reason, string comment);

    Task<ResultDto<PatientRefundReasonDto>> CreateRefundAsync(PatientRefundReasonDto input);
}

public record PatientRefundDto(Guid Id, string Code, string ArabicName, string EnglishName, decimal Balance);

public record PatientRefundReasonDto(Guid Id, Guid PatientId, string PatientName, Guid ReasonId, string Reason, string Comment, decimal Amount);

/// <summary>
/// Paging and sorting come from the base class; PatientId and PatientCode are optional filters.
/// </summary>
public class PatientRefundGetListDto : PagedAndSortedResultRequestDto
{
    public Guid? PatientId { get; set; }
    public string PatientCode { get; set; }
}
