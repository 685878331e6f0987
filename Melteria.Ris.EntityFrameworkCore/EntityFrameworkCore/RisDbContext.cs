/*
 * EF Core context for the RIS tables. It exposes a DbSet for each aggregate or child entity that
 * is queried on its own and applies the module's model configuration through ConfigureRis. Owned
 * types, such as money values, snapshots and order service lines, have no DbSet; they are mapped
 * inside their owners.
 */
using Melteria.Ris.DoseUnit;
using Melteria.Ris.PatientDoseBalance;
using Melteria.Ris.Order;
using Melteria.Ris.OrderService;
using Melteria.Ris.RefundReasons;
using Melteria.Ris.Reservation;
using Melteria.Ris.UserShift;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Melteria.Ris.EntityFrameworkCore;

public class RisDbContext : AbpDbContext<RisDbContext>
{
    public DbSet<DoseUnitEntity> DoseUnits { get; set; }

    public DbSet<PatientDoseBalanceEntity> PatientDoseBalances { get; set; }

    public DbSet<UserShiftEntity> UserShifts { get; set; }

    public DbSet<PatientRefundReasonsEntity> PatientRefundReasons { get; set; }

    public DbSet<OrderEntity> Orders { get; set; }

    public DbSet<OrderMoneyEntity> OrderMoneys { get; set; }

    public DbSet<OrderPaymentEntity> OrderPayments { get; set; }

    public DbSet<OrderLog> OrderLogs { get; set; }

    public DbSet<OrderServiceEntity> OrderServices { get; set; }

    public DbSet<ReservationEntity> Reservations { get; set; }

    public DbSet<ReservationServiceEntity> ReservationServices { get; set; }

    public DbSet<ReservationPaymentEntity> ReservationPayments { get; set; }

    public RisDbContext(DbContextOptions<RisDbContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        builder.ConfigureRis();
        base.OnModelCreating(builder);
    }
}
