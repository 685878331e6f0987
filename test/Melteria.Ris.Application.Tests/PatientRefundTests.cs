/*
 * Overpays an order for Mona, so her refund account holds a 420 credit, then refunds 200 from it
 * to leave 220. A refund to an unknown account fails without storing its reason. CreateRefundAsync
 * must then add a second reason beside the first.
 */
using Melteria.Ris.PatientRefund;
using Melteria.Ris.RefundReasons;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Xunit;
using static Melteria.Ris.RisScenario;

namespace Melteria.Ris;

public class PatientRefundTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public PatientRefundTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task A_refund_lowers_the_patients_credit_and_saves_its_reason_beside_a_new_one()
    {
        // 1200 less 10% is 1080 due; 1500 paid leaves 420 to the patient's credit.
        await _fixture.CreateOrderAsync(new DateTime(2026, 12, 15, 10, 0, 0), Mona, [CtLine(CtChest, 10, true)], paid: 1500);
        Task<T> CallAsync<T>(Func<IPatientRefundAppService, Task<T>> call) => _fixture.CallAsync(call);

        // Single assumes this fixture holds only this one refund account, since the list is not
        // filtered.
        var account = Assert.Single((await CallAsync(s => s.GetListAsync(new PatientRefundGetListDto()))).Value.Items);
        Assert.Equal(420m, account.Balance);

        Assert.True((await CallAsync(s => s.RefundAsync(account.Id, 200m, Guid.NewGuid(), "Overpayment", "cash back"))).IsSuccess);
        // The filter uses Mona's patient code and finds the same account, now at 420 - 200 = 220.
        Assert.Equal(220m, Assert.Single((await CallAsync(s => s.GetListAsync(new PatientRefundGetListDto { PatientCode = "P-0002" }))).Value.Items).Balance);
        // A refund to an unknown account fails and stores no reason.
        Assert.True((await CallAsync(s => s.RefundAsync(Guid.NewGuid(), 50m, Guid.NewGuid(), "Wrong account", "none"))).IsFailed);

        // Guid.Empty is passed as the first argument of the new reason.
        Assert.True((await CallAsync(s => s.CreateRefundAsync(new PatientRefundReasonDto(Guid.Empty, Mona, "Mona Hassan", Guid.NewGuid(), "Duplicate payment", "new", 50m)))).IsSuccess);
        var reasons = await _fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<PatientRefundReasonsEntity, Guid>>().GetListAsync());
        // Only the two successful calls leave reasons, sorted here for a stable comparison, and
        // both belong to Mona.
        Assert.Equal(new[] { "Duplicate payment", "Overpayment" }, reasons.Select(r => r.Reason).OrderBy(r => r));
        Assert.All(reasons, r => Assert.Equal(Mona, r.PatientId));
    }
}
