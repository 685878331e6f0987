using AbpEx.GeneralLedger;
using Melteria.Ris.Order;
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
        var journals = await _fixture.JournalsAsync();
        Assert.Equal(1200m, journals.Where(j => j.EntryType == EntryTypeEnum.Consultation).Sum(j => j.Credit));
        Assert.Equal(1500m, journals.Where(j => j.EntryType == EntryTypeEnum.Payment).Sum(j => j.Debit));

        Task<T> RefundAsync<T>(Func<IOrderRefundAppService, Task<T>> call) => _fixture.CallAsync(call);
        Assert.Equal(420m, await RefundAsync(s => s.GetRefundableAmountAsync(orderId)));
        await RefundAsync(async s =>
        {
            await s.RefundAsync(new RefundOrderRequest { OrderId = orderId, Amount = 100, PaymentMethod = "Cash", RefundReason = "Overpaid" });
            return true;
        });
        Assert.Equal(320m, await RefundAsync(s => s.GetRefundableAmountAsync(orderId)));

        var refund = (await _fixture.JournalsAsync()).Where(j => j.EntryType == EntryTypeEnum.Refund).ToList();
        Assert.Equal(2, refund.Count);
        Assert.Equal(100m, refund.Sum(j => j.Debit));
    }
}
