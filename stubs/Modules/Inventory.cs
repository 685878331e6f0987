// Stand-in for the maker's Inventory module: stock alerts computed from the products and lots of
// the seed ("inventoryProducts").
using Melteria.Stubs;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Melteria.Inventory
{
    public class InventoryApplicationModule : AbpModule
    {
    }

    public class SeedInventoryProduct
    {
        public Guid Id { get; set; }
        public Guid? TenantId { get; set; }
        public string Name { get; set; }
        public decimal ReorderLevel { get; set; }
        public List<SeedInventoryLot> Lots { get; set; } = new();
    }

    public class SeedInventoryLot
    {
        public string LotNumber { get; set; }
        public decimal Quantity { get; set; }
        public DateTime? ExpiryDate { get; set; }
    }
}

namespace Melteria.Inventory.Alerts
{
    public class LowStockAlertDto
    {
        public Guid? TenantId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductName { get; set; }
        public decimal OnHand { get; set; }
        public decimal ReorderLevel { get; set; }
    }

    public class ExpiringLotAlertDto
    {
        public Guid? TenantId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductName { get; set; }
        public string LotNumber { get; set; }
        public decimal Quantity { get; set; }
        public DateTime ExpiryDate { get; set; }
    }

    public interface IInventoryAlertEvaluator
    {
        Task<List<LowStockAlertDto>> GetLowStockAsync();

        Task<List<ExpiringLotAlertDto>> GetExpiringAsync();
    }

    /// <summary>
    /// A product is low when its lots hold no more than its reorder level; a lot is expiring when
    /// it still holds stock and expires within Inventory:ExpiryWarningDays (30 by default).
    /// </summary>
    public class InventoryAlertEvaluator : IInventoryAlertEvaluator, ITransientDependency
    {
        private readonly SeedStore _store;
        private readonly int _warningDays;

        public InventoryAlertEvaluator(SeedStore store, IConfiguration configuration)
        {
            _store = store;
            _warningDays = configuration.GetValue("Inventory:ExpiryWarningDays", 30);
        }

        private List<Melteria.Inventory.SeedInventoryProduct> Products => _store.List<Melteria.Inventory.SeedInventoryProduct>("inventoryProducts");

        public Task<List<LowStockAlertDto>> GetLowStockAsync() => Task.FromResult(Products
            .Select(p => new LowStockAlertDto
            {
                TenantId = p.TenantId,
                ProductId = p.Id,
                ProductName = p.Name,
                OnHand = p.Lots.Sum(l => l.Quantity),
                ReorderLevel = p.ReorderLevel
            })
            .Where(a => a.OnHand <= a.ReorderLevel)
            .ToList());

        public Task<List<ExpiringLotAlertDto>> GetExpiringAsync()
        {
            var limit = DateTime.Today.AddDays(_warningDays);
            return Task.FromResult(Products
                .SelectMany(p => p.Lots
                    .Where(l => l.Quantity > 0 && l.ExpiryDate.HasValue && l.ExpiryDate.Value <= limit)
                    .Select(l => new ExpiringLotAlertDto
                    {
                        TenantId = p.TenantId,
                        ProductId = p.Id,
                        ProductName = p.Name,
                        LotNumber = l.LotNumber,
                        Quantity = l.Quantity,
                        ExpiryDate = l.ExpiryDate.Value
                    }))
                .ToList());
        }
    }
}

namespace Melteria.Inventory.DistributedEvents
{
    /// <summary>Goods of a purchase order were received into stock.</summary>
    public class PurchaseOrderReceivedEto
    {
        public Guid? TenantId { get; set; }
        public string ReferenceId { get; set; }
        public Guid PurchaseOrderId { get; set; }
        public Guid? SupplierId { get; set; }
        public string SupplierName { get; set; }
        public Guid? BranchId { get; set; }
        public decimal Amount { get; set; }
        public DateTime ReceiptDate { get; set; }
    }

    /// <summary>Stock was consumed at its cost.</summary>
    public class StockConsumedEto
    {
        public Guid? TenantId { get; set; }
        public string ReferenceId { get; set; }
        public decimal CogsAmount { get; set; }
        public DateTime ConsumptionDate { get; set; }
    }

    /// <summary>A consumption was undone; its ReferenceId is the reversal's own.</summary>
    public class StockConsumptionReversedEto
    {
        public Guid? TenantId { get; set; }
        public string ReferenceId { get; set; }
        public decimal CogsAmount { get; set; }
        public DateTime ReversalDate { get; set; }
    }
}
