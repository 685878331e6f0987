// Stand-in for the maker's general ledger module (AbpEx.GeneralLedger): its entities live in a
// DbContext of their own on the same database as the RIS.
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;
using AbpEx.GeneralLedger.FixedAssets;

namespace AbpEx.GeneralLedger
{
    public class GeneralLedgerDbContext : AbpDbContext<GeneralLedgerDbContext>
    {
        public DbSet<FixedAssetEntity> FixedAssets { get; set; }

        public DbSet<FixedAssetDepreciationEntity> FixedAssetDepreciations { get; set; }

        public GeneralLedgerDbContext(DbContextOptions<GeneralLedgerDbContext> options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            builder.Entity<FixedAssetEntity>(b => b.ToTable("GlFixedAssets"));
            builder.Entity<FixedAssetDepreciationEntity>(b => b.ToTable("GlFixedAssetDepreciations"));
            base.OnModelCreating(builder);
        }
    }

    public class GeneralLedgerApplicationModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddAbpDbContext<GeneralLedgerDbContext>(options => options.AddDefaultRepositories(true));
        }
    }
}
