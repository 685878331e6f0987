// Stand-in for the fixed assets of the maker's general ledger module: straight-line monthly
// depreciation of each active asset, posted to the ledger as depreciation expense against
// accumulated depreciation.
using AbpEx.GeneralLedger.Account;
using AbpEx.GeneralLedger.Journal;
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace AbpEx.GeneralLedger.FixedAssets
{
    public enum FixedAssetStatus
    {
        Active,
        FullyDepreciated,
        Disposed
    }

    public class FixedAssetEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public Guid? TenantId { get; set; }
        public string Name { get; set; }
        public decimal Cost { get; set; }
        public decimal SalvageValue { get; set; }
        public int UsefulLifeMonths { get; set; }
        public DateTime InServiceDate { get; set; }
        public FixedAssetStatus Status { get; set; }
        public decimal AccumulatedDepreciation { get; set; }

        /// <summary>First day of the last month whose depreciation was posted.</summary>
        public DateTime? LastDepreciatedPeriod { get; set; }

        public FixedAssetEntity()
        {
        }

        public FixedAssetEntity(Guid id, Guid? tenantId, string name, decimal cost, decimal salvageValue, int usefulLifeMonths, DateTime inServiceDate)
            : base(id)
        {
            TenantId = tenantId;
            Name = name;
            Cost = cost;
            SalvageValue = salvageValue;
            UsefulLifeMonths = usefulLifeMonths;
            InServiceDate = inServiceDate;
            Status = FixedAssetStatus.Active;
        }

        public decimal MonthlyDepreciation => Math.Round((Cost - SalvageValue) / UsefulLifeMonths, 2);
    }

    public class FixedAssetDepreciationEntity : CreationAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public Guid? TenantId { get; set; }
        public Guid FixedAssetId { get; set; }
        public DateTime Period { get; set; }
        public decimal Amount { get; set; }

        public FixedAssetDepreciationEntity()
        {
        }

        public FixedAssetDepreciationEntity(Guid id, Guid? tenantId, Guid fixedAssetId, DateTime period, decimal amount) : base(id)
        {
            TenantId = tenantId;
            FixedAssetId = fixedAssetId;
            Period = period;
            Amount = amount;
        }
    }

    public class DepreciationRunResultDto
    {
        public int PeriodsPosted { get; set; }
        public decimal TotalAmountPosted { get; set; }
    }

    public class FixedAssetDepreciationAppService : ApplicationService
    {
        private readonly IRepository<FixedAssetEntity, Guid> _assetRepository;
        private readonly IRepository<FixedAssetDepreciationEntity, Guid> _depreciationRepository;
        private readonly IAccountAppService _accountAppService;
        private readonly IJournalAppService _journalAppService;

        public FixedAssetDepreciationAppService(IRepository<FixedAssetEntity, Guid> assetRepository,
            IRepository<FixedAssetDepreciationEntity, Guid> depreciationRepository,
            IAccountAppService accountAppService,
            IJournalAppService journalAppService)
        {
            _assetRepository = assetRepository;
            _depreciationRepository = depreciationRepository;
            _accountAppService = accountAppService;
            _journalAppService = journalAppService;
        }

        /// <summary>
        /// Posts, for every active asset of the current tenant, each month that has ended before
        /// asOf (today when null) and is not yet posted; the last month takes only what is left
        /// above the salvage value. Each month is also journaled, dated its last day: debit
        /// DepreciationExpense, credit AccumulatedDepreciation. When the ledger refuses an asset's
        /// journals the run stops with its errors, leaving that asset unposted.
        /// </summary>
        public virtual async Task<ResultDto<DepreciationRunResultDto>> RunDueDepreciationAsync(DateTime? asOf)
        {
            // Runs in a unit of work of its own when the caller has none, as ABP runs every
            // application service call.
            using var uow = UnitOfWorkManager.Begin(new AbpUnitOfWorkOptions(true));
            var result = await PostDueDepreciationAsync(asOf);
            if (result.IsSuccess)
            {
                await uow.CompleteAsync();
            }
            return result;
        }

        private async Task<ResultDto<DepreciationRunResultDto>> PostDueDepreciationAsync(DateTime? asOf)
        {
            var currentMonth = FirstOfMonth(asOf ?? Clock.Now);
            var result = new DepreciationRunResultDto();
            var assets = await _assetRepository.GetListAsync(x => x.Status == FixedAssetStatus.Active);
            Guid? expenseAccountId = null;
            Guid? accumulatedAccountId = null;
            foreach (var asset in assets)
            {
                var period = asset.LastDepreciatedPeriod?.AddMonths(1) ?? FirstOfMonth(asset.InServiceDate);
                var depreciable = asset.Cost - asset.SalvageValue;
                var accumulated = asset.AccumulatedDepreciation;
                var months = new List<(DateTime Period, decimal Amount)>();
                while (period < currentMonth && accumulated < depreciable)
                {
                    var amount = Math.Min(asset.MonthlyDepreciation, depreciable - accumulated);
                    months.Add((period, amount));
                    accumulated += amount;
                    period = period.AddMonths(1);
                }

                if (months.Count > 0)
                {
                    expenseAccountId ??= await GetAccountIdAsync("DepreciationExpense");
                    accumulatedAccountId ??= await GetAccountIdAsync("AccumulatedDepreciation");
                    var legs = new List<CreateJournalDto>();
                    foreach (var (month, amount) in months)
                    {
                        legs.Add(NewLeg(expenseAccountId.Value, amount, null, asset, month));
                        legs.Add(NewLeg(accumulatedAccountId.Value, null, amount, asset, month));
                    }
                    var posted = await _journalAppService.CreateAsync(legs);
                    if (posted.IsFailed)
                    {
                        return Result.Fail<DepreciationRunResultDto>(posted.Errors).ToResultDto();
                    }
                }

                foreach (var (month, amount) in months)
                {
                    await _depreciationRepository.InsertAsync(new FixedAssetDepreciationEntity(GuidGenerator.Create(), asset.TenantId, asset.Id, month, amount));
                    asset.AccumulatedDepreciation += amount;
                    asset.LastDepreciatedPeriod = month;
                    result.PeriodsPosted++;
                    result.TotalAmountPosted += amount;
                }
                if (asset.AccumulatedDepreciation >= depreciable)
                {
                    asset.Status = FixedAssetStatus.FullyDepreciated;
                }
                await _assetRepository.UpdateAsync(asset);
            }
            return Result.Ok(result).ToResultDto();
        }

        private async Task<Guid> GetAccountIdAsync(string identifier)
        {
            var account = await _accountAppService.GetOrCreateByIdentifierAsync(identifier, identifier, identifier);
            if (account.IsFailed)
            {
                throw new InvalidOperationException($"Ledger account {identifier} is unavailable: {string.Join(", ", account.Errors.Select(e => e.Message))}");
            }
            return account.Value.Id;
        }

        private static CreateJournalDto NewLeg(Guid accountId, decimal? debit, decimal? credit, FixedAssetEntity asset, DateTime period) => new()
        {
            AccountId = accountId,
            Debit = debit,
            Credit = credit,
            RequestDate = period.AddMonths(1).AddDays(-1),
            ReferenceId = $"DEPR_{asset.Id}_{period:yyyyMM}",
            Notes = $"Depreciation of {asset.Name} for {period:yyyy-MM}",
            EntryType = EntryTypeEnum.Depreciation,
            TransactionType = debit.HasValue ? TransactionTypeEnum.Debit : TransactionTypeEnum.Credit,
            Status = JournalStatusEnum.Posted
        };

        private static DateTime FirstOfMonth(DateTime date) => new(date.Year, date.Month, 1);
    }
}
