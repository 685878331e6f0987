/*
 * Repository for patient dose records, with lookups by patient and year, by order, and for the
 * current year. It also totals a patient's yearly dose, either as one sum or as one sum per dose
 * unit symbol.
 */
using Volo.Abp.Domain.Repositories;

namespace Melteria.Ris.PatientDoseBalance;

public interface IPatientDoseBalanceRepository : IRepository<PatientDoseBalanceEntity, Guid>
{
    Task<List<PatientDoseBalanceEntity>> GetPatientDoseBalancesByPatientIdAsync(Guid patientId, int year);

    Task<List<PatientDoseBalanceEntity>> GetPatientDoseBalancesByOrderIdAsync(Guid orderId);

    Task<decimal> GetTotalDoseForPatientInYearAsync(Guid patientId, int year);

    /// <summary>The year's total per dose unit symbol.</summary>
    Task<Dictionary<string, decimal>> GetDoseTotalsByUnitForPatientInYearAsync(Guid patientId, int year);

    Task<List<PatientDoseBalanceEntity>> GetPatientDoseBalancesForCurrentYearAsync(Guid patientId);
}
