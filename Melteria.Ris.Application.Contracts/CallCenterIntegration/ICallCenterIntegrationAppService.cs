/*
 * Declares what the call centre can ask of the system: a phone number pages through matching
 * patients, and the Guid ids those rows return are what the due-amount and payment-link calls
 * take. Every reply is wrapped in ResultDto.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Ris.CallCenterIntegration;

/// <summary>
/// What the call centre asks of the RIS about a caller.
/// </summary>
public interface ICallCenterIntegrationAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<RelatedPatientIntegrationDto>>> GetRelatedPatientsAsync(GetRelatedPatientsDto input);

    Task<ResultDto<decimal?>> GetPatientDueAmountAsync(Guid patientId);

    Task<ResultDto> SendPaymentLinkAsync(Guid patientId);
}

public class GetRelatedPatientsDto : PagedResultRequestDto
{
    /// <summary>
    /// Only search key this request adds on top of ABP paging.
    /// </summary>
    public string PhoneNumber { get; set; }
}

public class RelatedPatientIntegrationDto
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Gender { get; set; }
    public string PatientCode { get; set; }
    public string DateOfBirth { get; set; }
    public string LatestVisitDate { get; set; }
}
