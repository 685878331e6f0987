using System.Security.Claims;
using AbpEx.GeneralLedger;
using AbpEx.GeneralLedger.Journal;
using Melteria.Masterdata.Enums;
using Melteria.Ris.Enums;
using Melteria.Ris.Order;
using Melteria.Ris.OrderService;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;
using Xunit;

namespace Melteria.Ris;

/// <summary>A receptionist at the seed branch, and a paid order of one cash service (1200 less 10%, so 1080 due).</summary>
internal static class PaidOrders
{
    public const string Receptionist = "9b000000-0000-4000-8000-000000000010";

    public static IDisposable As(string userId) => CurrentUser.Change(new ClaimsPrincipal(new ClaimsIdentity(new[]
    {
        new Claim(ClaimTypes.NameIdentifier, userId),
        new Claim(ClaimTypes.Name, "reception1"),
        new Claim("branchid", "1b000000-0000-4000-8000-000000000001")
    }, "Test")));

    public static async Task<Guid> CreateAsync(RisTestFixture fixture, decimal paid, string patientNo = "1", int hour = 10)
    {
        var created = await fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IOrderAppService>().CreateAsync(new CreateUpdateOrderDto
        {
            Patient = new OrderValueObjectWithCodeDto(Guid.Parse("8b000000-0000-4000-8000-00000000000" + patientNo), "Patient " + patientNo, "P-000" + patientNo),
            ReferringPhysician = new OrderValueObjectDto(Guid.Parse("ab000000-0000-4000-8000-000000000001"), "Dr. Youssef Nabil"),
            OrderDate = new DateTime(2026, 12, 15, hour, 0, 0),
            Priority = PriorityEnum.Normal,
            PatientClass = PatientClassEnum.OutPatient,
            Payments = new() { new OrderPaymentsDto { Type = "Cash", Amount = paid } },
            Services = new List<CreateOrderServiceDto>
            {
                new()
                {
                    BranchId = Guid.Parse("1b000000-0000-4000-8000-000000000001"), BranchName = "Downtown Imaging Centre",
                    RoomId = Guid.Parse("2b000000-0000-4000-8000-000000000001"), RoomName = "CT Room 1",
                    ModalityId = Guid.Parse("3b000000-0000-4000-8000-000000000001"), ModalityName = "CT Scanner 128",
                    ProviderId = Guid.Parse("6b000000-0000-4000-8000-000000000001"), ProviderName = "Cash",
                    CoveragePlanId = Guid.Parse("7b000000-0000-4000-8000-000000000001"), CoveragePlanName = "Cash",
                    CoveragePlanServiceId = Guid.NewGuid(),
                    ServiceId = Guid.Parse("4b000000-0000-4000-8000-000000000001"), ServiceName = "CT Chest",
                    PatientPrice = 1200, DiscountValue = 10, isPercentageDiscount = true, Quantity = 1
                }
            }
        }));
        Assert.True(created.IsSuccess, string.Join("; ", created.Errors));
        return created.Value.Id;
    }

    public static Task<List<JournalEntity>> JournalsAsync(RisTestFixture fixture) => fixture.WithUnitOfWorkAsync(async sp =>
        await (await sp.GetRequiredService<IRepository<JournalEntity, Guid>>().GetQueryableAsync()).ToListAsync());
}

public class OrderLedgerTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public OrderLedgerTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task A_paid_order_posts_balanced_journals_and_a_partial_refund_lowers_the_refundable_amount()
    {
        using (PaidOrders.As(PaidOrders.Receptionist))
        {
            var orderId = await PaidOrders.CreateAsync(_fixture, paid: 1500);
            var journals = await PaidOrders.JournalsAsync(_fixture);
            Assert.Equal(1200m, journals.Where(j => j.EntryType == EntryTypeEnum.Consultation).Sum(j => j.Credit));
            Assert.Equal(1500m, journals.Where(j => j.EntryType == EntryTypeEnum.Payment).Sum(j => j.Debit));
            Assert.Equal(journals.Sum(j => j.Debit), journals.Sum(j => j.Credit));

            Task<decimal> RefundableAsync() => _fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IOrderRefundAppService>().GetRefundableAmountAsync(orderId));
            Assert.Equal(420m, await RefundableAsync());
            await _fixture.WithUnitOfWorkAsync(async sp =>
            {
                await sp.GetRequiredService<IOrderRefundAppService>().RefundAsync(new RefundOrderRequest { OrderId = orderId, Amount = 100, PaymentMethod = "Cash", RefundReason = "Overpaid" });
                return true;
            });
            Assert.Equal(320m, await RefundableAsync());

            var refund = (await PaidOrders.JournalsAsync(_fixture)).Where(j => j.EntryType == EntryTypeEnum.Refund).ToList();
            Assert.Equal(2, refund.Count);
            Assert.Equal(100m, refund.Sum(j => j.Debit));
            Assert.Equal(100m, refund.Sum(j => j.Credit));
        }
    }
}
