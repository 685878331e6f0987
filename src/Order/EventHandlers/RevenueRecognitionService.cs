/*
 * Moves deferred revenue for an order service from the unearned-revenue ledger account to the
 * revenue account, only when the RevenueRecognitionMode setting is Deferral. Two public triggers,
 * a verified study and a non-refundable cancellation, locate the order service and both funnel
 * into TryRecognizeAsync. That method checks that no income journal exists yet for the
 * order-service reference, that a deferral credit exists on the unearned account, and that the
 * line-item amount is positive. It then posts a two-leg journal of equal debit and credit.
 */
using AbpEx.GeneralLedger;
using AbpEx.GeneralLedger.Account;
using AbpEx.GeneralLedger.Journal;
using Melteria.Ris.Enums;
using Melteria.Ris.OrderService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Settings;

namespace Melteria.Ris.Order.EventHandlers
{
    public class RevenueRecognitionService : ITransientDependency
    {
        private readonly IJournalAppService _journalAppService;
        private readonly IAccountAppService _accountAppService;
        private readonly ISettingProvider _settingProvider;
        private readonly IRepository<JournalEntity, Guid> _journalRepository;
        private readonly IRepository<OrderServiceEntity, Guid> _orderServiceRepository;
        private readonly IOrderManager _orderManager;
        private readonly ILogger<RevenueRecognitionService> _logger;

        public RevenueRecognitionService(
            IJournalAppService journalAppService,
            IAccountAppService accountAppService,
            ISettingProvider settingProvider,
            IRepository<JournalEntity, Guid> journalRepository,
            IRepository<OrderServiceEntity, Guid> orderServiceRepository,
            IOrderManager orderManager,
            ILogger<RevenueRecognitionService> logger)
        {
            _journalAppService = journalAppService;
            _accountAppService = accountAppService;
            _settingProvider = settingProvider;
            _journalRepository = journalRepository;
            _orderServiceRepository = orderServiceRepository;
            _orderManager = orderManager;
            _logger = logger;
        }

        /// <summary>
        /// The comparison ignores case, so "deferral" also enables it. A missing setting (null)
        /// means off, and both triggers return at once.
        /// </summary>
        public async Task<bool> IsDeferralModeAsync()
        {
            var mode = await _settingProvider.GetOrNullAsync("GeneralLedger.RevenueRecognitionMode");
            return string.Equals(mode, "Deferral", StringComparison.OrdinalIgnoreCase);
        }

        // Trigger 1 — a study for this order service reaches VERIFIED.
        public async Task RecognizeForVerifiedStudyAsync(string studyUid, string accessionNumber)
        {
            if (!await IsDeferralModeAsync()) return;

            var service = await ResolveOrderServiceAsync(studyUid, accessionNumber);
            // A verified study is ignored when its service is already cancelled.
            if (service == null || service.OrderServiceStatus == OrderServiceStatusEnum.ServiceCancelled) return;

            await TryRecognizeAsync(service, "Revenue recognized — study verified");
        }

        // Trigger 2 — an order service is cancelled and forfeits (non-refundable).
        public async Task RecognizeForCancellationAsync(Guid orderServiceId)
        {
            if (!await IsDeferralModeAsync()) return;

            // An unknown id gives null and the method ends silently.
            var service = await _orderServiceRepository.FindAsync(orderServiceId);
            if (service == null) return;

            // Refundable cancellations keep the revenue deferred.
            if (service.Refundable && service.RefundablePercentage > 0) return;

            // A service flagged Refundable with percentage 0 still forfeits. For example,
            // Refundable=true with 0 reaches here, while Refundable=true with 50 does not.
            await TryRecognizeAsync(service, "Revenue recognized — non-refundable cancellation forfeiture");
        }

        private async Task TryRecognizeAsync(OrderServiceEntity service, string notes)
        {
            var orderId = service.Order.OrderId;
            var serviceId = service.ServiceId;
            // This key is used both to find the earlier deferral entries and to tag the new legs,
            // tying them to one order service. Example: "{orderId}_{serviceId}".
            var referenceId = $"{orderId}_{serviceId}";

            // Idempotency — one recognition journal per order service.
            var alreadyRecognized = await _journalRepository.AnyAsync(j =>
                j.ReferenceId == referenceId && j.EntryType == EntryTypeEnum.Income);
            // Any Income entry under the reference counts as already recognized, so a second
            // trigger for the same service posts nothing.
            if (alreadyRecognized) return;

            // Gets or creates the unearned root account and throws if that fails.
            var unearnedId = await ResolveRootAsync("UnearnedRevenue");

            // Only revenue that was deferred to the unearned account can be recognized.
            var wasDeferred = await _journalRepository.AnyAsync(j =>
                j.ReferenceId == referenceId && j.EntryType == default(EntryTypeEnum)
                && j.AccountId == unearnedId && j.Credit > 0m);
            // Deferral entries are matched by the default EntryTypeEnum value with a positive
            // credit on the unearned account. Without one, nothing is posted.
            if (!wasDeferred) return;

            // The revenue amount recognized is the service's total sales amount.
            var order = (await _orderManager.GetAsync(orderId)).Value;
            // Takes the first line item for this service. Missing order money, missing line items
            // or no match leave the amount at 0, which stops the method.
            var lineItem = order.OrderMoney?.OrderServiceLineItems?.FirstOrDefault(x => x.ServiceId == serviceId);
            var amount = lineItem?.TotalSalesAmount.Amount ?? 0m;
            if (amount <= 0m) return;

            var revenueId = await ResolveRootAsync("RevenueAccount");

            // Both legs share one UTC date, reference and notes. For example, an amount of 150
            // gives debit 150 on unearned and credit 150 on revenue, so the entry balances.
            var date = DateTime.UtcNow;
            var legs = new List<CreateJournalDto>
            {
                NewLeg(unearnedId, debit: amount, credit: null, date, referenceId, notes), // DR Unearned
                NewLeg(revenueId, debit: null, credit: amount, date, referenceId, notes),   // CR Service Revenue
            };
            // The legs carry EntryType Income, which is exactly what the idempotency check above
            // looks for on later triggers.
            await _journalAppService.CreateAsync(legs);
            _logger.LogInformation("Revenue recognized for {Ref}: {Amount} — {Notes}", referenceId, amount, notes);
        }

        /// <summary>
        /// Narrows by accession number in the database, then matches the study uid in memory by
        /// comparing the stored value's text case-insensitively. Returns null when nothing matches
        /// and the first candidate when several do.
        /// </summary>
        private async Task<OrderServiceEntity?> ResolveOrderServiceAsync(string studyUid, string accessionNumber)
        {
            var query = await _orderServiceRepository.GetQueryableAsync();
            var candidates = await query
                .Where(os => os.WorklistItems.Any(wl => wl.AccessionNumber == accessionNumber))
                .ToListAsync();
            return candidates.FirstOrDefault(x => x.WorklistItems.Any(wl => wl.StudyUid.HasValue && string.Equals(wl.StudyUid.Value.ToString(), studyUid, StringComparison.OrdinalIgnoreCase)));
        }

        private async Task<Guid> ResolveRootAsync(string identifier)
        {
            var result = await _accountAppService.GetOrCreateByIdentifierAsync(
                identifier, identifier, identifier, null);
            // A failed result or a missing account both throw, which ends recognition before any
            // leg is posted.
            if (!result.IsSuccess || result.Value == null)
                throw new EntityNotFoundException("Ledger root account not found: " + identifier);
            return result.Value.Id;
        }

        /// <summary>
        /// Every leg gets ExchangeRate 0, TransactionType Debit, EntryType Income and status
        /// Recorded, whichever side it posts to. The side left null stays unset.
        /// </summary>
        private static CreateJournalDto NewLeg(
            Guid accountId, decimal? debit, decimal? credit, DateTime date, string referenceId, string notes)
        {
            return new CreateJournalDto
            {
                AccountId = accountId,
                RequestDate = date,
                Debit = debit,
                Credit = credit,
                Notes = notes,
                ReferenceId = referenceId,
                ExchangeRate = 0,
                TransactionType = TransactionTypeEnum.Debit,
                EntryType = EntryTypeEnum.Income,
                Status = JournalStatusEnum.Recorded,
            };
        }
    }
}
