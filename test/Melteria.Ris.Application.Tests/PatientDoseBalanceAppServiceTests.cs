/*
 * Checks the patient dose balance service: doses recorded in two units across two years are
 * totalled by year and by unit, and listed by patient and by order. A dose whose unit id matches
 * no unit must be refused. A weight update must reach the patient record.
 */
using Melteria.Ris.DoseUnit;
using Melteria.Ris.PatientDoseBalance;
using Melteria.UserManagement.Patient;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Melteria.Ris.RisScenario;

namespace Melteria.Ris;

public class PatientDoseBalanceAppServiceTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public PatientDoseBalanceAppServiceTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    private Task<T> CallAsync<T>(Func<IPatientDoseBalanceAppService, Task<T>> call) => _fixture.CallAsync(call);

    [Fact]
    public async Task Doses_total_by_year_and_by_unit()
    {
        // Both dose units are created in one unit of work, and their ids are used below.
        var (msv, mgy) = await _fixture.WithUnitOfWorkAsync(async sp =>
        {
            var units = sp.GetRequiredService<IDoseUnitAppService>();
            return ((await units.CreateAsync(new CreateUpdateDoseUnitDto { Name = "Millisievert", Symbol = "mSv" })).Value.Id,
                (await units.CreateAsync(new CreateUpdateDoseUnitDto { Name = "Milligray", Symbol = "mGy" })).Value.Id);
        });
        var orderId = Guid.NewGuid();
        // Every dose is dated March 1 of the given year and tied to the same order, so year
        // filters and order lookups can be told apart.
        CreateUpdatePatientDoseBalanceDto Dose(decimal value, int unit, int year) => new()
        {
            PatientId = Omar, PatientCode = "P-0001", DoseValue = value, DoseUnitId = unit,
            DoseDate = new DateTime(year, 3, 1), OrderId = orderId
        };
        await CallAsync(s => s.CreateAsync(Dose(2.5m, msv, 2025)));
        await CallAsync(s => s.CreateAsync(Dose(1.5m, msv, 2025)));
        await CallAsync(s => s.CreateAsync(Dose(10m, mgy, 2025)));
        // The 2024 dose lies outside the 2025 queries and is later changed to mGy.
        var created = await CallAsync(s => s.CreateAsync(Dose(7m, msv, 2024)));
        Assert.Equal(7m, created.Value.DoseValue);

        // The yearly total adds values across units: 2.5 + 1.5 + 10 = 14, with the 2024 value of 7
        // left out.
        Assert.Equal(14m, (await CallAsync(s => s.GetTotalDoseForPatientInYearAsync(Omar, 2025))).Value);
        var byUnit = (await CallAsync(s => s.GetDoseTotalsByUnitForPatientInYearAsync(Omar, 2025))).Value;
        // Per unit, mSv gives 2.5 + 1.5 = 4 and mGy gives 10.
        Assert.Equal(4m, byUnit["mSv"]);
        Assert.Equal(10m, byUnit["mGy"]);
        Assert.Equal(3, (await CallAsync(s => s.GetPatientDoseBalancesByPatientIdAsync(Omar, 2025))).Value.TotalCount);
        // The order lookup ignores years, so all four doses count.
        Assert.Equal(4, (await CallAsync(s => s.GetPatientDoseBalancesByOrderIdAsync(orderId))).Value.Count);
        Assert.Equal("mGy", (await CallAsync(s => s.UpdateAsync(created.Value.Id, Dose(7m, mgy, 2024)))).Value.DoseUnit.Symbol);
    }

    [Fact]
    public async Task A_dose_with_an_unknown_unit_is_refused()
    {
        // The test expects unit id 999 to match no dose unit, so creation fails.
        var result = await CallAsync(s => s.CreateAsync(new CreateUpdatePatientDoseBalanceDto { PatientId = Omar, DoseUnitId = 999, DoseDate = DateTime.Today }));

        Assert.True(result.IsFailed);
    }

    [Fact]
    public async Task Updating_the_weight_changes_the_patient()
    {
        await CallAsync(s => s.UpdateWeightAsync(Omar, new UpdatePatientWeightDto { Weight = 91m }));

        var patient = await _fixture.Services.GetRequiredService<IPatientAppService>().GetAsync(Omar);
        // The weight is stored on the patient as text, so 91m reads back as "91".
        Assert.Equal("91", patient.Weight);
    }
}
