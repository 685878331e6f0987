/*
 * Exercises the reservation app service end to end against the shared seeded fixture. It covers
 * create, read, list, update and delete, status changes, rescheduling and cancellation with and
 * without refunds. It also covers the patient booking queries, spreadsheet export, downpayments
 * and the schedule guard. Each call goes through the fixture as the receptionist in its own unit
 * of work, and each test books at its own week and hour. The private helpers unwrap successful
 * results and read the confirmation flag that schedule errors carry.
 */
using FluentResults;
using Melteria.Ris.Enums;
using Melteria.Ris.Reservation;
using Melteria.Ris.Shared;
using Melteria.Shared.Common;
using NPOI.XSSF.UserModel;
using Xunit;
using static Melteria.Ris.RisScenario;

namespace Melteria.Ris;

public class ReservationJobsTests : IClassFixture<RisTestFixture>
{
    /// <summary>
    /// One cancellation reason shared by every test. Its id is new per run, and its text is what
    /// the cancel test reads back.
    /// </summary>
    private static readonly CancellationReasonDto PatientCalled = new(Guid.NewGuid(), "Patient called", "");
    private readonly RisTestFixture _fixture;

    public ReservationJobsTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Reads a reservation and unwraps it, throwing with the service's error text if the read
    /// fails.
    /// </summary>
    private Task<ReservationDto> GetAsync(Guid id) => _fixture.ReservationAsync(async s => (await s.GetAsync(id)).Ok());

    /// <summary>
    /// Books one cash CT line for the given service, for the Omar id unless another patient is
    /// passed. It fails the test unless the create returns exactly one reservation.
    /// </summary>
    private Task<ReservationDto> ReserveAsync(DateTime date, Guid serviceId, Guid? patientId = null) =>
        _fixture.CreateReservationAsync(date, patientId ?? Omar, ReservedCt(serviceId));

    /// <summary>
    /// Pairs an error's message with its RequiresScheduleConfirmation flag. The metadata lookup and
    /// the cast throw if the error lacks that key, so only schedule guard errors can be passed
    /// here.
    /// </summary>
    private static (string Message, bool RequiresConfirmation) Blocked(IError error) =>
        (error.Message, (bool)error.Metadata["RequiresScheduleConfirmation"]);

    [Fact]
    public async Task A_reservation_is_created_read_listed_updated_and_deleted()
    {
        // The Tuesday five weeks ahead, at 9:00.
        var date = ClinicDay(5, 9);
        var created = await ReserveAsync(date, CtChest);

        var read = await GetAsync(created.Id);
        // The creator comes from the test user's given name and surname claims, and the comment is
        // the ReservationInput default.
        Assert.Equal((ReservationStatusEnum.Pending, "Sara Fathy", "first visit"), (read.Status, read.Creator, read.Comment));
        var listed = (await _fixture.ReservationAsync(s => s.GetListAsync(new ReservationGetListDto { PatientId = Omar, BranchIds = new() { Branch }, Code = created.Code, MaxResultCount = 10 }))).Ok();
        Assert.Contains(listed.Items, r => r.Id == created.Id);

        // The update replaces the service list: the chest line now names a performer and an
        // abdomen line is added.
        var update = ReservationInput(date, Omar, ReservedCt(CtChest, DrKarim), ReservedCt(CtAbdomen));
        update.Comment = "with abdomen";
        Assert.True((await _fixture.ReservationAsync(s => s.UpdateAsync(created.Id, update))).IsSuccess);
        var updated = await GetAsync(created.Id);
        Assert.Equal("with abdomen", updated.Comment);
        // Names are sorted so the check does not depend on the order in which services come back.
        Assert.Equal(new[] { "CT Abdomen with contrast", "CT Chest" }, updated.Services.Select(s => s.ServiceName).OrderBy(n => n));
        Assert.Equal(DrKarim, updated.Services.Single(s => s.ServiceId == CtChest).PerformingPhysicianId);
        // The test expects the preparation flag to be set on the updated reservation.
        Assert.True(updated.OrderHasPreperation);

        Assert.True((await _fixture.ReservationAsync(s => s.DeleteAsync(created.Id))).IsSuccess);
        // After the delete, a list filtered by the deleted id counts nothing.
        Assert.Equal(0, (await _fixture.ReservationAsync(s => s.GetListAsync(new ReservationGetListDto { Ids = new() { created.Id }, MaxResultCount = 10 }))).Ok().TotalCount);
    }

    [Fact]
    public async Task Status_is_changed_on_one_reservation_and_on_many()
    {
        var one = await ReserveAsync(ClinicDay(5, 10), CtChest);
        var two = await ReserveAsync(ClinicDay(5, 10), CtAbdomen);
        var three = await ReserveAsync(ClinicDay(5, 11), CtAbdomen);

        Assert.Equal(ReservationStatusEnum.Confirmed, (await _fixture.ReservationAsync(s => s.ChangeStatusAsync(one.Id, ReservationStatusEnum.Confirmed))).Ok().Status);
        // The many-status call takes the ids as one comma-and-space separated string, plus the
        // service ids to change. Both reservations hold only CT Abdomen.
        Assert.True((await _fixture.ReservationAsync(s => s.ChangeManyStatusAsync($"{two.Id}, {three.Id}", new[] { CtAbdomen }, ReservationStatusEnum.Confirmed))).IsSuccess);

        // All three, whether changed one at a time or together, must read back as confirmed.
        foreach (var reservation in new[] { one, two, three })
        {
            Assert.Equal(ReservationStatusEnum.Confirmed, (await GetAsync(reservation.Id)).Status);
        }
    }

    [Fact]
    public async Task Rescheduling_off_schedule_asks_for_confirmation_and_goes_through_once_confirmed()
    {
        var reservation = await ReserveAsync(ClinicDay(5, 12), CtChest);
        // CT Chest is scheduled Sunday to Thursday only.
        var saturday = ClinicDay(5, 10, DayOfWeek.Saturday);

        // The first call, without the override, must be refused with a confirmable error. The
        // second call, with the same target and the override set, is the one that moves the date.
        var asked = await _fixture.ReservationAsync(s => s.RescheduleAsync(reservation.Id, saturday));
        var confirmed = await _fixture.ReservationAsync(s => s.RescheduleAsync(reservation.Id, saturday, confirmScheduleOverride: true));

        // The true flag marks this as an error the user may confirm past, unlike the physician
        // error further down.
        Assert.Equal(("This procedure is not scheduled at this modality at that time.", true), Blocked(asked.Errors.Single()));
        Assert.Equal(saturday, confirmed.Ok().ReservationDate);
        Assert.Equal(saturday, (await GetAsync(reservation.Id)).ReservationDate);
    }

    [Fact]
    public async Task A_cancelled_reservation_and_its_services_leave_the_patient_bookings()
    {
        var reservation = await ReserveAsync(ClinicDay(5, 13), CtChest, Mona);

        var cancelled = (await _fixture.ReservationAsync(s => s.CancelAsync(reservation.Id, PatientCalled))).Ok();

        Assert.Equal((ReservationStatusEnum.Cancelled, "Patient called"), (cancelled.Status, cancelled.CancellationReason.ReasonText));
        // Every service line must be cancelled along with the reservation.
        Assert.All(cancelled.Services, s => Assert.Equal(ServiceStatusEnum.Cancelled, s.Status));
        // The booking query answers a dictionary keyed by reservation id, so the cancelled
        // reservation must be absent from its keys.
        Assert.DoesNotContain(reservation.Id, (await _fixture.ReservationAsync(s => s.GetPatientReservedServicesIdsAsync(Mona))).Ok().Keys);
    }

    [Fact]
    public async Task Cancelling_with_a_refund_returns_part_of_the_downpayment_and_keeps_the_rest()
    {
        // The reservation starts with a 300 cash downpayment taken at creation.
        var input = ReservationInput(ClinicDay(5, 14), Omar, ReservedCt(CtChest));
        (input.DownpaymentAmount, input.DownpaymentPaymentMethod) = (300, PaymentMethodEnum.Cash);
        var reservation = (await _fixture.ReservationAsync(s => s.CreateAsync(input))).Ok().Single();

        Task<ResultDto<ReservationDto>> CancelWithRefundAsync(decimal amount) => _fixture.ReservationAsync(s => s.CancelWithRefundAsync(reservation.Id,
            new CancelWithRefundDto { CancellationReason = PatientCalled, RefundAmount = amount, RefundPaymentMethod = PaymentMethodEnum.Cash }));
        // Refunding 200 of the 300 cancels the reservation.
        var cancelled = (await CancelWithRefundAsync(200)).Ok();

        Assert.Equal(ReservationStatusEnum.Cancelled, cancelled.Status);
        // A single downpayment entry of 100 must remain: 300 minus the 200 refunded.
        Assert.Equal(100, Assert.Single((await _fixture.ReservationAsync(s => s.GetDownpaymentsAsync(reservation.Id))).Ok()).Amount);

        // A cancellation that fails refunds nothing.
        Assert.EndsWith("is already cancelled.", (await CancelWithRefundAsync(50)).Errors.Single().Message);
        // The amount is still 100, so the refused second cancellation refunded none of its 50.
        Assert.Equal(100, Assert.Single((await _fixture.ReservationAsync(s => s.GetDownpaymentsAsync(reservation.Id))).Ok()).Amount);
    }

    [Fact]
    public async Task A_patient_reserved_services_are_listed_three_ways_and_same_day_duplicates_found()
    {
        // The Wednesday six weeks ahead at 9:00. The abdomen booking is two hours later on the
        // same day, and the second chest booking is a week later.
        var day = ClinicDay(6, 9, DayOfWeek.Wednesday);
        var chest = await ReserveAsync(day, CtChest, Mona);
        var abdomen = await ReserveAsync(day.AddHours(2), CtAbdomen, Mona);
        var nextWeek = await ReserveAsync(day.AddDays(7), CtChest, Mona);
        // Confirming the abdomen booking is what empties its entry in the confirmation query
        // below.
        await _fixture.ReservationAsync(s => s.ChangeStatusAsync(abdomen.Id, ReservationStatusEnum.Confirmed));

        var all = (await _fixture.ReservationAsync(s => s.GetPatientReservedServicesIdsAsync(Mona))).Ok();
        var sameBranch = (await _fixture.ReservationAsync(s => s.GetPatientReservedServicesInSameBranchIdsAsync(Mona, chest.Id))).Ok();
        var toConfirm = (await _fixture.ReservationAsync(s => s.GetPatientReservedServicesInSameBranchIdsForConfirmationAsync(Mona, chest.Id))).Ok();
        // Checks the chest reservation's day for the chest and abdomen services.
        var duplicates = (await _fixture.ReservationAsync(s => s.CheckDuplicateServicesAsync(Mona, chest.Id, new List<Guid> { CtChest, CtAbdomen }))).Ok();

        // Each query maps reservation ids to the service ids booked on them.
        Assert.Equal(new[] { CtAbdomen }, all[abdomen.Id]);
        // The same-branch query also lists the chest booking a week later.
        Assert.Equal(new[] { CtChest }, sameBranch[nextWeek.Id]);
        // The confirmed abdomen booking has no services awaiting confirmation, while the chest
        // booking passed in lists its own chest service.
        Assert.Empty(toConfirm[abdomen.Id]);
        Assert.Equal(new[] { CtChest }, toConfirm[chest.Id]);
        // Only the abdomen booking two hours later is a duplicate. The chest reservation being
        // checked is left out, and the chest booking a week later is on another day.
        var duplicate = Assert.Single(duplicates);
        Assert.Equal((abdomen.Id, "CT Abdomen with contrast", "CT Room 1"), (duplicate.ReservationId, duplicate.ServiceName, duplicate.RoomName));
    }

    [Fact]
    public async Task Reservations_export_to_xlsx()
    {
        var reservation = await ReserveAsync(ClinicDay(5, 15), CtAbdomen);

        // Exports only the one reservation, selected by id.
        var file = await _fixture.ReservationAsync(s => s.ExportReservationsAsync(new ReservationGetListDto { Ids = new() { reservation.Id } }));

        // The export's stream is expected to be a file stream; its Name gives the path checked at
        // the end.
        var stream = (FileStream)file.GetStream();
        var sheet = new XSSFWorkbook(stream).GetSheetAt(0);
        Assert.Equal("Reservations.xlsx", file.FileName);
        // LastRowNum is zero-based: row 0 is the header and row 1 is the single reservation.
        Assert.Equal(1, sheet.LastRowNum);
        Assert.Contains(sheet.GetRow(1).Cells, c => c.ToString() == reservation.Code);
        Assert.Contains(sheet.GetRow(1).Cells, c => c.ToString() == "CT Abdomen with contrast");
        // The status cell is expected to hold the enum member's name.
        Assert.Contains(sheet.GetRow(1).Cells, c => c.ToString() == "Pending");

        // The shared page cap is left as it was, and the temporary file goes with its stream.
        Assert.Equal(1000, Volo.Abp.Application.Dtos.LimitedResultRequestDto.MaxMaxResultCount);
        stream.Dispose();
        // Once the stream is disposed, the file behind it is expected to be gone.
        Assert.False(File.Exists(stream.Name));
    }

    [Fact]
    public async Task Downpayments_are_recorded_listed_and_totalled_and_the_payment_status_shown()
    {
        var first = await ReserveAsync(ClinicDay(5, 16), CtChest);
        var second = await ReserveAsync(ClinicDay(5, 16), CtAbdomen);
        // Reads the payment status through the list view for the first reservation only.
        Task<ReservationPaymentStatusEnum?> StatusAsync() => _fixture.ReservationAsync(async s =>
            (await s.GetListAsync(new ReservationGetListDto { Ids = new() { first.Id }, MaxResultCount = 1 })).Ok().Items.Single().PaymentStatus);
        // With no downpayment yet, there is no payment status.
        Assert.Null(await StatusAsync());

        // Two downpayments go on the first reservation, 250 by card and 150 in cash, and 100 in
        // cash goes on the second.
        var card = (await _fixture.ReservationAsync(s => s.RecordDownpaymentAsync(first.Id, new ReservationDownpaymentDto { Amount = 250, PaymentMethod = PaymentMethodEnum.Card }))).Ok();
        (await _fixture.ReservationAsync(s => s.RecordDownpaymentAsync(first.Id, new ReservationDownpaymentDto { Amount = 150, PaymentMethod = PaymentMethodEnum.Cash }))).Ok();
        (await _fixture.ReservationAsync(s => s.RecordDownpaymentAsync(second.Id, new ReservationDownpaymentDto { Amount = 100, PaymentMethod = PaymentMethodEnum.Cash }))).Ok();

        // The currency code is upper-cased before comparing, so its letter case does not matter.
        Assert.Equal(("EGP", PaymentMethodEnum.Card), (card.CurrencyCode.ToUpperInvariant(), card.PaymentMethod));
        Assert.Equal(new[] { 150m, 250m }, (await _fixture.ReservationAsync(s => s.GetDownpaymentsAsync(first.Id))).Ok().Select(p => p.Amount).OrderBy(a => a));
        // The total over both reservations is 250 + 150 + 100 = 500.
        Assert.Equal(500, (await _fixture.ReservationAsync(s => s.GetDownpaymentsTotalAsync(new List<Guid> { first.Id, second.Id }))).Ok());
        // With downpayments recorded, the status must read Active.
        Assert.Equal(ReservationPaymentStatusEnum.Active, await StatusAsync());
    }

    [Fact]
    public async Task The_comment_is_updated()
    {
        var reservation = await ReserveAsync(ClinicDay(5, 17), CtChest);

        Assert.True((await _fixture.ReservationAsync(s => s.UpdateCommentAsync(reservation.Id, new UpdateReservationCommentDto { Comment = "Call before" }))).IsSuccess);

        Assert.Equal("Call before", (await GetAsync(reservation.Id)).Comment);
    }

    [Fact]
    public async Task The_schedule_guard_blocks_a_physician_outside_his_procedures_and_a_full_hour_and_a_closed_branch_refuses()
    {
        // The Thursday seven weeks ahead, at 10:00.
        var hour = ClinicDay(7, 10, DayOfWeek.Thursday);
        // An MRI Knee line with the DrKarim id as performer. The test expects a refusal that
        // cannot be confirmed past.
        var knee = new ReservationServiceCreateUpdateDto(MriRoom, "MRI Room 1", CashProvider, "Cash", CashPlan, "Cash",
            Guid.NewGuid(), MriKnee, "MRI Knee", 0, 3000, 3000, true, 30, true, 100, null, null, null, null, 0, DrKarim, "Dr. Karim Adel");
        var notHis = await _fixture.ReservationAsync(s => s.CreateAsync(ReservationInput(hour, Omar, knee)));
        // CT Abdomen takes two patients an hour.
        await ReserveAsync(hour, CtAbdomen);
        // A second booking for the Mona id twenty minutes later fills the hour's second place.
        await ReserveAsync(hour.AddMinutes(20), CtAbdomen, Mona);
        // A third booking at 10:40 in the same hour must be refused as full.
        var full = await _fixture.ReservationAsync(s => s.CreateAsync(ReservationInput(hour.AddMinutes(40), Omar, ReservedCt(CtAbdomen))));
        // The next hour starts empty, so a booking at 11:00 is accepted.
        var nextHour = await _fixture.ReservationAsync(s => s.CreateAsync(ReservationInput(hour.AddHours(1), Omar, ReservedCt(CtAbdomen))));
        // 23:00 on the same day, when no room of the branch is open.
        var closed = await _fixture.ReservationAsync(s => s.CreateAsync(ReservationInput(hour.Date.AddHours(23), Omar, ReservedCt(CtChest))));

        Assert.Equal(("Dr. Karim Adel does not perform this procedure.", false), Blocked(notHis.Errors.Single()));
        Assert.Equal(("This procedure's hourly capacity at this modality is reached.", true), Blocked(full.Errors.Single()));
        Assert.True(nextHour.IsSuccess);
        // Only the start of this message is checked, and no confirmation flag is read for it.
        Assert.StartsWith("No listed room of Downtown Imaging Centre is open", closed.Errors.Single().Message);
    }

    [Fact]
    public async Task Status_changes_a_reservation_cannot_take_are_refused()
    {
        // Three setups follow: a cancelled reservation, one holding a 100 downpayment, and one
        // created by placing an order.
        var cancelled = await ReserveAsync(ClinicDay(8, 9), CtChest);
        await _fixture.ReservationAsync(s => s.CancelAsync(cancelled.Id, PatientCalled));
        var paid = await ReserveAsync(ClinicDay(8, 10), CtChest);
        await _fixture.ReservationAsync(s => s.RecordDownpaymentAsync(paid.Id, new ReservationDownpaymentDto { Amount = 100, PaymentMethod = PaymentMethodEnum.Cash }));
        // Creating an order books its own reservation; the id is taken from the order's single
        // service line and must be set.
        var ordered = (await _fixture.CreateOrderAsync(ClinicDay(8, 11), Omar, new[] { CtLine(CtAbdomen) })).Services.Single().ReservationId!.Value;

        var toOrdered = await _fixture.ReservationAsync(s => s.ChangeStatusAsync(paid.Id, ReservationStatusEnum.Ordered));
        var cancelAgain = await _fixture.ReservationAsync(s => s.CancelAsync(cancelled.Id, PatientCalled));
        var rescheduleCancelled = await _fixture.ReservationAsync(s => s.RescheduleAsync(cancelled.Id, ClinicDay(8, 12)));
        var deletePaid = await _fixture.ReservationAsync(s => s.DeleteAsync(paid.Id));
        var cancelOrdered = await _fixture.ReservationAsync(s => s.CancelAsync(ordered, PatientCalled));
        var downpaymentOnCancelled = await _fixture.ReservationAsync(s => s.RecordDownpaymentAsync(cancelled.Id, new ReservationDownpaymentDto { Amount = 50 }));

        // Each refused change has its own message. Ordered is reached only through an order, and a
        // cancelled reservation cannot be cancelled again or rescheduled. One with downpayments
        // needs a refund before deletion, an ordered one is cancelled through its order, and a
        // cancelled one takes no downpayment.
        Assert.Equal("A reservation cannot be set to Ordered directly.", toOrdered.Errors.Single().Message);
        Assert.EndsWith("is already cancelled.", cancelAgain.Errors.Single().Message);
        Assert.EndsWith("cannot be rescheduled.", rescheduleCancelled.Errors.Single().Message);
        Assert.EndsWith("refund them before deleting it.", deletePaid.Errors.Single().Message);
        Assert.EndsWith("cancel its order instead.", cancelOrdered.Errors.Single().Message);
        Assert.Equal("Cannot record downpayment on cancelled reservation", downpaymentOnCancelled.Errors.Single().Message);
    }

    [Fact]
    public async Task Downpayment_and_refund_requests_with_a_missing_or_wrong_amount_fail()
    {
        var reservation = await ReserveAsync(ClinicDay(8, 13), CtChest);
        // Builds a create input with the given downpayment amount and method.
        CreateUpdateReservationDto WithDownpayment(decimal amount, PaymentMethodEnum? method)
        {
            var input = ReservationInput(ClinicDay(8, 14), Omar, ReservedCt(CtChest));
            (input.DownpaymentAmount, input.DownpaymentPaymentMethod) = (amount, method);
            return input;
        }
        Task<ResultDto<ReservationDto>> RefundAsync(decimal amount) => _fixture.ReservationAsync(s => s.CancelWithRefundAsync(reservation.Id,
            new CancelWithRefundDto { CancellationReason = PatientCalled, RefundAmount = amount, RefundPaymentMethod = PaymentMethodEnum.Cash }));

        // A zero downpayment amount is refused.
        var zero = await _fixture.ReservationAsync(s => s.CreateAsync(WithDownpayment(0, PaymentMethodEnum.Cash)));
        // An amount with no payment method is refused.
        var noMethod = await _fixture.ReservationAsync(s => s.CreateAsync(WithDownpayment(100, null)));
        // A refund before any downpayment is refused.
        var nothingToRefund = await RefundAsync(50);
        await _fixture.ReservationAsync(s => s.RecordDownpaymentAsync(reservation.Id, new ReservationDownpaymentDto { Amount = 80, PaymentMethod = PaymentMethodEnum.Cash }));
        // With 80 recorded and 100 asked, the refund exceeds the available amount.
        var tooMuch = await RefundAsync(100);

        Assert.Equal("Downpayment amount must be greater than 0", zero.Errors.Single().Message);
        Assert.Equal("Payment method is required for downpayment", noMethod.Errors.Single().Message);
        Assert.Equal("No active downpayments found for refund", nothingToRefund.Errors.Single().Message);
        Assert.Equal("Refund amount (100) exceeds available downpayment (80)", tooMuch.Errors.Single().Message);
        // Both refund cancellations were refused, so the reservation is still Pending.
        Assert.Equal(ReservationStatusEnum.Pending, (await GetAsync(reservation.Id)).Status);
    }
}
