using Melteria.Ris.Finance;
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
        await _fixture.CreateOrderAsync(new DateTime(2026, 12, 15, 10, 0, 0), Omar, [CtLine(CtChest, 10, true)], paid: 500);
        var input = new RevenueCutoffInput { CutoffDate = new DateTime(2026, 12, 16) };
        Task<T> CallAsync<T>(Func<IPeriodEndCutoffAppService, Task<T>> call) => _fixture.CallAsync(call);

        var preview = await CallAsync(s => s.PreviewAsync(input));
        Assert.True(preview.Value.Applicable);
        Assert.Equal((1, 1200m), (preview.Value.LineCount, preview.Value.TotalToDefer));

        var run = await CallAsync(s => s.RunAsync(input));
        Assert.True(run.IsSuccess, string.Join("; ", run.Errors));
        Assert.Equal(1200m, run.Value.TotalDeferred);
        var cutoff = (await _fixture.JournalsAsync()).Where(j => j.ReferenceId == "revenue_cutoff_20261216").ToList();
        Assert.Equal(4, cutoff.Count);
        Assert.Equal(2400m, cutoff.Sum(j => j.Debit));
        Assert.Equal(2400m, cutoff.Sum(j => j.Credit));

        Assert.True((await CallAsync(s => s.RunAsync(input))).IsFailed);
    }
}
