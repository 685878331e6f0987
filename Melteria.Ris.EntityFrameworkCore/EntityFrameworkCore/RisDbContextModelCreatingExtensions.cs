using Melteria.Ris.DoseUnit;
using Melteria.Ris.PatientDoseBalance;
using Microsoft.EntityFrameworkCore;

namespace Melteria.Ris.EntityFrameworkCore;

public static class RisDbContextModelCreatingExtensions
{
    public static void ConfigureRis(this ModelBuilder builder)
    {
        builder.Entity<DoseUnitEntity>(b =>
        {
            b.ToTable("RisDoseUnits");
            b.Property(x => x.Name).IsRequired().HasMaxLength(DoseUnitConsts.MaxNameLength);
            b.Property(x => x.Symbol).IsRequired().HasMaxLength(DoseUnitConsts.MaxSymbolLength);
        });

        builder.Entity<PatientDoseBalanceEntity>(b =>
        {
            b.ToTable("RisPatientDoseBalances");
            b.HasOne(x => x.DoseUnit).WithMany().HasForeignKey(x => x.DoseUnitId);
            b.HasIndex(x => new { x.PatientId, x.Year });
        });
    }
}
