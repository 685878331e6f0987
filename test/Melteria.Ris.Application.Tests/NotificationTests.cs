/*
 * Checks that creating an order and a reservation, and approving an order service, each send the
 * expected notice to the patient. NotificationRecorder replaces INotificationDispatchService
 * through ABP's ReplaceServices, so every dispatch lands in one static list shared by all tests in
 * the process. The test filters that list by the PatientCode placeholder and reads it under the
 * same lock the recorder writes under.
 */
using Dignite.Abp.Notifications;
using Melteria.RequestsPortal.ApprovalRequests.Etos;
using Melteria.Ris.Reservation;
using Melteria.Stubs;
using Melteria.UserManagement.Patient;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Xunit;
using static Melteria.Ris.RisScenario;

namespace Melteria.Ris;

public class NotificationTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public NotificationTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Reservation_payment_and_approval_notices_reach_the_patient()
    {
        // CT Abdomen comes to 1800, so paying 500 leaves the 1300.00 balance asserted below.
        var order = await _fixture.CreateOrderAsync(new DateTime(2026, 12, 14, 10, 15, 0), Mona, [CtLine(CtAbdomen)], paid: 500);
        var orderServiceId = order.Services.Single().OrderServiceId;
        // The approval names the order service by its OrderServiceId under source module "RIS",
        // which is what links it to this order's ApprovalApproved notice.
        await _fixture.PublishAsync(new ApprovalRequestApprovedEto { SourceModule = "RIS", SourceReferenceId = orderServiceId });
        // Mona's waist, set over the MRI's limit of 140, warns once.
        _fixture.Services.GetRequiredService<SeedStore>().List<PatientDto>("patients").Single(p => p.Id == Mona).WaistSize = "150";
        await _fixture.CreateReservationAsync(ClinicDay(2, 11), Mona, new ReservationServiceCreateUpdateDto(
            MriRoom, "MRI Room 1", CashProvider, "Cash", CashPlan, "Cash", Guid.NewGuid(), MriKnee, "MRI Knee", 0, 2500, 2500,
            false, 30, true, 100, null, null, null, null, 0, null, null));

        List<(string Name, NotificationData Data)> sent;
        // The list is copied under the lock because dispatches from other tests can append to it
        // at the same time.
        lock (NotificationRecorder.Sent)
        {
            sent = NotificationRecorder.Sent.Where(n => n.Data.Placeholders.GetValueOrDefault("PatientCode") == "P-0002").ToList();
        }
        Assert.Contains(sent, n => n.Name == "Ris.Reservation.Info" && n.Data.Placeholders["ServiceNames"] == "CT Abdomen with contrast");
        Assert.Contains(sent, n => n.Name == "Ris.Reservation.ServicePreparation" && n.Data.Placeholders["ServicePreparation"] == "Fast 6 hours");
        Assert.Contains(sent, n => n.Name == "Ris.Reservation.ServicePrepLocationHours" && n.Data.Placeholders["WorkingHours"].StartsWith("Sunday 08:00-20:00")
            && n.Data.Placeholders["WorkingHours"].EndsWith("Thursday 08:00-20:00; Saturday 09:00-14:00"));
        var payment = Assert.Single(sent, n => n.Name == "Ris.Order.PaymentInfo" && n.Data.Placeholders["OrderCode"] == order.Code);
        Assert.Equal("500.00", payment.Data.Placeholders["AmountPaid"]);
        Assert.Equal("1300.00", payment.Data.Placeholders["Balance"]);
        Assert.Contains(sent, n => n.Name == "Ris.OrderService.ApprovalApproved" && n.Data.Placeholders["OrderCode"] == order.Code);
        // Exactly one warning is expected, and its PatientValue comes back formatted with two
        // decimals.
        var waist = Assert.Single(sent, n => n.Name == "Ris.Reservation.ModalityPatientLimitWarning" && n.Data.Placeholders["LimitType"] == "Waist");
        Assert.Equal("150.00", waist.Data.Placeholders["PatientValue"]);
    }
}

[Dependency(ReplaceServices = true)]
[ExposeServices(typeof(INotificationDispatchService))]
public class NotificationRecorder : INotificationDispatchService, ITransientDependency
{
    /// <summary>
    /// Static, so every transient instance writes to one list that outlives the instances. It is
    /// never cleared, so readers must filter down to their own patient or order.
    /// </summary>
    public static readonly List<(string Name, NotificationData Data)> Sent = new();

    public Task DispatchAsync(string notificationName, NotificationData data)
    {
        lock (Sent)
        {
            Sent.Add((notificationName, data));
        }
        return Task.CompletedTask;
    }
}
