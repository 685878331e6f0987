/*
 * Turns three inventory events into general-ledger writes for the event's tenant. Each handler
 * checks the GeneralLedger.PostCogsToGl setting and a positive amount, and looks up root account
 * ids by identifier. It also skips work already recorded under the same ReferenceId. PostPairAsync
 * then builds one debit leg and one credit leg of equal amount and submits them in a single call.
 * A goods receipt additionally inserts a payable keyed by the same reference.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AbpEx.GeneralLedger;
using AbpEx.GeneralLedger.Account;
using AbpEx.GeneralLedger.Args.Payables;
using AbpEx.GeneralLedger.Journal;
using AbpEx.GeneralLedger.Payables;
using Melteria.Inventory.DistributedEvents;
using Melteria.Shared.Common;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Settings;

namespace Melteria.Ris.Inventory.EventHandlers;

/// <summary>
/// Inventory → GL bridge: three identifier-resolved leg-pairs
/// (<see cref="AbpEx.GeneralLedger.Journal.JournalEntity"/> +
/// <see cref="AbpEx.GeneralLedger.Payables.PayableEntity"/>). Account roots
/// resolved by fixed Identifier — never hardcoded GUIDs. Each handler runs
/// its writes inside CurrentTenant.Change(eto.TenantId).
/// </summary>
public class InventoryGlBridgeHandler :
    IDistributedEventHandler<PurchaseOrderReceivedEto>,
    IDistributedEventHandler<StockConsumedEto>,
    IDistributedEventHandler<StockConsumptionReversedEto>,
    ITransientDependency
{
    private readonly IJournalAppService _journalAppService;
    private readonly IAccountAppService _accountAppService;
    private readonly ISettingProvider _settingProvider;
    /// <summary>
    /// Used only to find an existing journal with a given ReferenceId; entries themselves are
    /// created through the journal app service.
    /// </summary>
    private readonly IRepository<JournalEntity, Guid> _journalRepository;
    private readonly IRepository<PayableEntity, Guid> _payableRepository;
    private readonly IGuidGenerator _guidGenerator;
    private readonly ICurrentTenant _currentTenant;

    public InventoryGlBridgeHandler(
        IJournalAppService journalAppService,
        IAccountAppService accountAppService,
        ISettingProvider settingProvider,
        IRepository<JournalEntity, Guid> journalRepository,
        IRepository<PayableEntity, Guid> payableRepository,
        IGuidGenerator guidGenerator,
        ICurrentTenant currentTenant)
    {
        _journalAppService = journalAppService;
        _accountAppService = accountAppService;
        _settingProvider = settingProvider;
        _journalRepository = journalRepository;
        _payableRepository = payableRepository;
        _guidGenerator = guidGenerator;
        _currentTenant = currentTenant;
    }

    /// <summary>
    /// Posts debit InventoryAsset and credit TradePayables, then records a payable. For a receipt
    /// of 250, the journal gets a 250 debit leg on the inventory root and a 250 credit leg on the
    /// payables root, and the payable is created for 250.
    /// </summary>
    public async Task HandleEventAsync(PurchaseOrderReceivedEto eto)
    {
        // Setting reads, account lookups, duplicate checks and inserts all run inside this scope,
        // so each resolves against the event's tenant; the scope is restored when the block exits,
        // including on a throw.
        using (_currentTenant.Change(eto.TenantId))
        {
            // Idempotency rests on the journal ReferenceId, so a redelivered event with the same
            // reference posts no journal again. Zero or negative amounts are dropped rather than
            // posted as reversed legs.
            if (!await IsEnabledAsync() || eto.Amount <= 0m)
            {
                return;
            }

            // Both roots are resolved before the journal duplicate check, so a missing root throws
            // here even when the journal and payable already exist.
            var inventoryId = await ResolveRootAsync("InventoryAsset");
            var payablesId = await ResolveRootAsync("TradePayables");

            if (!await AlreadyPostedAsync(eto.ReferenceId))
            {
                await PostPairAsync(inventoryId, payablesId, eto.Amount, eto.ReceiptDate,
                    eto.ReferenceId, "PO receipt — perpetual stock-in",
                    EntryTypeEnum.StockReceipt, TransactionTypeEnum.Wa);
            }

            // Checked separately from the journal, so a redelivery after the journal posted but
            // before the payable was saved still creates the payable without posting the journal
            // twice.
            if (!await _payableRepository.AnyAsync(p => p.IncurReferenceId == eto.ReferenceId))
            {
                var payable = PayableEntity.Create(new CreatePayableArgs
                {
                    Id = _guidGenerator.Create(),
                    Amount = eto.Amount,
                    PayableDate = eto.ReceiptDate,
                    OriginType = PayableOriginEnum.System,
                    OriginId = eto.PurchaseOrderId,
                    SupplierId = eto.SupplierId,
                    SupplierName = eto.SupplierName,
                    Memo = "Auto-payable from PO receipt",
                    BranchId = eto.BranchId,
                    IncurReferenceId = eto.ReferenceId
                });
                // The true argument asks the repository to save immediately rather than waiting
                // for the surrounding unit of work.
                await _payableRepository.InsertAsync(payable, true);
            }
        }
    }

    public async Task HandleEventAsync(StockConsumedEto eto)
    {
        using (_currentTenant.Change(eto.TenantId))
        {
            // Conditions short-circuit left to right, so the journal query runs only when posting
            // is enabled and the amount is positive; zero or negative COGS is dropped silently.
            if (!await IsEnabledAsync() || eto.CogsAmount <= 0m || await AlreadyPostedAsync(eto.ReferenceId))
            {
                return;
            }

            // Consumption moves value out of stock: debit COGS, credit InventoryAsset for
            // CogsAmount.
            var cogsId = await ResolveRootAsync("Cogs");
            var inventoryId = await ResolveRootAsync("InventoryAsset");

            await PostPairAsync(cogsId, inventoryId, eto.CogsAmount, eto.ConsumptionDate,
                eto.ReferenceId, "Stock consumption — COGS",
                EntryTypeEnum.StockConsumption, TransactionTypeEnum.Wa);
        }
    }

    /// <summary>
    /// Mirrors the consumption handler with the accounts swapped, debit InventoryAsset and credit
    /// COGS, tagged with the Reversal transaction type while keeping the StockConsumption entry
    /// type.
    /// </summary>
    public async Task HandleEventAsync(StockConsumptionReversedEto eto)
    {
        using (_currentTenant.Change(eto.TenantId))
        {
            if (!await IsEnabledAsync() || eto.CogsAmount <= 0m || await AlreadyPostedAsync(eto.ReferenceId))
            {
                return;
            }

            var inventoryId = await ResolveRootAsync("InventoryAsset");
            var cogsId = await ResolveRootAsync("Cogs");

            await PostPairAsync(inventoryId, cogsId, eto.CogsAmount, eto.ReversalDate,
                eto.ReferenceId, "Stock consumption reversal",
                EntryTypeEnum.StockConsumption, TransactionTypeEnum.Reversal);
        }
    }

    /// <summary>
    /// Each caller reads this inside its tenant scope, so the setting is evaluated for the event's
    /// tenant.
    /// </summary>
    private Task<bool> IsEnabledAsync() => _settingProvider.IsTrueAsync("GeneralLedger.PostCogsToGl");

    /// <summary>
    /// Matches any journal row with this reference, whatever its account or entry type.
    /// </summary>
    private Task<bool> AlreadyPostedAsync(string referenceId)
        => _journalRepository.AnyAsync(j => j.ReferenceId == referenceId);

    private async Task<Guid> ResolveRootAsync(string identifier)
    {
        // The identifier is passed in all three text positions; a failed result or a null value
        // ends in the throw below.
        var result = await _accountAppService.GetOrCreateByIdentifierAsync(identifier, identifier, identifier, null);
        if (!result.IsSuccess || result.Value == null)
        {
            // Thrown before any write, so nothing is posted for the event and the exception
            // propagates out of the handler.
            throw new Volo.Abp.Domain.Entities.EntityNotFoundException(
                "Ledger root account not found: " + identifier);
        }
        return result.Value.Id;
    }

    private async Task PostPairAsync(
        Guid debitAccountId,
        Guid creditAccountId,
        decimal amount,
        DateTime date,
        string referenceId,
        string notes,
        EntryTypeEnum entryType,
        TransactionTypeEnum transactionType)
    {
        // The debit leg has Credit null and the credit leg has Debit null, while both carry the
        // same amount, date, notes, reference and types, so the pair balances by construction.
        var legs = new List<CreateJournalDto>
        {
            NewLeg(debitAccountId, amount, null, date, referenceId, notes, entryType, transactionType),
            NewLeg(creditAccountId, null, amount, date, referenceId, notes, entryType, transactionType)
        };
        // Both legs go in one call so they are created together under the same reference. A
        // refused entry throws, so the event is not taken as handled.
        var result = await _journalAppService.CreateAsync(legs);
        if (result.IsFailed)
        {
            throw new Volo.Abp.UserFriendlyException(string.Join(", ", result.Errors));
        }
    }

    /// <summary>
    /// Debit and credit are nullable so each leg carries only one side; every leg is created with
    /// Pending status and the same fixed exchange rate.
    /// </summary>
    private static CreateJournalDto NewLeg(
        Guid accountId,
        decimal? debit,
        decimal? credit,
        DateTime date,
        string referenceId,
        string notes,
        EntryTypeEnum entryType,
        TransactionTypeEnum transactionType)
        => new()
        {
            AccountId = accountId,
            RequestDate = date,
            Debit = debit,
            Credit = credit,
            Notes = notes,
            ReferenceId = referenceId,
            ExchangeRate = 0m,
            TransactionType = transactionType,
            EntryType = entryType,
            Status = JournalStatusEnum.Pending
        };
}
