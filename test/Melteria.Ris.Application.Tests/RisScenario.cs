/*
 * Holds the seed ids and the helpers the application tests share. Each app service call runs as a
 * claims-built user at the seed branch, inside its own unit of work on the fixture's services.
 * Typed wrappers pin the service for order, order service, calculation and reservation calls. The
 * builders return orders, CT lines and reservation inputs whose patient and price fields follow
 * from the ids passed. A recorder collects every published distributed event into a singleton
 * queue that tests filter by type.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using AbpEx.GeneralLedger.Journal;
using Melteria.Masterdata.Enums;
using Melteria.Ris.Enums;
using Melteria.Ris.Order;
using Melteria.Ris.OrderService;
using Melteria.Ris.Reservation;
using Melteria.Shared.Common;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Users;

namespace Melteria.Ris;

/// <summary>
/// Seed ids (Melteria.Ris.HttpApi.Host/seed.json) and the calls the job tests share: an app service
/// call made by the receptionist (or another user) in its own unit of work, and the orders and reservations they start from.
/// </summary>
public static class RisScenario
{
    /// <summary>
    /// These ids must match the seeded data; every CT line, reservation and check below is built on
    /// them.
    /// </summary>
    public static readonly Guid Branch = Guid.Parse("1b000000-0000-4000-8000-000000000001");
    public static readonly Guid CtRoom = Guid.Parse("2b000000-0000-4000-8000-000000000001");
    public static readonly Guid CtGroup = Guid.Parse("3a000000-0000-4000-8000-000000000001");
    public static readonly Guid CtScanner = Guid.Parse("3b000000-0000-4000-8000-000000000001");
    public static readonly Guid CtChest = Guid.Parse("4b000000-0000-4000-8000-000000000001");
    public static readonly Guid CtAbdomen = Guid.Parse("4b000000-0000-4000-8000-000000000002");
    public static readonly Guid MriRoom = Guid.Parse("2b000000-0000-4000-8000-000000000002");
    public static readonly Guid MriScanner = Guid.Parse("3b000000-0000-4000-8000-000000000002");
    public static readonly Guid MriKnee = Guid.Parse("4b000000-0000-4000-8000-000000000003");
    public static readonly Guid CashProvider = Guid.Parse("6b000000-0000-4000-8000-000000000001");
    public static readonly Guid CashPlan = Guid.Parse("7b000000-0000-4000-8000-000000000001");
    public static readonly Guid InsuranceProvider = Guid.Parse("6b000000-0000-4000-8000-000000000002");
    public static readonly Guid GoldPlan = Guid.Parse("7b000000-0000-4000-8000-000000000002");
    public static readonly Guid Omar = Guid.Parse("8b000000-0000-4000-8000-000000000001");
    public static readonly Guid Mona = Guid.Parse("8b000000-0000-4000-8000-000000000002");
    public static readonly Guid DrKarim = Guid.Parse("5b000000-0000-4000-8000-000000000001");
    public static readonly Guid DrLaila = Guid.Parse("5b000000-0000-4000-8000-000000000002");

    /// <summary>
    /// The current user for every call that passes no user id.
    /// </summary>
    public static readonly Guid Receptionist = Guid.Parse("9b000000-0000-4000-8000-000000000010");

    /// <summary>The seed's receptionist, or another user at the seed branch, as the current user.</summary>
    private static ClaimsPrincipal User(Guid userId) => new(new ClaimsIdentity(new[]
    {
        new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
        new Claim(ClaimTypes.Name, "reception"),
        new Claim(ClaimTypes.GivenName, "Sara"),
        new Claim(ClaimTypes.Surname, "Fathy"),
        new Claim("branchid", Branch.ToString())
    }, "Test"));

    /// <summary>A weekday the CT schedules cover (Sunday to Thursday), <paramref name="weeks"/> weeks from now, at the hour given.</summary>
    public static DateTime ClinicDay(int weeks, int hour, DayOfWeek day = DayOfWeek.Tuesday)
    {
        // Starts from today's date plus whole weeks, then walks forward one day at a time; at most
        // six steps reach the requested weekday.
        var date = DateTime.Today.AddDays(7 * weeks);
        while (date.DayOfWeek != day)
        {
            date = date.AddDays(1);
        }
        // For example, ClinicDay(5, 10) is the first Tuesday on or after 35 days from today, at
        // 10:00 local time.
        return date.AddHours(hour);
    }

    /// <summary>The latest weekday the CT schedules cover that is at least <paramref name="daysAgo"/> days back, at the hour given.</summary>
    public static DateTime PastClinicDay(int daysAgo, int hour)
    {
        // Walks back over Friday and Saturday. A target that falls on a Saturday steps to Friday
        // and then to Thursday, so the result is never later than the requested distance.
        var date = DateTime.Today.AddDays(-daysAgo);
        while (date.DayOfWeek is DayOfWeek.Friday or DayOfWeek.Saturday)
        {
            date = date.AddDays(-1);
        }
        return date.AddHours(hour);
    }

    public static async Task<T> CallAsync<TService, T>(this RisTestFixture fixture, Func<TService, Task<T>> call, Guid? userId = null)
        where TService : notnull
    {
        // The user change is a disposable scope. Awaiting inside it keeps the user set until the
        // unit of work has finished, and disposing it restores the previous user.
        using (CurrentUser.Change(User(userId ?? Receptionist)))
        {
            return await fixture.WithUnitOfWorkAsync(sp => call(sp.GetRequiredService<TService>()));
        }
    }

    /// <summary>
    /// These wrappers pin the service type, so callers write only the lambda and run as the
    /// receptionist.
    /// </summary>
    public static Task<T> OrderAsync<T>(this RisTestFixture fixture, Func<IOrderAppService, Task<T>> call) => fixture.CallAsync(call);

    public static Task<T> OrderServiceAsync<T>(this RisTestFixture fixture, Func<IOrderServiceAppService, Task<T>> call) => fixture.CallAsync(call);

    public static Task<T> CalculationsAsync<T>(this RisTestFixture fixture, Func<IOrderCalculationsAppService, Task<T>> call) => fixture.CallAsync(call);

    public static Task<T> ReservationAsync<T>(this RisTestFixture fixture, Func<IReservationAppService, Task<T>> call) => fixture.CallAsync(call);

    /// <summary>Publishes an ETO on the distributed event bus, as a message from another service arrives.</summary>
    public static Task PublishAsync(this RisTestFixture fixture, object eto) =>
        fixture.Services.GetRequiredService<IDistributedEventBus>().PublishAsync(eto.GetType(), eto, onUnitOfWorkComplete: false);

    /// <summary>
    /// Unwraps a successful result. On failure it throws with all error messages joined by
    /// semicolons, so the test fails with the service's own text.
    /// </summary>
    public static T Ok<T>(this ResultDto<T> result)
    {
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException(string.Join("; ", result.Errors.Select(e => e.Message)));
        }
        return result.Value;
    }

    /// <summary>A cash CT line (the patient pays the plan's 1200 or 1800 whole).</summary>
    public static CreateOrderServiceDto CtLine(Guid serviceId, decimal? discount = null, bool percentage = false) => new()
    {
        BranchId = Branch, BranchName = "Downtown Imaging Centre",
        RoomId = CtRoom, RoomName = "CT Room 1",
        ModalityId = CtScanner, ModalityName = "CT Scanner 128",
        ProviderId = CashProvider, ProviderName = "Cash",
        CoveragePlanId = CashPlan, CoveragePlanName = "Cash",
        CoveragePlanServiceId = Guid.NewGuid(),
        ServiceId = serviceId, ServiceName = serviceId == CtChest ? "CT Chest" : "CT Abdomen with contrast",
        PatientPrice = serviceId == CtChest ? 1200 : 1800,
        DiscountValue = discount, isPercentageDiscount = percentage, Quantity = 1
    };

    /// <summary>
    /// Creates an order for one of the two seed patients; any id other than Omar gets Mona's name
    /// and code.
    /// </summary>
    public static async Task<OrderDto> CreateOrderAsync(this RisTestFixture fixture, DateTime orderDate, Guid patientId,
        IEnumerable<CreateOrderServiceDto> services, decimal paid = 0, decimal extraDiscount = 0, Action<CreateUpdateOrderDto> configure = null)
    {
        // A single cash payment is added only when paid is positive; zero leaves the payment list
        // empty.
        var input = new CreateUpdateOrderDto
        {
            Patient = new OrderValueObjectWithCodeDto(patientId, patientId == Omar ? "Omar Hassan" : "Mona Hassan", patientId == Omar ? "P-0001" : "P-0002"),
            ReferringPhysician = new OrderValueObjectDto(Guid.Parse("ab000000-0000-4000-8000-000000000001"), "Dr. Youssef Nabil"),
            OrderDate = orderDate,
            Priority = PriorityEnum.Normal,
            PatientClass = PatientClassEnum.OutPatient,
            ExtraDiscount = extraDiscount,
            Payments = paid > 0 ? new() { new OrderPaymentsDto { Type = "Cash", Amount = paid } } : new(),
            Services = services.ToList()
        };
        // configure runs last, so it can change any of these defaults before the order is created.
        configure?.Invoke(input);
        // Ok fails the test if the create is refused.
        return (await fixture.OrderAsync(s => s.CreateAsync(input))).Ok();
    }

    /// <summary>
    /// Loads every journal in the repository unfiltered; callers select by reference or order
    /// themselves.
    /// </summary>
    public static Task<List<JournalEntity>> JournalsAsync(this RisTestFixture fixture) =>
        fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<JournalEntity, Guid>>().GetListAsync());

    /// <summary>
    /// Positional constructor for a reserved CT line with the seed's cash room, provider and plan,
    /// and a fresh plan-service id. The price is 1200 for the chest and 1800 for any other id. A
    /// performer name is set only for the DrKarim id.
    /// </summary>
    public static ReservationServiceCreateUpdateDto ReservedCt(Guid serviceId, Guid? performerId = null) => new(
        CtRoom, "CT Room 1", CashProvider, "Cash", CashPlan, "Cash", Guid.NewGuid(), serviceId,
        serviceId == CtChest ? "CT Chest" : "CT Abdomen with contrast", 0, serviceId == CtChest ? 1200 : 1800, serviceId == CtChest ? 1200 : 1800,
        false, 15, true, 100, null, null, null, null, 0, performerId, performerId == DrKarim ? "Dr. Karim Adel" : null);

    /// <summary>
    /// Builds a reservation at the seed branch with the default comment the create test reads back;
    /// any id other than Omar gets Mona's name and code.
    /// </summary>
    public static CreateUpdateReservationDto ReservationInput(DateTime date, Guid patientId, params ReservationServiceCreateUpdateDto[] services) => new()
    {
        PatientId = patientId,
        PatientName = patientId == Omar ? "Omar Hassan" : "Mona Hassan",
        PatientCode = patientId == Omar ? "P-0001" : "P-0002",
        BranchId = Branch,
        BranchName = "Downtown Imaging Centre",
        ReservationDate = date,
        Services = services.ToList(),
        Comment = "first visit"
    };

    /// <summary>
    /// CreateAsync answers a list, and Single requires exactly one reservation in it.
    /// </summary>
    public static async Task<ReservationDto> CreateReservationAsync(this RisTestFixture fixture, DateTime date, Guid patientId, params ReservationServiceCreateUpdateDto[] services) =>
        (await fixture.ReservationAsync(s => s.CreateAsync(ReservationInput(date, patientId, services)))).Ok().Single();
}

/// <summary>Every distributed event the module graph publishes, as another service would receive it.</summary>
public class PublishedEvents : ISingletonDependency
{
    /// <summary>
    /// A concurrent queue, since handlers may enqueue from different threads while a test reads.
    /// </summary>
    public ConcurrentQueue<object> All { get; } = new();

    /// <summary>
    /// Returns a new list of the recorded events of one type, in the order they were enqueued.
    /// </summary>
    public List<T> Of<T>() => All.OfType<T>().ToList();
}

/// <summary>
/// Handles each event as a plain object and queues it into the shared singleton, so every recorder
/// instance writes to the same queue.
/// </summary>
public class PublishedEventRecorder : IDistributedEventHandler<object>, ITransientDependency
{
    private readonly PublishedEvents _events;

    public PublishedEventRecorder(PublishedEvents events)
    {
        _events = events;
    }

    public Task HandleEventAsync(object eventData)
    {
        _events.All.Enqueue(eventData);
        return Task.CompletedTask;
    }
}
