// Stand-in for the maker's general ledger module (AbpEx.GeneralLedger): its entities live in a
// DbContext of their own on the same database as the RIS.
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;
using AbpEx.GeneralLedger.Account;
using AbpEx.GeneralLedger.FixedAssets;
using AbpEx.GeneralLedger.Journal;
using AbpEx.GeneralLedger.Payables;

namespace AbpEx.GeneralLedger
{
    public class GeneralLedgerDbContext : AbpDbContext<GeneralLedgerDbContext>
    {
        public DbSet<AccountEntity> Accounts { get; set; }

        public DbSet<JournalEntity> Journals { get; set; }

        public DbSet<PayableEntity> Payables { get; set; }

        public DbSet<FixedAssetEntity> FixedAssets { get; set; }

        public DbSet<FixedAssetDepreciationEntity> FixedAssetDepreciations { get; set; }

        public GeneralLedgerDbContext(DbContextOptions<GeneralLedgerDbContext> options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder builder)
        {
            builder.Entity<AccountEntity>(b =>
            {
                b.ToTable("GlAccounts");
                b.Property(x => x.Identifier).IsRequired().HasMaxLength(128);
                b.HasIndex(x => new { x.TenantId, x.Identifier }).IsUnique().AreNullsDistinct(false);
                b.HasIndex(x => x.ParentId);
            });
            builder.Entity<JournalEntity>(b =>
            {
                b.ToTable("GlJournals");
                b.HasIndex(x => x.AccountId);
                b.HasIndex(x => x.EntryId);
                b.HasIndex(x => x.ReferenceId);
                b.HasIndex(x => x.OrderId);
            });
            builder.Entity<PayableEntity>(b =>
            {
                b.ToTable("GlPayables");
                b.HasIndex(x => x.IncurReferenceId);
            });
            builder.Entity<FixedAssetEntity>(b => b.ToTable("GlFixedAssets"));
            builder.Entity<FixedAssetDepreciationEntity>(b => b.ToTable("GlFixedAssetDepreciations"));
            base.OnModelCreating(builder);
        }
    }

    public class GeneralLedgerApplicationModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddAbpDbContext<GeneralLedgerDbContext>();
        }
    }
}
