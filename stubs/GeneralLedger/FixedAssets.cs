// Stand-in for the fixed assets of the maker's general ledger module: straight-line monthly
// depreciation of each active asset.
using FluentResults;
using Melteria.Shared.Common;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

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

        public FixedAssetDepreciationAppService(IRepository<FixedAssetEntity, Guid> assetRepository,
            IRepository<FixedAssetDepreciationEntity, Guid> depreciationRepository)
        {
            _assetRepository = assetRepository;
            _depreciationRepository = depreciationRepository;
        }

        /// <summary>
        /// Posts, for every active asset of the current tenant, each month that has ended before
        /// asOf (today when null) and is not yet posted; the last month takes only what is left
        /// above the salvage value.
        /// </summary>
        public virtual async Task<ResultDto<DepreciationRunResultDto>> RunDueDepreciationAsync(DateTime? asOf)
        {
            var currentMonth = FirstOfMonth(asOf ?? Clock.Now);
            var result = new DepreciationRunResultDto();
            var assets = await _assetRepository.GetListAsync(x => x.Status == FixedAssetStatus.Active);
            foreach (var asset in assets)
            {
                var period = asset.LastDepreciatedPeriod?.AddMonths(1) ?? FirstOfMonth(asset.InServiceDate);
                var depreciable = asset.Cost - asset.SalvageValue;
                while (period < currentMonth && asset.AccumulatedDepreciation < depreciable)
                {
                    var amount = Math.Min(asset.MonthlyDepreciation, depreciable - asset.AccumulatedDepreciation);
                    await _depreciationRepository.InsertAsync(new FixedAssetDepreciationEntity(GuidGenerator.Create(), asset.TenantId, asset.Id, period, amount));
                    asset.AccumulatedDepreciation += amount;
                    asset.LastDepreciatedPeriod = period;
                    result.PeriodsPosted++;
                    result.TotalAmountPosted += amount;
                    period = period.AddMonths(1);
                }
                if (asset.AccumulatedDepreciation >= depreciable)
                {
                    asset.Status = FixedAssetStatus.FullyDepreciated;
                }
                await _assetRepository.UpdateAsync(asset);
            }
            return Result.Ok(result).ToResultDto();
        }

        private static DateTime FirstOfMonth(DateTime date) => new(date.Year, date.Month, 1);
    }
}
