/*
 * Contract for patient dose records: create, read, update and delete by Guid id, lookups by
 * patient or order, and yearly totals overall and per unit. Several calls take an optional year
 * defaulting to null, which the signatures leave to the implementation to resolve; per-unit totals
 * come back keyed by a string.
 */
using Melteria.Ris.DoseUnit;
using Melteria.Shared.Common;
using Melteria.UserManagement.Patient;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Ris.PatientDoseBalance;

public interface IPatientDoseBalanceAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<PatientDoseBalanceDto>>> GetListAsync(PatientDoseBalanceGetListDto input);
    Task<ResultDto<PatientDoseBalanceDto>> GetAsync(Guid id);
    Task<ResultDto<PatientDoseBalanceDto>> CreateAsync(CreateUpdatePatientDoseBalanceDto input);
    Task<ResultDto<PatientDoseBalanceDto>> UpdateAsync(Guid id, CreateUpdatePatientDoseBalanceDto input);
    Task<ResultDto> DeleteAsync(Guid id);
    Task<ResultDto<PagedResultDto<PatientDoseBalanceDto>>> GetPatientDoseBalancesByPatientIdAsync(Guid patientId, int? year = null);
    Task<ResultDto<List<PatientDoseBalanceDto>>> GetPatientDoseBalancesByOrderIdAsync(Guid orderId);
    Task<ResultDto<decimal>> GetTotalDoseForPatientInYearAsync(Guid patientId, int? year = null);
    Task<ResultDto<Dictionary<string, decimal>>> GetDoseTotalsByUnitForPatientInYearAsync(Guid patientId, int? year = null);
    Task<ResultDto<List<PatientDoseBalanceDto>>> GetPatientDoseBalancesForCurrentYearAsync(Guid patientId);
    Task<ResultDto<List<DoseUnitDto>>> GetAvailableDoseUnitsAsync();
    /// <summary>
    /// Updates a patient's weight through UpdatePatientWeightDto from UserManagement, on the dose
    /// service.
    /// </summary>
    Task<ResultDto> UpdateWeightAsync(Guid patientId, UpdatePatientWeightDto input);
}
