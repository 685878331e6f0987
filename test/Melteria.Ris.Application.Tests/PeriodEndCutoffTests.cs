/*
 * Drives the revenue cutoff service through one scenario. It posts an unperformed discounted
 * order, a performed order and a manual revenue entry. It then checks that the preview counts only
 * the unperformed order's revenue and that a run posts balanced journals under one reference id. A
 * second run for the same cutoff date must be refused. Every call runs as the receptionist in its
 * own unit of work on the shared fixture.
 */
using AbpEx.GeneralLedger.Account;
using AbpEx.GeneralLedger.Journal;
using Melteria.Ris.Enums;
using Melteria.Ris.Finance;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Melteria.Ris.RisScenario;

namespace Melteria.Ris;

public class PeriodEndCutoffTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public PeriodEndCutoffTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task The_cutoff_defers_the_posted_revenue_once_per_date()
    {
        // The chest line has a 1200 plan price, a 10 percent discount and 500 paid. The preview
        // below still expects the full 1200 to be deferred.
        var order = await _fixture.CreateOrderAsync(new DateTime(2026, 12, 15, 10, 0, 0), Omar, [CtLine(CtChest, 10, true)], paid: 500);
        // A performed service's revenue is earned and is not deferred.
        var performed = await _fixture.CreateOrderAsync(new DateTime(2026, 12, 15, 11, 0, 0), Mona, [CtLine(CtAbdomen)]);
        await _fixture.OrderServiceAsync(s => s.ChangeStatusAsync(performed.Services.Single().OrderServiceId, OrderServiceStatusEnum.Performed));
        // A manual revenue entry on the order with no reference is not a candidate.
        await _fixture.WithUnitOfWorkAsync(async sp =>
        {
            var accounts = sp.GetRequiredService<IAccountAppService>();
            var revenue = (await accounts.GetOrCreateByIdentifierAsync("RevenueAccount", "RevenueAccount", "RevenueAccount")).Value.Id;
            var cash = (await accounts.GetOrCreateByIdentifierAsync("ManualCash", "ManualCash", "ManualCash")).Value.Id;
            // The 50 credit and 50 debit balance each other, and only the credit carries the order
            // id.
            return await sp.GetRequiredService<IJournalAppService>().CreateAsync([
                new CreateJournalDto { AccountId = revenue, Credit = 50m, OrderId = order.Id, RequestDate = new DateTime(2026, 12, 15, 12, 0, 0) },
                new CreateJournalDto { AccountId = cash, Debit = 50m, RequestDate = new DateTime(2026, 12, 15, 12, 0, 0) }]);
        });
        var input = new RevenueCutoffInput { CutoffDate = new DateTime(2026, 12, 16) };
        // A local helper that pins the service type, so each lambda below is typed as the cutoff
        // service.
        Task<T> CallAsync<T>(Func<IPeriodEndCutoffAppService, Task<T>> call) => _fixture.CallAsync(call);

        var preview = await CallAsync(s => s.PreviewAsync(input));
        Assert.True(preview.Value.Applicable);
        // One line of 1200 is expected: the performed order's 1800 and the manual 50 are both left
        // out.
        Assert.Equal((1, 1200m), (preview.Value.LineCount, preview.Value.TotalToDefer));
        // Revenue posted during the cutoff day itself is deferred too.
        var sameDay = await CallAsync(s => s.PreviewAsync(new RevenueCutoffInput { CutoffDate = new DateTime(2026, 12, 15) }));
        Assert.Equal((1, 1200m), (sameDay.Value.LineCount, sameDay.Value.TotalToDefer));

        var run = await CallAsync(s => s.RunAsync(input));
        Assert.True(run.IsSuccess, string.Join("; ", run.Errors));
        Assert.Equal(1200m, run.Value.TotalDeferred);
        var cutoff = (await _fixture.JournalsAsync()).Where(j => j.ReferenceId == "revenue_cutoff_20261216").ToList();
        // Four entries are expected, with debits and credits each totalling 2400, twice the
        // deferred 1200, so the run's journals balance.
        Assert.Equal(4, cutoff.Count);
        Assert.Equal(2400m, cutoff.Sum(j => j.Debit));
        Assert.Equal(2400m, cutoff.Sum(j => j.Credit));

        // A repeat run with the same cutoff date must fail, which is what keeps the deferral to
        // once per date.
        Assert.True((await CallAsync(s => s.RunAsync(input))).IsFailed);
    }
}
