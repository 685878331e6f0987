/*
 * Queries a patient's dose records through ABP's EF Core repository, filtered by patient and
 * calendar year or by order. ForPatientInYearAsync builds the patient-and-year query with the dose
 * unit included. The public methods either list its rows newest dose first, sum DoseValue, or
 * total it per unit symbol.
 */
using Melteria.Ris.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Melteria.Ris.PatientDoseBalance;

public class EfCorePatientDoseBalanceRepository : EfCoreRepository<RisDbContext, PatientDoseBalanceEntity, Guid>,
    IPatientDoseBalanceRepository, ITransientDependency
{
    public EfCorePatientDoseBalanceRepository(IDbContextProvider<RisDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }

    private async Task<IQueryable<PatientDoseBalanceEntity>> ForPatientInYearAsync(Guid patientId, int year) =>
        (await GetQueryableAsync()).Include(x => x.DoseUnit).Where(x => x.PatientId == patientId && x.Year == year);

    public async Task<List<PatientDoseBalanceEntity>> GetPatientDoseBalancesByPatientIdAsync(Guid patientId, int year) =>
        await (await ForPatientInYearAsync(patientId, year)).OrderByDescending(x => x.DoseDate).ToListAsync();

    public async Task<List<PatientDoseBalanceEntity>> GetPatientDoseBalancesByOrderIdAsync(Guid orderId) =>
        await (await GetQueryableAsync()).Include(x => x.DoseUnit).Where(x => x.OrderId == orderId)
            .OrderByDescending(x => x.DoseDate).ToListAsync();

    /// <summary>
    /// Adds doses of every unit into one number; a year with no rows gives 0.
    /// </summary>
    public async Task<decimal> GetTotalDoseForPatientInYearAsync(Guid patientId, int year) =>
        await (await ForPatientInYearAsync(patientId, year)).SumAsync(x => x.DoseValue);

    /// <summary>
    /// Groups by the unit symbol, so units that share a symbol are summed together. Symbol is
    /// required by the mapping, so each group has a key, and a year with no rows gives an empty
    /// dictionary.
    /// </summary>
    public async Task<Dictionary<string, decimal>> GetDoseTotalsByUnitForPatientInYearAsync(Guid patientId, int year) =>
        await (await ForPatientInYearAsync(patientId, year))
            .GroupBy(x => x.DoseUnit.Symbol)
            .Select(g => new { Unit = g.Key, Total = g.Sum(x => x.DoseValue) })
            .ToDictionaryAsync(x => x.Unit, x => x.Total);

    /// <summary>
    /// The year comes from DateTime.Now, the server's local clock, and not from ABP's Clock.
    /// </summary>
    public Task<List<PatientDoseBalanceEntity>> GetPatientDoseBalancesForCurrentYearAsync(Guid patientId) =>
        GetPatientDoseBalancesByPatientIdAsync(patientId, DateTime.Now.Year);
}
