/*
 * Drives the inventory-to-general-ledger bridge by publishing inventory distributed events through
 * the shared RisTestFixture, then reading back journals, account balances and payables. Each event
 * carries a ReferenceId. The assertions check that each reference yields exactly one journal pair
 * however often it is delivered. They also check that a zero-cost consumption posts nothing, and
 * that a redelivered receipt restores a missing payable without doubling its legs.
 */
using AbpEx.GeneralLedger.Account;
using AbpEx.GeneralLedger.Payables;
using Melteria.Inventory.DistributedEvents;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Xunit;

namespace Melteria.Ris;

public class InventoryGlBridgeTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public InventoryGlBridgeTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Loads the account by its Identifier inside its own unit of work and returns its Balance.
    /// GetAsync with a predicate throws when no account matches, so a missing ledger account fails
    /// the test rather than reading as zero.
    /// </summary>
    private Task<decimal> BalanceAsync(string identifier) => _fixture.WithUnitOfWorkAsync(async sp =>
        (await sp.GetRequiredService<IRepository<AccountEntity, Guid>>().GetAsync(a => a.Identifier == identifier)).Balance);

    [Fact]
    public async Task Receipt_consumption_and_reversal_post_their_pairs_once()
    {
        var receipt = new PurchaseOrderReceivedEto { ReferenceId = "GRN-1", PurchaseOrderId = Guid.NewGuid(), SupplierName = "Contrast Co", Amount = 250m, ReceiptDate = DateTime.Today };
        await _fixture.PublishAsync(receipt);
        // Delivered twice on purpose: the second GRN-1 must add neither journal lines nor a
        // payable.
        await _fixture.PublishAsync(receipt);
        await _fixture.PublishAsync(new StockConsumedEto { ReferenceId = "USE-1", CogsAmount = 40m, ConsumptionDate = DateTime.Today });
        await _fixture.PublishAsync(new StockConsumptionReversedEto { ReferenceId = "USE-1-REV", CogsAmount = 40m, ReversalDate = DateTime.Today });
        // A consumption with zero CogsAmount is expected to post no journal, which is why USE-2 is
        // absent from the asserted references.
        await _fixture.PublishAsync(new StockConsumedEto { ReferenceId = "USE-2", CogsAmount = 0m, ConsumptionDate = DateTime.Today });
        // A receipt whose legs were written but whose payable was not gets the payable on redelivery.
        var lost = new PurchaseOrderReceivedEto { ReferenceId = "GRN-2", PurchaseOrderId = Guid.NewGuid(), SupplierName = "Contrast Co", Amount = 100m, ReceiptDate = DateTime.Today };
        await _fixture.PublishAsync(lost);
        await _fixture.WithUnitOfWorkAsync(async sp =>
        {
            var repository = sp.GetRequiredService<IRepository<PayableEntity, Guid>>();
            await repository.DeleteAsync(await repository.GetAsync(p => p.IncurReferenceId == "GRN-2"));
            return 0;
        });
        await _fixture.PublishAsync(lost);

        var journals = await _fixture.JournalsAsync();
        Assert.Equal(new[] { "GRN-1", "GRN-2", "USE-1", "USE-1-REV" }, journals.GroupBy(j => j.ReferenceId).Select(g => g.Key).OrderBy(k => k));
        Assert.All(journals.GroupBy(j => j.ReferenceId), g => Assert.Equal(2, g.Count()));
        // GRN-1's 250 plus GRN-2's 100 gives 350. The 40 consumed under USE-1 and reversed under
        // USE-1-REV cancel out, so Cogs ends at 0.
        Assert.Equal(-350m, await BalanceAsync("InventoryAsset"));
        Assert.Equal(350m, await BalanceAsync("TradePayables"));
        Assert.Equal(0m, await BalanceAsync("Cogs"));

        var payables = await _fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<PayableEntity, Guid>>().GetListAsync());
        Assert.Equal(new[] { 100m, 250m }, payables.Select(p => p.Amount).OrderBy(a => a));
    }
}
