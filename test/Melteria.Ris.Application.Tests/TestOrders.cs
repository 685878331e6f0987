using System.Security.Claims;
using Melteria.Ris.Enums;
using Melteria.Ris.Order;
using Melteria.Ris.OrderService;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Users;
using Xunit;

namespace Melteria.Ris;

/// <summary>
/// Orders on the seed for the tests that need one: a CT Abdomen (cash, 1800) in CT Room 1 of the
/// seed branch, placed by the seed's reception user through IOrderAppService.
/// </summary>
public static class TestOrders
{
    public static readonly Guid BranchId = Guid.Parse("1b000000-0000-4000-8000-000000000001");
    public static readonly Guid CtRoomId = Guid.Parse("2b000000-0000-4000-8000-000000000001");
    public static readonly Guid CtGroupId = Guid.Parse("3a000000-0000-4000-8000-000000000001");
    public static readonly Guid ReceptionUserId = Guid.Parse("9b000000-0000-4000-8000-000000000010");

    /// <summary>A Monday, inside the branch's, the performer's and the procedure's hours.</summary>
    public static readonly DateTime Date = new(2026, 12, 14);

    public static IDisposable AsReception() =>
        CurrentUser.Change(new ClaimsPrincipal(new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.NameIdentifier, ReceptionUserId.ToString()),
            new Claim(ClaimTypes.Name, "reception")
        }, "Test")));

    public static async Task<OrderDto> CreateAsync(RisTestFixture fixture, string patientCode = "P-0001", decimal paid = 0)
    {
        var patient = patientCode == "P-0001"
            ? new OrderValueObjectWithCodeDto(Guid.Parse("8b000000-0000-4000-8000-000000000001"), "Omar Hassan", "P-0001")
            : new OrderValueObjectWithCodeDto(Guid.Parse("8b000000-0000-4000-8000-000000000002"), "Mona Hassan", "P-0002");
        var input = new CreateUpdateOrderDto
        {
            Patient = patient,
            ReferringPhysician = new OrderValueObjectDto(Guid.Parse("ab000000-0000-4000-8000-000000000001"), "Dr. Youssef Nabil"),
            OrderDate = Date.AddHours(10).AddMinutes(15),
            Services =
            {
                new CreateOrderServiceDto
                {
                    BranchId = BranchId, BranchName = "Downtown Imaging Centre",
                    RoomId = CtRoomId, RoomName = "CT Room 1",
                    ModalityId = Guid.Parse("3b000000-0000-4000-8000-000000000001"), ModalityName = "CT Scanner 128",
                    ProviderId = Guid.Parse("6b000000-0000-4000-8000-000000000001"), ProviderName = "Cash",
                    CoveragePlanId = Guid.Parse("7b000000-0000-4000-8000-000000000001"), CoveragePlanName = "Cash",
                    ServiceId = Guid.Parse("4b000000-0000-4000-8000-000000000002"), ServiceName = "CT Abdomen with contrast",
                    PatientPrice = 1800, SalesTotal = 1800, AmountDue = 1800, Quantity = 1,
                    PerformingPhysicianId = Guid.Parse("5b000000-0000-4000-8000-000000000001"), PerformingPhysicianName = "Dr. Karim Adel"
                }
            }
        };
        if (paid > 0)
        {
            input.Payments.Add(new OrderPaymentsDto { Type = "Cash", CurrencyCode = "EGP", Amount = paid, PaymentType = PaymentTypeEnum.Payment });
        }

        using (AsReception())
        {
            var result = await fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IOrderAppService>().CreateAsync(input));
            Assert.True(result.IsSuccess, result.Errors.Count > 0 ? result.Errors[0].Message : null);
            return result.Value;
        }
    }
}
