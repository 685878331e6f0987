using Melteria.Ris.Dashboard;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Melteria.Ris.RisScenario;

namespace Melteria.Ris;

public class DashboardTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public DashboardTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Targets_utilization_and_the_weekly_aggregate_count_the_order()
    {
        var date = new DateTime(2026, 12, 14);
        await _fixture.CreateOrderAsync(date.AddHours(10).AddMinutes(15), Omar, [CtLine(CtAbdomen)]);

        var (targets, utilization, rooms, data) = await _fixture.WithUnitOfWorkAsync(async sp =>
        {
            var dashboard = sp.GetRequiredService<IDashboardAppService>();
            return ((await dashboard.GetTargetsListAsync(date, [Branch])).Value,
                (await dashboard.GetUtilizationListAsync(date, CtGroup)).Value,
                (await dashboard.GetRoomTargetsListAsync(date, [CtRoom])).Value,
                (await sp.GetRequiredService<IDashboardAggregateAppService>().GetDashboardDataAsync(date, [])).Value);
        });

        // Seed rooms target 20000 + 25000 cash; the order achieved 1800 of it.
        Assert.Equal(43200m, Assert.Single(targets).NonAchievedCash);
        // 12 branch hours x 4 per hour = 48 places, one taken.
        var ct = Assert.Single(utilization);
        Assert.Equal(1, ct.ReservationsCount);
        Assert.Equal(2.08m, ct.UtilizationPercentage);
        var room = Assert.Single(rooms);
        Assert.Equal(9m, room.AchievedCashPercentage);
        Assert.Equal(1, room.ReservationsCount);

        Assert.Equal(1, data.TodayOrdersCount);
        Assert.Equal(1800m, data.TodayRevenue);
        Assert.Equal(1800m, data.RevenueTrend.Single(d => d.Date == "2026-12-14").Revenue);
        // The week's targets are seven days of the rooms' targets.
        Assert.Equal(7 * 45000m - 1800m, Assert.Single(data.BranchTargets).NonAchievedCash);
        Assert.Equal("CT Abdomen with contrast", Assert.Single(data.WorkList).ServiceName);
        Assert.Equal(1, data.ReservationsVsWalkIns.Reservations);
    }
}
