/*
 * Creates one part-paid order for Omar through the fixture, then checks two call-center results.
 * The first is the amount he still owes, with null for a patient with nothing due. The second is
 * the patients found by a phone number, each with the date of their latest visit, or null if they
 * have none.
 */
using Melteria.Ris.CallCenterIntegration;
using Xunit;
using static Melteria.Ris.RisScenario;

namespace Melteria.Ris;

public class CallCenterTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public CallCenterTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task The_due_amount_is_what_the_patient_owes_and_related_patients_carry_their_last_visit()
    {
        // 1200 less 10% is 1080 due, 500 of it paid.
        await _fixture.CreateOrderAsync(new DateTime(2026, 12, 15, 10, 0, 0), Omar, [CtLine(CtChest, 10, true)], paid: 500);
        Task<T> CallAsync<T>(Func<ICallCenterIntegrationAppService, Task<T>> call) => _fixture.CallAsync(call);

        // 1080 due less 500 paid leaves 580.
        Assert.Equal(580m, (await CallAsync(s => s.GetPatientDueAmountAsync(Omar))).Value);
        // Mona has no order in this class, so the result is null rather than zero.
        Assert.Null((await CallAsync(s => s.GetPatientDueAmountAsync(Mona))).Value);

        var related = (await CallAsync(s => s.GetRelatedPatientsAsync(new GetRelatedPatientsDto { PhoneNumber = "+201005550101" }))).Value.Items;
        // The latest visit is given as text in year-month-day form; P-0002 shares the phone number
        // but has no visit, so its date is null.
        Assert.Equal("2026-12-15", related.Single(p => p.PatientCode == "P-0001").LatestVisitDate);
        Assert.Null(related.Single(p => p.PatientCode == "P-0002").LatestVisitDate);
    }
}
