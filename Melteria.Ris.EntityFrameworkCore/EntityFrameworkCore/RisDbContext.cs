using Melteria.Ris.DoseUnit;
using Melteria.Ris.PatientDoseBalance;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Melteria.Ris.EntityFrameworkCore;

public class RisDbContext : AbpDbContext<RisDbContext>
{
    public DbSet<DoseUnitEntity> DoseUnits { get; set; }

    public DbSet<PatientDoseBalanceEntity> PatientDoseBalances { get; set; }

    public RisDbContext(DbContextOptions<RisDbContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        builder.ConfigureRis();
        base.OnModelCreating(builder);
    }
}
