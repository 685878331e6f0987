/*
 * Drives the module's event handlers and background workers through the shared fixture. It covers
 * the payments report by type and method, approval outcome events that become patient
 * notifications, the referring-physician merge moving orders to the survivor, and one run each of
 * the daily inventory and monthly depreciation workers. Notifications are checked in
 * NotificationRecorder.Sent, a list shared across tests that is locked while read.
 */
using AbpEx.GeneralLedger.FixedAssets;
using Melteria.RequestsPortal.ApprovalRequests;
using Melteria.RequestsPortal.ApprovalRequests.Etos;
using Melteria.Ris.Enums;
using Melteria.Ris.Order;
using Melteria.Ris.Reports;
using Melteria.Ris.Workers;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace Melteria.Ris;

public class EventsAndWorkersTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public EventsAndWorkersTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Copies the matching entries inside the lock, so later notifications added by handlers do not
    /// change the list being asserted on.
    /// </summary>
    private List<(string Name, Dignite.Abp.Notifications.NotificationData Data)> Sent(string name)
    {
        lock (NotificationRecorder.Sent)
        {
            return NotificationRecorder.Sent.Where(n => n.Name == name).ToList();
        }
    }

    [Fact]
    public async Task Payments_are_reported_by_type_and_method()
    {
        await _fixture.CreateOrderAsync(RisScenario.ClinicDay(1, 11), RisScenario.Mona, new[] { RisScenario.CtLine(RisScenario.CtChest) }, paid: 300);

        var report = await _fixture.CallAsync<IReportsAppService, List<PaymentTypeSummaryDto>>(async s =>
            (await s.GetPaymentsByTypeAsync(new GetPaymentsByTypeInputDto { FromDate = DateTime.Today, ToDate = DateTime.Today, PaymentMethod = PaymentMethodEnum.Cash })).Ok());

        // The only payment this class's orders take is this order's 300 in cash.
        var payments = Assert.Single(report, r => r.PaymentType == PaymentTypeEnum.Payment);
        Assert.Equal(300m, payments.TotalAmount);
        Assert.Equal(PaymentMethodEnum.Cash, Assert.Single(payments.ByPaymentMethod).PaymentMethod);
    }

    [Fact]
    public async Task A_pre_authorised_service_asks_for_approval_and_the_outcomes_reach_the_patient()
    {
        var line = RisScenario.CtLine(RisScenario.CtChest);
        // Marking the line as needing pre-authorization makes order creation open an approval
        // request keyed by the order service's id.
        line.PreAuthorization = true;
        var order = await _fixture.CreateOrderAsync(RisScenario.ClinicDay(1, 12), RisScenario.Mona, new[] { line });
        var orderServiceId = order.Services.Single().OrderServiceId;

        // The request is looked up by source module "RIS" and the order service id, which is how
        // the outcome events below are matched back to the order.
        var requested = await _fixture.CallAsync<IApprovalRequestAppService, bool>(async s => (await s.ExistsBySourceReferenceAsync("RIS", orderServiceId)).Value);
        Assert.True(requested);

        // The lowercase "ris" must still match, so the source module is compared without regard to
        // case.
        await _fixture.PublishAsync(new ApprovalRequestRejectedEto { SourceModule = "ris", SourceReferenceId = orderServiceId, Reason = "Not covered" });
        await _fixture.PublishAsync(new ApprovalRequestSuspendedEto { SourceModule = "RIS", SourceReferenceId = orderServiceId, Comment = "Send the referral letter" });
        // An event from another module for the same id must be ignored; the Single below would
        // fail if it also produced a suspension notice.
        await _fixture.PublishAsync(new ApprovalRequestSuspendedEto { SourceModule = "LIS", SourceReferenceId = orderServiceId, Comment = "other module" });

        Assert.Contains(Sent("Ris.OrderService.ApprovalRejected"), n => n.Data.Placeholders["OrderCode"] == order.Code && n.Data.Placeholders["Reason"] == "Not covered");
        var suspended = Assert.Single(Sent("Ris.OrderService.ApprovalSuspended"), n => n.Data.Placeholders["OrderCode"] == order.Code);
        Assert.Equal("Send the referral letter", suspended.Data.Placeholders["Comment"]);
    }

    [Fact]
    public async Task Merged_referring_physicians_move_their_orders_to_the_surviving_one()
    {
        var order = await _fixture.CreateOrderAsync(RisScenario.ClinicDay(1, 13), RisScenario.Omar, new[] { RisScenario.CtLine(RisScenario.CtAbdomen) });
        var survivor = Guid.NewGuid();

        // The survivor is a fresh id not in the seed, so the name on the reread order can only
        // come from the event itself.
        await _fixture.PublishAsync(new MergedReferringPhysicianEto { ActivatedId = survivor, PhysicianName = "Dr. Youssef N. Nabil", DeActivatedIds = { order.ReferringPhysician.Id } });

        var reread = await _fixture.OrderAsync(s => s.GetAsync(order.Id));
        Assert.Equal(survivor, reread.Ok().ReferringPhysician.Id);
        Assert.Equal("Dr. Youssef N. Nabil", reread.Value.ReferringPhysician.Name);
    }

    [Fact]
    public async Task The_daily_sweep_sends_the_stock_digest_and_the_monthly_sweep_posts_due_depreciation()
    {
        // The worker is resolved and run once directly, with no schedule involved.
        await _fixture.Services.GetRequiredService<InventoryAlertDailyWorker>().DoWorkAsync();
        // Last is used because the recorder is shared and may already hold digests from other
        // runs.
        var digest = Sent("Ris.Inventory.AlertDigest").Last();
        // Placeholders are text; one seeded product holds no more than its reorder level.
        Assert.Equal("1", digest.Data.Placeholders["LowStockCount"]);

        await _fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<FixedAssetEntity, Guid>>()
            .InsertAsync(new FixedAssetEntity(Guid.NewGuid(), null, "CT tube", 12300, 300, 60, DateTime.Today.AddMonths(-3))));

        await _fixture.Services.GetRequiredService<DepreciationMonthlyWorker>().DoWorkAsync();

        var posted = await _fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<FixedAssetDepreciationEntity, Guid>>().GetListAsync());
        // Only checks that some depreciation entry was posted, not its amount or how many.
        Assert.NotEmpty(posted);
    }
}
