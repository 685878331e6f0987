/*
 * Checks the dashboard's targets, utilization, room targets and weekly aggregate against one order
 * or reservation, using figures traced from the seed's rooms and working hours. The second test
 * changes the shared seed for a Wednesday and puts it back in a finally block, so the other tests
 * in the class still see the original hours and modalities.
 */
using Melteria.Masterdata.Branch;
using Melteria.Masterdata.Common;
using Melteria.Masterdata.Modality;
using Melteria.Masterdata.Room;
using Melteria.Ris.Dashboard;
using Melteria.Ris.Reservation;
using Melteria.Stubs;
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

        // All four reads run in one unit of work and come back as a tuple, so they see the same
        // state.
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
        // One taken out of 48 places is 2.0833 percent, shown rounded to two places.
        Assert.Equal(2.08m, ct.UtilizationPercentage);
        var room = Assert.Single(rooms);
        // 1800 achieved of this room's 20000 cash target is 9 percent.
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

    [Fact]
    public async Task Hours_past_midnight_count_to_the_next_morning_and_a_modality_with_no_room_is_skipped()
    {
        // Wednesday: the branch and the MRI room work 20:00 to 04:00; a CT modality has no room.
        var date = new DateTime(2026, 12, 16);
        var store = _fixture.Services.GetRequiredService<SeedStore>();
        // Day 3 is the Wednesday entry, matching the 16th; the branch and the MRI room entries are
        // changed in place.
        var branchDay = store.List<BranchDto>("branches").Single().WorkingTimes.Single(w => w.Day == 3);
        var roomDay = store.List<RoomDto>("rooms").Single(r => r.Id == MriRoom).WorkingTimes.Single(w => w.Day == 3);
        var roomless = new ModalityDto { Id = Guid.NewGuid(), Name = "Portable CT", Group = new LookupDto { Id = CtGroup }, Branch = new LookupDto { Id = Branch } };
        // The original hours are saved so the finally block can restore them even if an assertion
        // fails.
        var saved = (branchDay.Start, branchDay.End, roomDay.Start, roomDay.End);
        (branchDay.Start, branchDay.End, roomDay.Start, roomDay.End) = ("20:00", "04:00", "20:00", "04:00");
        // The roomless modality is in the CT group and branch, so it would show up in the CT
        // utilization if it were not skipped.
        store.List<ModalityDto>("modalities").Add(roomless);
        try
        {
            // 23:00 on Wednesday falls inside the 20:00 to 04:00 window before midnight.
            await _fixture.CreateReservationAsync(date.AddHours(23), Omar, new ReservationServiceCreateUpdateDto(
                MriRoom, "MRI Room 1", CashProvider, "Cash", CashPlan, "Cash", Guid.NewGuid(), MriKnee, "MRI Knee", 0, 2500, 2500,
                false, 30, true, 100, null, null, null, null, 0, null, null));
            var (utilization, rooms) = await _fixture.WithUnitOfWorkAsync(async sp =>
            {
                var dashboard = sp.GetRequiredService<IDashboardAppService>();
                return (await dashboard.GetUtilizationListAsync(date, CtGroup), (await dashboard.GetRoomTargetsListAsync(date, [MriRoom])).Value);
            });

            // 8 branch hours x 4 per hour = 32 places; 8 room hours x 2 per hour = 16 places, one taken.
            Assert.Equal(32m, Assert.Single(utilization.Value).Total);
            // One taken out of 16 places is 6.25 percent.
            Assert.Equal(6.25m, Assert.Single(rooms).RoomUtilizationPercentage);
        }
        finally
        {
            (branchDay.Start, branchDay.End, roomDay.Start, roomDay.End) = saved;
            store.List<ModalityDto>("modalities").Remove(roomless);
        }
    }
}
