/*
 * Contract for the domain service that stores a new patient refund reason.
 */
using FluentResults;
using Volo.Abp.Domain.Services;

namespace Melteria.Ris.RefundReasons;

public interface IPatientRefundReasonManager : IDomainService
{
    Task<Result<PatientRefundReasonsEntity>> CreateAsync(PatientRefundReasonsEntity entity);
}
