/*
 * Tests that a paid order posts its sale and payment to the general ledger, and that refunds
 * change both the ledger and the refundable amount. The first class uses the default fixture. The
 * second uses a fixture whose settings switch revenue recognition to deferral. Each class shares
 * one fixture across its tests through xUnit's class fixture, so journal queries are filtered by
 * order or entry type where other orders could interfere.
 */
using AbpEx.GeneralLedger;
using Melteria.Ris.Order;
using Melteria.Ris.OrderService;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Melteria.Ris.RisScenario;

namespace Melteria.Ris;

public class OrderLedgerTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public OrderLedgerTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task A_paid_order_posts_its_journals_and_a_partial_refund_lowers_the_refundable_amount()
    {
        // One CT Chest, 1200 less 10%, so 1080 due.
        var orderId = (await _fixture.CreateOrderAsync(new DateTime(2026, 12, 15, 10, 0, 0), Omar, [CtLine(CtChest, 10, true)], paid: 1500)).Id;
        // The consultation credit is the gross 1200, not the discounted 1080, and the payment
        // debit is the full 1500 handed over.
        var journals = await _fixture.JournalsAsync();
        Assert.Equal(1200m, journals.Where(j => j.EntryType == EntryTypeEnum.Consultation).Sum(j => j.Credit));
        Assert.Equal(1500m, journals.Where(j => j.EntryType == EntryTypeEnum.Payment).Sum(j => j.Debit));

        // Local helper that resolves the refund app service through the fixture, so each call runs
        // against the same configured services.
        Task<T> RefundAsync<T>(Func<IOrderRefundAppService, Task<T>> call) => _fixture.CallAsync(call);
        // Refundable is paid minus due: 1500 - 1080 = 420.
        Assert.Equal(420m, await RefundAsync(s => s.GetRefundableAmountAsync(orderId)));
        // The lambda returns true only because the helper needs a Task<T>; RefundAsync itself
        // yields nothing the test reads.
        await RefundAsync(async s =>
        {
            await s.RefundAsync(new RefundOrderRequest { OrderId = orderId, Amount = 100, PaymentMethod = "Cash", RefundReason = "Overpaid" });
            return true;
        });
        // After refunding 100, the refundable amount falls from 420 to 320.
        Assert.Equal(320m, await RefundAsync(s => s.GetRefundableAmountAsync(orderId)));

        var refund = (await _fixture.JournalsAsync()).Where(j => j.EntryType == EntryTypeEnum.Refund).ToList();
        // One refund of 100 posts two Refund journal lines, and their debits total exactly the
        // refunded 100.
        Assert.Equal(2, refund.Count);
        Assert.Equal(100m, refund.Sum(j => j.Debit));
    }
}

public class DeferralFixture : RisTestFixture
{
    /// <summary>
    /// The dictionary is built anew on each read and replaces the revenue recognition setting with
    /// Deferral for every test that uses this fixture.
    /// </summary>
    protected override Dictionary<string, string> Overrides => new()
    {
        ["Settings:GeneralLedger.RevenueRecognitionMode"] = "Deferral"
    };
}

public class DeferredRevenueLedgerTests : IClassFixture<DeferralFixture>
{
    private readonly DeferralFixture _fixture;

    public DeferredRevenueLedgerTests(DeferralFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task A_refunded_service_posts_to_the_account_its_sale_credited()
    {
        var order = await _fixture.CreateOrderAsync(new DateTime(2026, 12, 15, 11, 0, 0), Omar, [CtLine(CtChest)]);
        // The service line is loaded and the refund entries are posted inside one unit of work, so
        // both share the same scoped services.
        var posted = await _fixture.WithUnitOfWorkAsync(async sp =>
        {
            var service = (await sp.GetRequiredService<IOrderServiceManager>().GetByOrderIdAsync(order.Id)).Single();
            return await sp.GetRequiredService<OrderLedgerAppService>().CreateRefundedJournalEntriesAsync(service, null);
        });

        Assert.True(posted.IsSuccess);
        var credits = (await _fixture.JournalsAsync()).Where(j => j.OrderId == order.Id && j.Credit > 0).ToList();
        // The sale's credit and the refund's credit together make exactly two credit lines on this
        // order, and both must carry one account id.
        Assert.Equal(2, credits.Count);
        Assert.Single(credits.Select(j => j.AccountId).Distinct());
    }
}
