/*
 * Exercises the order service application service end to end: comments and lookups, the worklist
 * with delivery and spreadsheet export, creation through cancellation, physician assignment with
 * stat and authorization, procedure start, end and reset, report download, the patient portal
 * hand-off, and refused requests. Every test books its own order through OrderAsync with a
 * different ClinicDay argument, then finds its line through the worklist helpers. Because the
 * fixture and its PublishedEvents collector are shared by the class, event assertions always
 * filter on this test's OrderServiceId.
 */
using Melteria.DistributedEventArgs;
using Melteria.Ris.DistributedEventArgs;
using Melteria.Ris.Enums;
using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.Order;
using Melteria.Ris.Order.Etos;
using Melteria.Ris.OrderService;
using Melteria.Ris.Shared;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NPOI.XSSF.UserModel;
using Volo.Abp.EventBus.Local;
using Xunit;
using static Melteria.Ris.RisScenario;

namespace Melteria.Ris;

public class OrderServiceJobsTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public OrderServiceJobsTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// With no services given, the order gets a single CT Chest line. Single then requires exactly
    /// one CT Chest line on the order, so every caller must include one, and its OrderServiceId is
    /// returned beside the order.
    /// </summary>
    private async Task<(OrderDto Order, Guid Chest)> OrderAsync(DateTime date, params CreateOrderServiceDto[] services)
    {
        var order = await _fixture.CreateOrderAsync(date, Omar, services.Length == 0 ? new[] { CtLine(CtChest) } : services);
        return (order, order.Services.Single(s => s.ServiceId == CtChest).OrderServiceId);
    }

    /// <summary>
    /// Lists up to 100 worklist items and picks this service's item. Single fails when a service
    /// has several items, as the two-quantity line does, so that case uses WorklistItemsAsync.
    /// </summary>
    private Task<WorkListDirDto> WorklistItemAsync(Guid orderServiceId) => _fixture.OrderServiceAsync(async s =>
        (await s.GetWorkListListAsync(new WorkListGetListDto { MaxResultCount = 100 })).Ok().Items.Single(w => w.OrderServiceId == orderServiceId));

    [Fact]
    public async Task Order_services_are_read_listed_commented_and_give_the_order_plans_providers_and_services()
    {
        // An insured CT Abdomen line with its own provider and plan, split into 360 paid by the
        // patient and 1440 by the insurer.
        var insured = CtLine(CtAbdomen);
        (insured.ProviderId, insured.ProviderName, insured.CoveragePlanId, insured.CoveragePlanName) = (InsuranceProvider, "National Insurance", GoldPlan, "National Insurance Gold");
        (insured.PatientPrice, insured.InsurancePrice) = (360, 1440);
        var (order, chest) = await OrderAsync(ClinicDay(4, 9), CtLine(CtChest), insured);

        // The comment is written and then read back, so the pair checks that it is stored on the
        // line.
        Assert.True((await _fixture.OrderServiceAsync(s => s.UpdateOrderServiceCommentAsync(chest, "Bring old films"))).Ok());
        Assert.Equal("Bring old films", (await _fixture.OrderServiceAsync(s => s.GetOrderServiceCommentAsync(chest))).Ok());
        var service = (await _fixture.OrderServiceAsync(s => s.GetAsync(chest))).Ok();
        Assert.Equal(("CT Chest", order.Code, "CT Scanner 128"), (service.ServiceName, service.OrderCode, service.ModalityName));

        // The filter term "Gold" is only part of the plan name "National Insurance Gold", and it
        // must still match the abdomen line alone, since the chest line is on the cash plan.
        var list = (await _fixture.OrderServiceAsync(s => s.GetListAsync(new OrderServiceGetListDto { OrderCode = order.Code, CoveragePlanName = "Gold", MaxResultCount = 10 }))).Ok();
        Assert.Equal(CtAbdomen, Assert.Single(list.Items).ServiceId);
        // Ids are sorted so the comparison does not depend on the order in which they are
        // returned.
        Assert.Equal(new[] { CashPlan, GoldPlan }, (await _fixture.OrderServiceAsync(s => s.GetOrderCoveragePlanIdsAsync(order.Id))).Ok().OrderBy(x => x));
        Assert.Equal(new[] { CashProvider, InsuranceProvider }, (await _fixture.OrderServiceAsync(s => s.GetOrderProvidersIdsAsync(order.Id))).Ok().OrderBy(x => x));
        var lines = (await _fixture.OrderServiceAsync(s => s.GetOrderServicesAsync(order.Id))).Ok();
        var abdomen = lines.Single(l => l.ServiceId == CtAbdomen);
        // Both split prices survive on the abdomen line, and the chest line appears once.
        Assert.Equal((360m, 1440m, 1), (abdomen.PatientPrice, abdomen.InsurancePrice, lines.Count(l => l.ServiceId == CtChest)));
    }

    [Fact]
    public async Task The_worklist_is_listed_read_delivered_and_exported()
    {
        var (order, chest) = await OrderAsync(ClinicDay(4, 10));

        var item = (await _fixture.OrderServiceAsync(s => s.GetWorkListListAsync(new WorkListGetListDto { OrderCode = order.Code, MaxResultCount = 10 }))).Ok().Items.Single();
        Assert.Equal(("Omar Hassan", "CT Chest", LateralityEnum.None), (item.PatientName, item.ServiceName, item.Laterality));
        var read = (await _fixture.OrderServiceAsync(s => s.GetWorkListAsync(chest, item.StudyUid, item.AccessionNumber))).Ok();
        Assert.Equal(item.AccessionNumber, read.AccessionNumber);

        // Only the report and the CD are marked delivered; the check below expects
        // DeliveredPrintedFilms to stay false.
        Assert.True((await _fixture.OrderServiceAsync(s => s.DeliverWorkListAsync(new DliverWorkListDirDto
        {
            OrderServiceId = chest, AccessionNumber = item.AccessionNumber, DeliveredReport = true, DeliveredCD = true, DeliveredTo = "Patient's wife"
        }))).IsSuccess);
        var delivered = await WorklistItemAsync(chest);
        Assert.Equal((true, false, true, "Patient's wife"), (delivered.DeliveredReport, delivered.DeliveredPrintedFilms, delivered.DeliveredCD, delivered.DeliveredTo));

        // The export is filtered to this order's code, so the sheet holds only its line.
        var file = await _fixture.OrderServiceAsync(s => s.ExportWorkListDirAsync(new WorkListGetListDto { OrderCode = order.Code }));
        using var stream = file.GetStream();
        var sheet = new XSSFWorkbook(stream).GetSheetAt(0);
        // LastRowNum is zero based, so 1 means a header row plus one data row, and that row must
        // contain the order code.
        Assert.Equal(1, sheet.LastRowNum);
        Assert.Contains(sheet.GetRow(1).Cells, c => c.ToString() == order.Code);
    }

    [Fact]
    public async Task An_order_service_is_created_updated_moved_to_a_status_and_cancelled()
    {
        var (order, _) = await OrderAsync(ClinicDay(4, 11));
        // Captured before the cancel so the worklist-cancelled event published below can be found
        // in it.
        var events = _fixture.Services.GetRequiredService<PublishedEvents>();
        // The physician's schedule is checked at the reservation's time.
        var reservation = await _fixture.CreateReservationAsync(ClinicDay(4, 11), Omar, ReservedCt(CtAbdomen));
        // A second line added to the existing order and tied to the reservation.
        var input = CtLine(CtAbdomen);
        input.ReservationId = reservation.Id;
        input.OrderId = order.Id;
        input.OrderCode = order.Code;
        // Quantity 2 makes the created line yield two worklist items, both for the same patient.
        input.Quantity = 2;

        var created = (await _fixture.OrderServiceAsync(s => s.CreateAsync(input))).Ok();
        Assert.Equal(new[] { "Omar Hassan", "Omar Hassan" }, (await WorklistItemsAsync(created.Id)).Select(w => w.PatientName));

        var updated = (await _fixture.OrderServiceAsync(s => s.UpdateAsync(created.Id, new UpdateOrderServiceDto
        {
            ServiceComment = "Contrast allergy checked", Quantity = 2, PerformingPhysicianId = DrKarim, PerformingPhysicianName = "Dr. Karim Adel"
        }))).Ok();
        Assert.Equal(("Contrast allergy checked", DrKarim), (updated.ServiceComment, updated.PerformingPhysicianId));

        // Arrived is set and then read back to confirm it was stored.
        Assert.True((await _fixture.OrderServiceAsync(s => s.ChangeStatusAsync(created.Id, OrderServiceStatusEnum.Arrived))).IsSuccess);
        Assert.Equal(OrderServiceStatusEnum.Arrived, (await _fixture.OrderServiceAsync(s => s.GetAsync(created.Id))).Ok().OrderServiceStatus);

        var cancelled = (await _fixture.OrderServiceAsync(s => s.CancelAsync(created.Id, new CancellationReasonDto(Guid.NewGuid(), "Not needed", "")))).Ok();
        Assert.Equal(OrderServiceStatusEnum.ServiceCancelled, cancelled.OrderServiceStatus);
        // Cancelling must also announce the worklist cancellation for this service.
        Assert.Contains(events.Of<OrderServiceWorklistCancelledDistributedEventEto>(), e => e.OrderServiceId == created.Id);
    }

    /// <summary>
    /// Returns every worklist item of the service, for lines whose quantity gives more than one
    /// item.
    /// </summary>
    private Task<List<WorkListDirDto>> WorklistItemsAsync(Guid orderServiceId) => _fixture.OrderServiceAsync(async s =>
        (await s.GetWorkListListAsync(new WorkListGetListDto { MaxResultCount = 100 })).Ok().Items.Where(w => w.OrderServiceId == orderServiceId).ToList());

    [Fact]
    public async Task A_physician_is_assigned_the_service_made_stat_and_authorized()
    {
        var line = CtLine(CtChest);
        // Requiring pre-authorization leaves the new order pending approval.
        line.PreAuthorization = true;
        var (order, chest) = await OrderAsync(ClinicDay(4, 12), line);
        Assert.True(order.PendingApproval);

        Assert.True((await _fixture.OrderServiceAsync(s => s.AssignPerformingPhysicianAsync(new AssignPerformingPhysicianDto
        {
            OrderServiceId = chest, PerformingPhysicianId = DrKarim, PerformingPhysicianName = "Dr. Karim Adel"
        }))).IsSuccess);
        Assert.True((await _fixture.OrderServiceAsync(s => s.ChangePriorityAsync(chest, true))).IsSuccess);
        Assert.True((await _fixture.OrderServiceAsync(s => s.AuthorizeAsync(chest))).IsSuccess);

        var service = (await _fixture.OrderServiceAsync(s => s.GetAsync(chest))).Ok();
        Assert.Equal((DrKarim, true, true), (service.PerformingPhysicianId, service.Stat, service.IsAuthorized));
        var reread = (await _fixture.OrderAsync(s => s.GetAsync(order.Id))).Ok();
        // Making the line stat marks the order as an urgent request, and authorizing it clears the
        // order's pending approval.
        Assert.Equal((true, false), (reread.UrgentRequest, reread.PendingApproval));

        // For an order that is gone the handlers log and stop.
        var bus = _fixture.Services.GetRequiredService<ILocalEventBus>();
        // Published at once instead of at unit-of-work completion, with an OrderId that matches no
        // order; the test only needs both publishes to complete without throwing.
        await bus.PublishAsync(new OrderServiceStatChangedLocalEto { OrderId = Guid.NewGuid(), OrderServiceId = chest }, onUnitOfWorkComplete: false);
        await bus.PublishAsync(new OrderServiceAuthorizedLocalEto { OrderId = Guid.NewGuid(), OrderServiceId = chest }, onUnitOfWorkComplete: false);
    }

    [Fact]
    public async Task A_procedure_is_started_ended_and_reset()
    {
        var (order, chest) = await OrderAsync(ClinicDay(4, 13));
        // The line must be Arrived before the procedure can start; see the refusal test below.
        await _fixture.OrderServiceAsync(s => s.ChangeStatusAsync(chest, OrderServiceStatusEnum.Arrived));
        // Reads the order's single directory line, which carries the procedure's start and end
        // dates.
        Task<OrderServiceDirDto> DirectoryLineAsync() => _fixture.OrderAsync(async s =>
            (await s.GetListWithDetailsAsync(new OrderGetListDto { OrderCode = order.Code, MaxResultCount = 10 })).Ok().Items.Single());

        var performed = _fixture.Services.GetRequiredService<PublishedEvents>();
        Assert.True((await _fixture.OrderServiceAsync(s => s.UpdateOrderServiceStartProcedureAsync(chest))).Ok());
        // Starting sets the worklist start time but must not yet publish a performed event.
        Assert.NotNull((await WorklistItemAsync(chest)).StartDateTime);
        Assert.DoesNotContain(performed.Of<OrderServicePerformedEto>(), e => e.OrderServiceId == chest);
        Assert.True((await _fixture.OrderServiceAsync(s => s.UpdateOrderServiceEndProcedureAsync(chest))).Ok());
        // Ending publishes exactly one performed event for this service.
        Assert.Single(performed.Of<OrderServicePerformedEto>(), e => e.OrderServiceId == chest);
        var ended = await DirectoryLineAsync();
        Assert.True(ended.StartDate <= ended.EndDate);

        Assert.True((await _fixture.OrderServiceAsync(s => s.UpdateOrderServiceResetProcedureAsync(chest))).Ok());
        var reset = await DirectoryLineAsync();
        // Resetting clears both dates on the directory line.
        Assert.Equal((null, null), (reset.StartDate, reset.EndDate));
    }

    [Fact]
    public async Task A_study_report_is_downloaded_from_the_local_blob_container()
    {
        var (_, chest) = await OrderAsync(ClinicDay(4, 14));
        var item = await WorklistItemAsync(chest);
        // The report file is named after the accession number and written under the local blob
        // base path before the study is marked reported.
        var reportName = $"reports/{item.AccessionNumber}.docx";
        var basePath = _fixture.Services.GetRequiredService<IConfiguration>()["LocalBlobStorage:BasePath"]!;
        Directory.CreateDirectory(Path.Combine(basePath, "reports"));
        await File.WriteAllTextAsync(Path.Combine(basePath, reportName), "CT chest: no focal lesion.");
        // The imaging side reports the study and names its report file.
        await _fixture.WithUnitOfWorkAsync(async sp => (await sp.GetRequiredService<IOrderServiceManager>()
            .UpdateWorklistStudyStatusAsync(item.StudyUid, item.AccessionNumber, StudyStatus.Reported, reportName)).IsSuccess);

        var reportPath = (await WorklistItemAsync(chest)).ReportFilePath;
        // The stored path is URL-escaped before it is passed. The patient name becomes the
        // downloaded file's name, as "Omar Hassan-Report.docx".
        var report = await _fixture.OrderServiceAsync(s => s.DownloadReportAsync(Uri.EscapeDataString(reportPath), "Omar Hassan"));

        using var reader = new StreamReader(report.GetStream());
        Assert.Equal("CT chest: no focal lesion.", await reader.ReadToEndAsync());
        Assert.Equal("Omar Hassan-Report.docx", report.FileName);
    }

    [Fact]
    public async Task A_study_is_sent_to_the_patient_portal()
    {
        var (_, chest) = await OrderAsync(ClinicDay(4, 15));
        var item = await WorklistItemAsync(chest);

        Assert.True((await _fixture.OrderServiceAsync(s => s.SendToPatientPortalAsync(new SendToPatientPortalDto
        {
            OrderServiceId = chest, AccessionNumber = item.AccessionNumber, StudyUid = item.StudyUid
        }))).IsSuccess);

        // Exactly one portal event for this service must be published. It carries the worklist's
        // accession number and the fixture's current user, Receptionist.
        var sent = Assert.Single(_fixture.Services.GetRequiredService<PublishedEvents>().Of<SendWorklistToPatientPortalDistributedEventEto>(), e => e.OrderServiceId == chest);
        Assert.Equal(item.AccessionNumber, sent.AccessionNumber);
        Assert.Equal(Receptionist, sent.CurrentUser.Id);
    }

    [Fact]
    public async Task Procedure_steps_out_of_turn_are_refused()
    {
        var (_, chest) = await OrderAsync(ClinicDay(4, 16));

        // Still waiting for approval, then not started, then cancelled.
        var startPending = await _fixture.OrderServiceAsync(s => s.UpdateOrderServiceStartProcedureAsync(chest));
        // Arrived is set after the first start attempt, so end and reset fail only because the
        // procedure never started.
        await _fixture.OrderServiceAsync(s => s.ChangeStatusAsync(chest, OrderServiceStatusEnum.Arrived));
        var endUnstarted = await _fixture.OrderServiceAsync(s => s.UpdateOrderServiceEndProcedureAsync(chest));
        var resetUnstarted = await _fixture.OrderServiceAsync(s => s.UpdateOrderServiceResetProcedureAsync(chest));
        await _fixture.OrderServiceAsync(s => s.CancelAsync(chest, new CancellationReasonDto(Guid.NewGuid(), "Not needed", "")));
        var startCancelled = await _fixture.OrderServiceAsync(s => s.UpdateOrderServiceStartProcedureAsync(chest));

        // The messages are compared exactly, so changing their wording breaks this test.
        Assert.Equal("The procedure cannot be started.", startPending.Errors.Single().Message);
        Assert.Equal("The procedure cannot be ended.", endUnstarted.Errors.Single().Message);
        Assert.Equal("The procedure cannot be reset.", resetUnstarted.Errors.Single().Message);
        Assert.True(startCancelled.IsFailed);
    }

    [Fact]
    public async Task Requests_with_a_missing_or_unsafe_field_fail()
    {
        var (_, chest) = await OrderAsync(ClinicDay(4, 17));

        // A null study uid with a blank accession number is refused before any lookup.
        var noStudy = await _fixture.OrderServiceAsync(s => s.GetWorkListAsync(chest, null, " "));
        // An unknown service id fails with the order-not-found message.
        var noService = await _fixture.OrderServiceAsync(s => s.UpdateOrderServiceCommentAsync(Guid.NewGuid(), "x"));

        Assert.Contains("study uid or an accession number", noStudy.Errors.Single().Message);
        Assert.Equal("The order was not found.", noService.Errors.Single().Message);
        Assert.True((await _fixture.OrderServiceAsync(s => s.GetAsync(Guid.NewGuid()))).IsFailed);
        Assert.True((await _fixture.OrderServiceAsync(s => s.ChangePriorityAsync(Guid.NewGuid(), true))).IsFailed);
        // An escaped path whose ".." segments climb out of reports must throw ArgumentException
        // rather than return a failed result, and so must a blank path.
        await Assert.ThrowsAsync<ArgumentException>(() => _fixture.OrderServiceAsync(s => s.DownloadReportAsync("reports%2F..%2F..%2Fappsettings.json", "x")));
        await Assert.ThrowsAsync<ArgumentException>(() => _fixture.OrderServiceAsync(s => s.DownloadReportAsync(" ", "x")));
    }
}
