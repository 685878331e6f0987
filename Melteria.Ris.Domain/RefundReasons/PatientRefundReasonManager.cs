/*
 * Stores refund reason records through the generic repository. Inserting saves at once and always
 * yields a successful Result, so repository exceptions propagate to the caller.
 */
using FluentResults;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Melteria.Ris.RefundReasons;

public class PatientRefundReasonManager : DomainService, IPatientRefundReasonManager
{
    private readonly IRepository<PatientRefundReasonsEntity, Guid> _repository;

    public PatientRefundReasonManager(IRepository<PatientRefundReasonsEntity, Guid> repository)
    {
        _repository = repository;
    }

    public async Task<Result<PatientRefundReasonsEntity>> CreateAsync(PatientRefundReasonsEntity entity)
    {
        // The second argument to InsertAsync is autoSave, so the record is written before the call
        // returns.
        return Result.Ok(await _repository.InsertAsync(entity, true));
    }
}
