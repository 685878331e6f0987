/*
 * Maps the RIS entities to tables whose names begin with the Ris prefix, configuring keys, unique
 * codes, indexes, relationships and owned types. Money values go through OwnsMoney as required
 * owned types, so their columns sit in the owner's table and loading always yields a Money
 * instance. Discount values are stored as JSON text in a single column instead. Single snapshot
 * value objects become columns of the owner row, and collections of them get their own tables.
 * Child entities whose Id is set by the domain are marked ValueGeneratedNever, so EF Core inserts
 * the given key.
 */
using Melteria.Ris.DoseUnit;
using Melteria.Ris.PatientDoseBalance;
using System.Text.Json;
using Melteria.Ris.Order;
using Melteria.Ris.OrderService;
using Melteria.Ris.RefundReasons;
using Melteria.Ris.Reservation;
using Melteria.Ris.UserShift;
using Melteria.Ris.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Melteria.Ris.EntityFrameworkCore;

public static class RisDbContextModelCreatingExtensions
{
    /// <summary>
    /// Every table name starts with this; for example, Prefix + "Orders" gives RisOrders.
    /// </summary>
    private const string Prefix = "Ris";

    public static void ConfigureRis(this ModelBuilder builder)
    {
        builder.Entity<DoseUnitEntity>(b =>
        {
            b.ToTable(Prefix + "DoseUnits");
            b.Property(x => x.Name).IsRequired().HasMaxLength(DoseUnitConsts.MaxNameLength);
            b.Property(x => x.Symbol).IsRequired().HasMaxLength(DoseUnitConsts.MaxSymbolLength);
        });

        builder.Entity<PatientDoseBalanceEntity>(b =>
        {
            b.ToTable(Prefix + "PatientDoseBalances");
            // WithMany() has no inverse, so a dose unit carries no collection of balances; each
            // balance points to one unit through DoseUnitId.
            b.HasOne(x => x.DoseUnit).WithMany().HasForeignKey(x => x.DoseUnitId);
            // Serves the repository's queries, which all filter by patient and year.
            b.HasIndex(x => new { x.PatientId, x.Year });
        });

        builder.Entity<UserShiftEntity>(b =>
        {
            b.ToTable(Prefix + "UserShifts");
            // Matches the open-shift lookup by user and status.
            b.HasIndex(x => new { x.UserId, x.Status });
        });

        builder.Entity<PatientRefundReasonsEntity>(b =>
        {
            b.ToTable(Prefix + "PatientRefundReasons");
            b.OwnsMoney(x => x.Amount);
        });

        builder.Entity<OrderEntity>(b =>
        {
            b.ToTable(Prefix + "Orders");
            b.HasKey(x => x.Id);
            // Order codes are unique in the database, so saving a second order with an existing
            // code fails.
            b.HasIndex(x => x.Code).IsUnique();
            b.OwnsOne(x => x.Patient);
            b.OwnsOne(x => x.ReferringPhysician);
            b.OwnsOne(x => x.CancellationReason);
            // Owned collections are saved and loaded only together with their order, each in its
            // own table.
            b.OwnsMany(x => x.Services, s => s.ToTable(Prefix + "OrderServiceLines"));
            b.OwnsMany(x => x.AttachedFiles, s => s.ToTable(Prefix + "OrderAttachedFiles"));
            b.OwnsMany(x => x.MedicalAttachedFiles, s => s.ToTable(Prefix + "OrderMedicalAttachedFiles"));
            b.OwnsMany(x => x.ProviderDocuments, s => s.ToTable(Prefix + "OrderProviderDocuments"));
            b.HasMany(x => x.ProviderExtraInputs).WithOne().HasForeignKey(x => x.OrderId);
            // One-to-one with the foreign key on the money record: OrderMoneyEntity.OrderId points
            // to the order.
            b.HasOne(x => x.OrderMoney).WithOne().HasForeignKey<OrderMoneyEntity>(x => x.OrderId);
            b.HasMany(x => x.OrderPayments).WithOne().HasForeignKey(x => x.OrderId);
            b.HasMany(x => x.Logs).WithOne().HasForeignKey(x => x.OrderId);
        });

        builder.Entity<OrderProviderExtraInputEntity>(b =>
        {
            b.ToTable(Prefix + "OrderProviderExtraInputs");
            b.HasKey(x => x.Id);
            b.Property(x => x.Id).ValueGeneratedNever();
        });

        builder.Entity<OrderLog>(b =>
        {
            b.ToTable(Prefix + "OrderLogs");
            b.HasKey(x => x.Id);
            b.Property(x => x.Id).ValueGeneratedNever();
        });

        builder.Entity<OrderMoneyEntity>(b =>
        {
            b.ToTable(Prefix + "OrderMoneys");
            b.HasKey(x => x.Id);
            b.Property(x => x.Id).ValueGeneratedNever();
            // The foreign key is named by string, so EF Core uses a shadow property called
            // OrderMoneyId when the line item has no member of that name.
            b.HasMany(x => x.OrderServiceLineItems).WithOne().HasForeignKey("OrderMoneyId");
            // The money record's totals and discounts are read from its lines wherever it is loaded.
            b.Navigation(x => x.OrderServiceLineItems).AutoInclude();
            b.Property(x => x.ExtraDiscount).HasConversion(d => DiscountToJson(d), s => DiscountFromJson(s));
            b.OwnsMoney(x => x.OrderTotalSales);
            b.OwnsMoney(x => x.OrderInsuranceTotalAmount);
            b.OwnsMoney(x => x.OrderPatientTotalAmount);
            b.OwnsMoney(x => x.OrderPatientNetTotalAmount);
            b.OwnsMoney(x => x.TotalDiscount);
            b.OwnsMoney(x => x.OrderNetTotal);
            b.OwnsMoney(x => x.PaidAmount);
            b.OwnsMoney(x => x.RemainingAmount);
        });

        builder.Entity<OrderServiceLineItem>(b =>
        {
            b.ToTable(Prefix + "OrderServiceLineItems");
            b.HasKey(x => x.Id);
            b.Property(x => x.Id).ValueGeneratedNever();
            // Nested ownership: the unit price owns its patient and insurance amounts, and all
            // three are required, so EF Core always creates them on load instead of leaving them
            // null.
            b.OwnsOne(x => x.UnitServicePrice, p =>
            {
                p.OwnsOne(x => x.PatientAmount);
                p.OwnsOne(x => x.InsuranceAmount);
                p.Navigation(x => x.PatientAmount).IsRequired();
                p.Navigation(x => x.InsuranceAmount).IsRequired();
            });
            b.Navigation(x => x.UnitServicePrice).IsRequired();
            b.OwnsMoney(x => x.PatientAmount);
            b.OwnsMoney(x => x.InsuranceAmount);
            b.OwnsMoney(x => x.TotalSalesAmount);
            b.OwnsMoney(x => x.DiscountedPatientAmount);
            b.Property(x => x.Discount).HasConversion(d => DiscountToJson(d), s => DiscountFromJson(s));
        });

        builder.Entity<OrderPaymentEntity>(b =>
        {
            b.ToTable(Prefix + "OrderPayments");
            b.HasKey(x => x.Id);
            b.Property(x => x.Id).ValueGeneratedNever();
            b.OwnsMoney(x => x.Amount);
        });

        builder.Entity<OrderServiceEntity>(b =>
        {
            b.ToTable(Prefix + "OrderServices");
            b.HasKey(x => x.Id);
            // The order snapshot is owned, and its OrderId is indexed for lookups of services by
            // order.
            b.OwnsOne(x => x.Order, o => o.HasIndex(x => x.OrderId));
            b.OwnsOne(x => x.Branch);
            b.OwnsOne(x => x.Room);
            b.OwnsOne(x => x.Modality);
            b.OwnsOne(x => x.Patient);
            b.OwnsOne(x => x.PerformingPhysician);
            b.OwnsOne(x => x.CancellationReason);
            // Worklist items get their own table, with an index on AccessionNumber for lookups by
            // that number.
            b.OwnsMany(x => x.WorklistItems, w =>
            {
                w.ToTable(Prefix + "OrderServiceWorklistItems");
                w.HasIndex(x => x.AccessionNumber);
            });
        });

        builder.Entity<ReservationEntity>(b =>
        {
            b.ToTable(Prefix + "Reservations");
            b.HasKey(x => x.Id);
            b.HasIndex(x => x.Code).IsUnique();
            b.OwnsOne(x => x.Patient);
            b.OwnsOne(x => x.Branch);
            b.OwnsOne(x => x.ReferringPhysician);
            b.OwnsOne(x => x.CancellationReason);
            b.OwnsMany(x => x.ProviderDocuments, d => d.ToTable(Prefix + "ReservationProviderDocuments"));
            // Reservation services are full entities linked by ReservationId rather than owned, so
            // they have their own DbSet and table and can be queried alone.
            b.HasMany(x => x.ResrvationServices).WithOne().HasForeignKey(x => x.ReservationId);
        });

        builder.Entity<ReservationServiceEntity>(b =>
        {
            b.ToTable(Prefix + "ReservationServices");
            b.HasKey(x => x.Id);
            b.Property(x => x.Id).ValueGeneratedNever();
        });

        builder.Entity<ReservationPaymentEntity>(b =>
        {
            b.ToTable(Prefix + "ReservationPayments");
            b.HasKey(x => x.Id);
            // Payments reference the reservation by an indexed ReservationId, with no navigation
            // configured here.
            b.HasIndex(x => x.ReservationId);
            b.OwnsMoney(x => x.Amount);
        });
    }

    /// <summary>
    /// Owns the Money property and marks the navigation required, so EF Core creates the Money
    /// instance on load instead of returning null.
    /// </summary>
    private static void OwnsMoney<T>(this EntityTypeBuilder<T> builder, System.Linq.Expressions.Expression<System.Func<T, Money>> money)
        where T : class
    {
        builder.OwnsOne(money);
        builder.Navigation(money).IsRequired();
    }

    /// <summary>
    /// Default serializer options are used in both directions, so stored property names must keep
    /// matching those of Discount.
    /// </summary>
    private static string DiscountToJson(Discount discount) => JsonSerializer.Serialize(discount);

    /// <summary>
    /// Malformed stored JSON makes the deserializer throw, so the row fails to load.
    /// </summary>
    private static Discount DiscountFromJson(string json) => JsonSerializer.Deserialize<Discount>(json);
}
