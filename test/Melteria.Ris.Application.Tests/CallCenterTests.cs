using Melteria.Ris.CallCenterIntegration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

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
        using (PaidOrders.As(PaidOrders.Receptionist))
        {
            await PaidOrders.CreateAsync(_fixture, paid: 500);
            Task<T> CallAsync<T>(Func<ICallCenterIntegrationAppService, Task<T>> call) =>
                _fixture.WithUnitOfWorkAsync(sp => call(sp.GetRequiredService<ICallCenterIntegrationAppService>()));

            Assert.Equal(580m, (await CallAsync(s => s.GetPatientDueAmountAsync(Guid.Parse("8b000000-0000-4000-8000-000000000001")))).Value);
            Assert.Null((await CallAsync(s => s.GetPatientDueAmountAsync(Guid.Parse("8b000000-0000-4000-8000-000000000002")))).Value);

            var related = (await CallAsync(s => s.GetRelatedPatientsAsync(new GetRelatedPatientsDto { PhoneNumber = "+201005550101" }))).Value.Items;
            Assert.Equal("2026-12-15", related.Single(p => p.PatientCode == "P-0001").LatestVisitDate);
            Assert.Null(related.Single(p => p.PatientCode == "P-0002").LatestVisitDate);
        }
    }
}
