using System.Security.Claims;
using Melteria.Masterdata.Enums;
using Melteria.Ris.Enums;
using Melteria.Ris.Order;
using Melteria.Ris.OrderService;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Users;
using Xunit;

namespace Melteria.Ris;

public class OrderAppServiceTests : IClassFixture<RisTestFixture>
{
    private static readonly Guid Branch = Guid.Parse("1b000000-0000-4000-8000-000000000001");
    private readonly RisTestFixture _fixture;

    public OrderAppServiceTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task An_order_is_created_with_reservations_worklist_money_and_log_and_read_back()
    {
        var receptionist = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, "9b000000-0000-4000-8000-000000000010") }, "Test"));
        using (CurrentUser.Change(receptionist))
        {
            var created = await _fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IOrderAppService>().CreateAsync(new CreateUpdateOrderDto
            {
                Patient = new OrderValueObjectWithCodeDto(Guid.Parse("8b000000-0000-4000-8000-000000000001"), "Omar Hassan", "P-0001"),
                ReferringPhysician = new OrderValueObjectDto(Guid.Parse("ab000000-0000-4000-8000-000000000001"), "Dr. Youssef Nabil"),
                OrderDate = new DateTime(2026, 12, 15, 10, 0, 0),
                Priority = PriorityEnum.Normal,
                PatientClass = PatientClassEnum.OutPatient,
                ExtraDiscount = 50,
                Payments = new() { new OrderPaymentsDto { Type = "Cash", Amount = 500 } },
                Services = new List<CreateOrderServiceDto>
                {
                    new()
                    {
                        BranchId = Branch, BranchName = "Downtown Imaging Centre",
                        RoomId = Guid.Parse("2b000000-0000-4000-8000-000000000001"), RoomName = "CT Room 1",
                        ModalityId = Guid.Parse("3b000000-0000-4000-8000-000000000001"), ModalityName = "CT Scanner 128",
                        ProviderId = Guid.Parse("6b000000-0000-4000-8000-000000000001"), ProviderName = "Cash",
                        CoveragePlanId = Guid.Parse("7b000000-0000-4000-8000-000000000001"), CoveragePlanName = "Cash",
                        CoveragePlanServiceId = Guid.NewGuid(),
                        ServiceId = Guid.Parse("4b000000-0000-4000-8000-000000000001"), ServiceName = "CT Chest",
                        PatientPrice = 1200, DiscountValue = 10, isPercentageDiscount = true, Quantity = 1
                    },
                    new()
                    {
                        BranchId = Branch, BranchName = "Downtown Imaging Centre",
                        RoomId = Guid.Parse("2b000000-0000-4000-8000-000000000002"), RoomName = "MRI Room 1",
                        ModalityId = Guid.Parse("3b000000-0000-4000-8000-000000000002"), ModalityName = "MRI 1.5T",
                        ProviderId = Guid.Parse("6b000000-0000-4000-8000-000000000002"), ProviderName = "National Insurance",
                        CoveragePlanId = Guid.Parse("7b000000-0000-4000-8000-000000000002"), CoveragePlanName = "National Insurance Gold",
                        CoveragePlanServiceId = Guid.NewGuid(),
                        ServiceId = Guid.Parse("4b000000-0000-4000-8000-000000000003"), ServiceName = "MRI Knee",
                        Quantity = 1, RequireLTRT = true, Side = LateralityEnum.LT
                    }
                }
            }));
            Assert.True(created.IsSuccess, string.Join("; ", created.Errors));
            Assert.All(created.Value.Services, s => Assert.NotNull(s.ReservationId));

            var order = await _fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IOrderAppService>().GetAsync(created.Value.Id));
            Assert.Equal(OrderStatusEnum.Pending, order.Value.Status);
            Assert.Equal(2, order.Value.Services.Count);

            var worklist = await _fixture.WithUnitOfWorkAsync(async sp =>
                (await sp.GetRequiredService<IOrderServiceManager>().GetByOrderIdAsync(created.Value.Id)).SelectMany(s => s.WorklistItems).Select(w => w.Laterality).ToList());
            Assert.Equal(new[] { LateralityEnum.None, LateralityEnum.RT, LateralityEnum.LT }, worklist.OrderBy(l => l));

            var money = await _fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IOrderAppService>().GetOrderMoneyAsync(created.Value.Id));
            Assert.Equal(500m, money.Value.PaidAmount);
            Assert.Equal(money.Value.OrderNetTotal - 500m, money.Value.RemainingAmount);

            var log = await _fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IOrderAppService>().GetOrderLogListAsync(new GetOrderLogListDto { OrderId = created.Value.Id, MaxResultCount = 10 }));
            Assert.Equal(OrderActionType.Create, Assert.Single(log.Value.Items).Action);
        }
    }
}
