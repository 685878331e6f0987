/*
 * Covers the order application service against the shared RisTestFixture. It creates orders with
 * reservations, worklist items, money and logs, then reads, lists and exports them. It updates
 * visit data, attachments and extra inputs, adds, cancels, deletes and pays, and checks the
 * pricing calculations behind the totals. The asserted totals rest on CT Chest at 1200, CT Abdomen
 * at 1800 and MRI Knee at 1800. Since one fixture serves every test in a class, each test reads
 * back only its own order by id or OrderCode filter, and matches events by its order id. The last
 * classes swap the fixture to widen the editing windows or to grant the date-limitation bypass
 * permission.
 */
using Melteria.Masterdata.Enums;
using Melteria.Ris.Args.Order;
using Melteria.Ris.Enums;
using Melteria.Ris.Order;
using Melteria.Ris.OrderService;
using Melteria.Ris.Order.Etos;
using Melteria.Ris.Reservation;
using Melteria.Ris.Shared;
using Melteria.Shared.Common;
using NPOI.XSSF.UserModel;
using static Melteria.Ris.RisScenario;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Melteria.Ris;

public class OrderJobsTests : IClassFixture<RisTestFixture>
{
    private readonly RisTestFixture _fixture;

    public OrderJobsTests(RisTestFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task An_order_is_created_with_reservations_worklist_money_and_log_and_read_back()
    {
        // MRI Knee is split into a right and a left worklist item, whatever side is chosen.
        var knee = CtLine(MriKnee);
        (knee.RoomId, knee.ModalityId, knee.ServiceName, knee.RequireLTRT, knee.Side) = (MriRoom, MriScanner, "MRI Knee", true, LateralityEnum.Left);
        var created = await _fixture.CreateOrderAsync(ClinicDay(1, 10), Omar, new[] { CtLine(CtChest, 10, percentage: true), knee }, paid: 500, extraDiscount: 50,
            configure: o =>
            {
                o.VipPatient = true;
                o.OrderProviderDocuments = new List<OrderProviderDocumentDto> { new(CashPlan, "Cash", "ID copy", null, Guid.NewGuid(), true, true, null, null) };
            });
        // Every line of the new order, the knee included, got its own reservation.
        Assert.All(created.Services, s => Assert.NotNull(s.ReservationId));

        var order = (await _fixture.OrderAsync(s => s.GetAsync(created.Id))).Ok();
        // The knee counts as one order service even though it yields two worklist items.
        Assert.Equal((OrderStatusEnum.Pending, 2, true), (order.Status, order.Services.Count, order.VipPatient));
        Assert.Equal("ID copy", Assert.Single(order.ProviderDocuments).Text);

        var worklist = await _fixture.WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<IOrderServiceManager>().GetByOrderIdAsync(created.Id)).SelectMany(s => s.WorklistItems).Select(w => w.Laterality).ToList());
        // The chest gives None, and the knee gives both Right and Left even though Left was
        // chosen. The sort follows the enum values, which put None before Right before Left.
        Assert.Equal(new[] { LateralityEnum.None, LateralityEnum.Right, LateralityEnum.Left }, worklist.OrderBy(l => l));

        // 1200 less 10% and the knee's 1800, less 50 off the order.
        var money = (await _fixture.OrderAsync(s => s.GetOrderMoneyAsync(created.Id))).Ok();
        // ServicesDiscount holds only the 120 line discount, with the extra 50 kept outside it.
        // RemainingAmount is the 2830 net less the 500 paid.
        Assert.Equal((500m, 120m, 2830m, 2330m), (money.PaidAmount, money.ServicesDiscount, money.OrderNetTotal, money.RemainingAmount));

        var log = (await _fixture.OrderAsync(s => s.GetOrderLogListAsync(new GetOrderLogListDto { OrderId = created.Id, MaxResultCount = 10 }))).Ok();
        Assert.Equal(OrderActionType.Create, Assert.Single(log.Items).Action);
    }

    [Fact]
    public async Task The_worklist_item_gives_the_age_the_patient_has_reached()
    {
        // Mona turns 30 tomorrow.
        (await _fixture.Services.GetRequiredService<Melteria.UserManagement.Patient.IPatientAppService>().GetAsync(Mona)).DateOfBirth = DateTime.Today.AddDays(1).AddYears(-30);
        var order = await _fixture.CreateOrderAsync(ClinicDay(3, 12), Mona, new[] { CtLine(CtChest) });

        var item = Assert.Single(_fixture.Services.GetRequiredService<PublishedEvents>().Of<Melteria.Ris.DistributedEventArgs.WorkListItemAddedDistributedEventEto>(), e => e.OrderId == order.Id);
        // The age counts completed years only, so a birthday one day away still gives 29.
        Assert.Equal("29", item.PatientAge);
    }

    /// <summary>
    /// Creates an order for Omar with just the given lines and nothing paid up front.
    /// </summary>
    private Task<OrderDto> OrderWithAsync(DateTime date, params CreateOrderServiceDto[] services) =>
        _fixture.CreateOrderAsync(date, Omar, services);

    /// <summary>A service added to the order on its own, without a reservation.</summary>
    private async Task AddUnreservedServiceAsync(OrderDto order)
    {
        // The service is created through the order-service app service straight onto the order, so
        // it has no ReservationId. The cancel and delete tests use it to show such services are
        // handled alongside reserved ones.
        var line = CtLine(CtAbdomen);
        (line.OrderId, line.OrderCode) = (order.Id, order.Code);
        (await _fixture.OrderServiceAsync(s => s.CreateAsync(line))).Ok();
    }

    [Fact]
    public async Task An_order_is_read_attachments_code_by_reservation_service_ids_add_service_screen_and_patient_history()
    {
        var order = await _fixture.CreateOrderAsync(ClinicDay(2, 9), Mona, new[] { CtLine(CtChest), CtLine(CtAbdomen, 100) }, paid: 1000,
            configure: o =>
            {
                o.AttachedFiles = new List<OrderValueObjectDto> { new(Guid.NewGuid(), "referral.pdf") };
                o.MedicalAttachedFiles = new List<OrderValueObjectDto> { new(Guid.NewGuid(), "old-ct.dcm") };
            });

        var attachments = (await _fixture.OrderAsync(s => s.GetAttachmentsAsync(order.Id))).Ok();
        Assert.Equal("referral.pdf", Assert.Single(attachments.AttachedFiles).Name);
        Assert.Equal("old-ct.dcm", Assert.Single(attachments.MedicalAttachedFiles).Name);

        // Only CT Abdomen's reservation is looked up; GetOrderCodeByReservationIdAsync maps it
        // back to the owning order's code.
        var reservationId = order.Services.Single(s => s.ServiceId == CtAbdomen).ReservationId!.Value;
        Assert.Equal(order.Code, await _fixture.OrderAsync(s => s.GetOrderCodeByReservationIdAsync(reservationId)));
        Assert.Equal(new[] { CtChest, CtAbdomen }.OrderBy(x => x), (await _fixture.OrderAsync(s => s.GetServicesIdsAsync(order.Id))).OrderBy(x => x));

        var screen = (await _fixture.OrderAsync(s => s.GetAddOrderServiceDtoAsync(order.Id))).Ok();
        Assert.Equal(100, screen.Services.Single(s => s.ServiceId == CtAbdomen).DiscountValue);
        // 1200 for the chest plus 1800 less the 100 line discount on the abdomen.
        Assert.Equal(2900, screen.OrderMoney.OrderNetTotal);
        Assert.Equal(1000, screen.OrderMoney.PaidAmount);

        Assert.True((await _fixture.OrderAsync(s => s.HasPatientOrdersOrReservationsAsync(Mona))).Ok());
        // An unknown patient id gives false, not a failure.
        Assert.False((await _fixture.OrderAsync(s => s.HasPatientOrdersOrReservationsAsync(Guid.NewGuid()))).Ok());
    }

    [Fact]
    public async Task Orders_are_listed_by_filter_with_service_directory_technician_screen_and_invoices()
    {
        var order = await OrderWithAsync(ClinicDay(2, 11), CtLine(CtChest), CtLine(CtAbdomen));
        // A second order in the same slot with the same service, which the OrderCode filter must
        // leave out.
        await OrderWithAsync(ClinicDay(2, 11), CtLine(CtChest));
        // Only a service that left approval reaches the technician.
        var chest = order.Services.Single(s => s.ServiceId == CtChest).OrderServiceId;
        await _fixture.OrderServiceAsync(s => s.ChangeStatusAsync(chest, OrderServiceStatusEnum.Arrived));
        OrderGetListDto Filter() => new() { OrderCode = order.Code, MaxResultCount = 10 };

        var list = (await _fixture.OrderAsync(s => s.GetListAsync(Filter()))).Ok();
        Assert.Equal(order.Id, Assert.Single(list.Items).Id);
        var directory = (await _fixture.OrderAsync(s => s.GetListWithDetailsAsync(Filter()))).Ok();
        Assert.Equal(new[] { "CT Abdomen with contrast", "CT Chest" }, directory.Items.Select(i => i.ServiceName).OrderBy(n => n));
        var technician = (await _fixture.OrderAsync(s => s.TechnicianOrdersFilteredDetailsQuery(Filter()))).Ok();
        // The technician screen lists order services, so its single item's Id is the chest's
        // OrderServiceId. The abdomen, never set to Arrived, is absent.
        Assert.Equal(chest, Assert.Single(technician.Items).Id);
        var invoice = Assert.Single((await _fixture.OrderAsync(s => s.GetOrderInvoiceListAsync(Filter()))).Ok().Items);
        // 1200 plus 1800 with no discounts.
        Assert.Equal(3000, invoice.OrderNetTotal);
    }

    [Fact]
    public async Task Service_directory_and_technician_screen_export_to_xlsx()
    {
        var order = await OrderWithAsync(ClinicDay(2, 12), CtLine(CtChest));
        await _fixture.OrderServiceAsync(s => s.ChangeStatusAsync(order.Services[0].OrderServiceId, OrderServiceStatusEnum.Arrived));

        // Both exports go through the same checks, filtered by this order's code.
        foreach (var export in new Func<IOrderAppService, Task<Volo.Abp.Content.IRemoteStreamContent>>[]
                 {
                     s => s.ExportServiceDirAsync(new OrderGetListDto { OrderCode = order.Code }),
                     s => s.ExportTechnicianScreenAsync(new OrderGetListDto { OrderCode = order.Code })
                 })
        {
            var file = await _fixture.OrderAsync(export);
            using var stream = file.GetStream();
            var sheet = new XSSFWorkbook(stream).GetSheetAt(0);
            Assert.EndsWith(".xlsx", file.FileName);
            // NPOI counts rows from zero, so LastRowNum 1 means row 0 plus exactly one data row,
            // the one holding the order code.
            Assert.Equal(1, sheet.LastRowNum);
            Assert.Contains(sheet.GetRow(1).Cells, c => c.ToString() == order.Code);
        }
    }

    [Fact]
    public async Task Visit_info_attachments_medical_attachments_and_extra_inputs_are_updated_and_logged()
    {
        var order = await OrderWithAsync(ClinicDay(2, 13), CtLine(CtChest));
        var events = _fixture.Services.GetRequiredService<PublishedEvents>();

        (await _fixture.OrderAsync(s => s.UpdateOrderVisitInfoAsync(order.Id, new UpdateOrderVisitInfoDto
        {
            Priority = PriorityEnum.Normal, PatientClass = PatientClassEnum.OutPatient, Diagnosis = "Chronic cough",
            ReferringPhysician = new OrderValueObjectDto(Guid.NewGuid(), "Dr. Hany Said")
        }))).Ok();
        (await _fixture.OrderAsync(s => s.UpdateOrderAttachmentsAsync(order.Id, new List<OrderValueObjectDto> { new(Guid.NewGuid(), "id-card.png") }))).Ok();
        (await _fixture.OrderAsync(s => s.UpdateOrderMedicalAttachmentsAsync(order.Id, new List<OrderValueObjectDto> { new(Guid.NewGuid(), "prior.dcm") }))).Ok();
        // Each update call is a separate unit of work, and the last one returns the order with all
        // four changes in place.
        var updated = (await _fixture.OrderAsync(s => s.UpdateOrderExtraInputsAsync(order.Id, new List<OrderProviderExtraInputDto>
        {
            new() { ExtraInputId = 3, ProviderId = CashProvider, ProviderName = "Cash", FieldName = "Card number", FieldType = "Text", SelectedOptionValue = "C-12" },
            new() { ExtraInputId = 4, ProviderId = CashProvider, ProviderName = "Cash", FieldName = "Card holder", FieldType = "Text", SelectedOptionValue = "Omar" }
        }))).Ok();

        Assert.Equal("Chronic cough", updated.Diagnosis);
        Assert.Equal("Dr. Hany Said", updated.ReferringPhysician.Name);
        Assert.Equal("id-card.png", Assert.Single(updated.AttachedFiles).Name);
        Assert.Equal("prior.dcm", Assert.Single(updated.MedicalAttachedFiles).Name);
        Assert.Equal(new[] { "C-12", "Omar" }, updated.ProviderExtraInputs.Select(e => e.SelectedOptionValue).OrderBy(v => v));
        Assert.Contains(events.Of<Melteria.Ris.DistributedEventArgs.OrderVisitInfoUpdatedDistributedEventEto>(), e => e.OrderId == order.Id && e.Diagnosis.Single() == "Chronic cough");
        var log = (await _fixture.OrderAsync(s => s.GetOrderLogListAsync(new GetOrderLogListDto { OrderId = order.Id, MaxResultCount = 10 }))).Ok();
        // Each update writes its own log action after Create. Both sides are sorted, so the check
        // ignores the order the entries come back in.
        Assert.Equal(
            new[] { OrderActionType.Create, OrderActionType.Edit, OrderActionType.EditAttachment, OrderActionType.EditMedicalAttachment, OrderActionType.ProviderExtraInputChage }.OrderBy(a => a),
            log.Items.Select(l => l.Action).OrderBy(a => a));
    }

    [Fact]
    public async Task Services_are_added_to_an_order_with_reservation_money_and_claims_for_the_new_ones_only()
    {
        var order = await OrderWithAsync(ClinicDay(2, 14), CtLine(CtChest));
        var events = _fixture.Services.GetRequiredService<PublishedEvents>();

        // CT Chest is sent again alongside the new CT Abdomen. The count of 2 shows the repeated
        // chest is not added a second time, and only the abdomen gets a reservation and a claim.
        var updated = (await _fixture.OrderAsync(s => s.AddOrderServicesAsync(order.Id, new AddOrderServiceDto
        {
            Services = new List<CreateOrderServiceDto> { CtLine(CtChest), CtLine(CtAbdomen, 10, percentage: true) }
        }))).Ok();

        Assert.Equal(2, updated.Services.Count);
        Assert.NotNull(updated.Services.Single(s => s.ServiceId == CtAbdomen).ReservationId);
        var money = (await _fixture.OrderAsync(s => s.GetOrderMoneyAsync(order.Id))).Ok();
        // 1800 less 10% is 1620 for the new abdomen, added to the chest's 1200.
        Assert.Equal(1200 + 1620, money.OrderNetTotal);
        Assert.Single(events.Of<ClaimOrderServiceEto>(), e => e.OrderId == order.Id && e.ServiceId == CtAbdomen);
    }

    [Fact]
    public async Task Cancelling_an_order_cancels_its_services_and_frees_its_reservations()
    {
        var order = await OrderWithAsync(ClinicDay(2, 15), CtLine(CtChest), CtLine(CtAbdomen));
        await AddUnreservedServiceAsync(order);

        var cancelled = (await _fixture.OrderAsync(s => s.CancelAsync(order.Id, new CancellationReasonDto(Guid.NewGuid(), "Patient left", "")))).Ok();

        Assert.Equal((OrderStatusEnum.Cancelled, "Patient left"), (cancelled.Status, cancelled.CancellationReason.ReasonText));
        var services = (await _fixture.OrderServiceAsync(s => s.GetListAsync(new OrderServiceGetListDto { OrderId = order.Id, MaxResultCount = 10 }))).Ok();
        // Two reserved services plus the unreserved one make three, and all of them end up
        // cancelled.
        Assert.Equal(3, services.Items.Count);
        Assert.All(services.Items, s => Assert.Equal(OrderServiceStatusEnum.ServiceCancelled, s.OrderServiceStatus));
        // The order holds only the two services created with reservations, so every ReservationId
        // here has a value. The unreserved service was added later and is not in this list.
        foreach (var reservationId in order.Services.Select(s => s.ReservationId!.Value))
        {
            // Cancelling returns each reservation to Pending rather than removing it.
            Assert.Equal(ReservationStatusEnum.Pending, (await _fixture.ReservationAsync(s => s.GetAsync(reservationId))).Ok().Status);
        }
    }

    [Fact]
    public async Task Deleting_an_unpaid_order_removes_its_services_and_frees_its_reservation()
    {
        var order = await OrderWithAsync(ClinicDay(2, 16), CtLine(CtChest));
        var reservationId = order.Services[0].ReservationId!.Value;
        await AddUnreservedServiceAsync(order);

        Assert.True((await _fixture.OrderAsync(s => s.DeleteAsync(order.Id))).IsSuccess);

        Assert.Empty(await _fixture.OrderAsync(s => s.GetServicesIdsAsync(order.Id)));
        // The reservation no longer maps to any order code, yet it still exists as Pending.
        Assert.Null(await _fixture.OrderAsync(s => s.GetOrderCodeByReservationIdAsync(reservationId)));
        Assert.Equal(ReservationStatusEnum.Pending, (await _fixture.ReservationAsync(s => s.GetAsync(reservationId))).Ok().Status);
    }

    [Fact]
    public async Task Money_is_collected_and_a_payment_method_changed_in_the_transaction_history()
    {
        var order = await _fixture.CreateOrderAsync(ClinicDay(2, 17), Omar, new[] { CtLine(CtChest) }, paid: 200);

        (await _fixture.OrderAsync(s => s.CollectMoneyAsync(new CollectOrderMoneyDto
        {
            OrderId = order.Id, Payments = new() { new OrderPaymentsDto { Type = "card", Amount = 500 } }
        }))).Ok();
        var history = (await _fixture.OrderAsync(s => s.GetOrderTransactionHistoryAsync(order.Id))).Ok();
        // The lowercase "card" payment type is stored as PaymentMethodEnum.Card.
        var card = history.Transactions.Single(t => t.PaymentMethod == PaymentMethodEnum.Card);
        // Transactions come back newest first: the 500 card payment before the 200 paid at
        // creation.
        Assert.Equal(new[] { 500m, 200m }, history.Transactions.Select(t => t.Amount));
        Assert.All(history.Transactions, t => Assert.True(t.CanChangePaymentMethod));

        Assert.True((await _fixture.OrderAsync(s => s.ChangeTransactionPaymentMethodAsync(new ChangePaymentMethodDto { TransactionId = card.Id, NewPaymentMethod = PaymentMethodEnum.BankTransfer }))).IsSuccess);

        history = (await _fixture.OrderAsync(s => s.GetOrderTransactionHistoryAsync(order.Id))).Ok();
        Assert.Equal(PaymentMethodEnum.BankTransfer, history.Transactions.Single(t => t.Id == card.Id).PaymentMethod);
        var money = (await _fixture.OrderAsync(s => s.GetOrderMoneyAsync(order.Id))).Ok();
        // Changing the method moves no money: 200 plus 500 is 700 paid, and 1200 less 700 leaves
        // 500.
        Assert.Equal(700, money.PaidAmount);
        Assert.Equal(500, money.RemainingAmount);
    }

    [Fact]
    public async Task Claims_are_published_once_per_unit_of_each_service()
    {
        var abdomen = CtLine(CtAbdomen, 200);
        abdomen.Quantity = 2;
        var order = await OrderWithAsync(ClinicDay(3, 9), CtLine(CtChest), abdomen);
        var events = _fixture.Services.GetRequiredService<PublishedEvents>();
        // Creating the order already published claims, so this count is skipped and only the
        // explicit publish is checked. That relies on PublishedEvents keeping publication order.
        var before = events.Of<ClaimOrderServiceEto>().Count(e => e.OrderId == order.Id);

        await _fixture.OrderAsync(async s => { await s.PublishOrderServiceClaimsEventAsync(order.Id); return true; });

        var claims = events.Of<ClaimOrderServiceEto>().Where(e => e.OrderId == order.Id).Skip(before).ToList();
        // One claim for the chest and one for each of the abdomen's two units. Each abdomen claim
        // carries the line's full 200 discount, not a share of it.
        Assert.Equal(3, claims.Count);
        Assert.Equal(2, claims.Count(c => c.ServiceId == CtAbdomen));
        Assert.All(claims.Where(c => c.ServiceId == CtAbdomen), c => Assert.Equal(200, c.DiscountValue));
        Assert.All(claims, c => Assert.Equal(order.Code, c.OrderCode));
    }

    [Fact]
    public async Task A_line_item_is_priced_for_its_quantity()
    {
        var line = await _fixture.CalculationsAsync(s => s.CalculateLineItem(new()
        {
            ServiceId = CtChest, Quantity = 2, PatientPrice = 240, InsurancePrice = 960
        }));
        // TotalSalesAmount is (240 + 960) × 2 = 2400. DiscountedPatientAmount covers only the
        // patient share, 240 × 2 = 480.
        Assert.Equal(2400, line.TotalSalesAmount);
        Assert.Equal(480, line.DiscountedPatientAmount);
    }

    [Fact]
    public async Task Discounts_apply_as_amounts_or_percentages_to_lines_and_to_the_order()
    {
        // A local function, so each call builds fresh request objects and the two calculations
        // share nothing.
        LineItemCalculationRequest[] Lines() => new LineItemCalculationRequest[]
        {
            new() { ServiceId = CtChest, PatientPrice = 1000, InsurancePrice = 500, DiscountValue = 10, IsPercentageDiscount = true },
            new() { ServiceId = CtAbdomen, PatientPrice = 400, DiscountValue = 150 },
            new() { ServiceId = Guid.NewGuid(), PatientPrice = 100, DiscountValue = 500 }
        };

        var byAmount = await _fixture.CalculationsAsync(s => s.CalculateOrder(Lines(), 50, false));
        var byPercentage = await _fixture.CalculationsAsync(s => s.CalculateOrder(Lines(), 50, true));

        // 10% of 1000, 150 off 400, and a discount larger than its line stops at the line's 100.
        Assert.Equal(new[] { 100m, 150m, 100m }, byAmount.LineItems.Select(l => l.DiscountAmount));
        Assert.Equal(350, byAmount.LineDiscounts);
        // Sales add patient and insurance prices: 1000 + 500 + 400 + 100 = 2000.
        Assert.Equal(2000, byAmount.TotalSales);
        Assert.Equal(50, byAmount.ExtraDiscountAmount);
        // Patient prices 1000 + 400 + 100 = 1500, less the 350 line discounts, give 1150. The
        // amount-based order discount then takes 50 more.
        Assert.Equal(1150 - 50, byAmount.PatientNetTotal);
        // With the percentage flag, the 50 means 50% of the 1150 patient net, which is 575 and
        // leaves 575.
        Assert.Equal(575, byPercentage.ExtraDiscountAmount);
        Assert.Equal(575, byPercentage.PatientNetTotal);
    }

    [Fact]
    public async Task Payment_status_follows_what_is_left_to_pay()
    {
        var order = await OrderWithAsync(ClinicDay(3, 10), CtLine(CtChest));
        Task<OrderDto> CollectAsync(decimal amount) => _fixture.OrderAsync(async s =>
            (await s.CollectMoneyAsync(new CollectOrderMoneyDto { OrderId = order.Id, Payments = new() { new OrderPaymentsDto { Type = "Cash", Amount = amount } } })).Ok());

        // Before any payment the status is Unknown rather than an unpaid state.
        Assert.Equal(OrderPaymentStatusEnum.Unknown, order.PaymentStatus);
        var partly = await CollectAsync(700);
        // 1200 less 700 leaves 500, and the next 500 clears it.
        Assert.Equal((OrderPaymentStatusEnum.PartiallyPaid, false, 500m), (partly.PaymentStatus, partly.FullyPaid, partly.RemainingAmount));
        var paid = await CollectAsync(500);
        Assert.Equal((OrderPaymentStatusEnum.Paid, true, 0m), (paid.PaymentStatus, paid.FullyPaid, paid.RemainingAmount));
    }

    [Fact]
    public async Task Changes_an_order_cannot_take_are_refused()
    {
        var paid = await _fixture.CreateOrderAsync(ClinicDay(3, 11), Omar, new[] { CtLine(CtChest) }, paid: 100);
        // The order has a payment and is then cancelled, so each call below meets both conditions.
        await _fixture.OrderAsync(s => s.CancelAsync(paid.Id, new CancellationReasonDto(Guid.NewGuid(), "Duplicate", "")));

        var delete = await _fixture.OrderAsync(s => s.DeleteAsync(paid.Id));
        var cancelAgain = await _fixture.OrderAsync(s => s.CancelAsync(paid.Id, new CancellationReasonDto(Guid.NewGuid(), "Duplicate", "")));
        var addToCancelled = await _fixture.OrderAsync(s => s.AddOrderServicesAsync(paid.Id, new AddOrderServiceDto { Services = new List<CreateOrderServiceDto> { CtLine(CtAbdomen) } }));
        var payCancelled = await _fixture.OrderAsync(s => s.CollectMoneyAsync(new CollectOrderMoneyDto { OrderId = paid.Id, Payments = new() { new OrderPaymentsDto { Type = "Cash", Amount = 50 } } }));

        // Delete must name the payment as its reason, and paying must name the cancelled order.
        // The second cancel and the added service only have to fail.
        Assert.Contains("has payments", delete.Errors.Single().Message);
        Assert.True(cancelAgain.IsFailed);
        Assert.True(addToCancelled.IsFailed);
        Assert.Equal($"Order {paid.Code} is cancelled and takes no payments", payCancelled.Errors.Single().Message);
    }

    [Fact]
    public async Task Without_the_bypass_permission_an_order_past_its_date_is_neither_edited_nor_cancelled()
    {
        // PastClinicDay puts the order in the past, beyond the default editing and cancellation
        // windows, with no bypass permission granted.
        var order = await OrderWithAsync(PastClinicDay(2, 9), CtLine(CtChest));

        var edit = await _fixture.OrderAsync(s => s.UpdateOrderVisitInfoAsync(order.Id, new UpdateOrderVisitInfoDto { Diagnosis = "late", ReferringPhysician = order.ReferringPhysician }));
        var add = await _fixture.OrderAsync(s => s.AddOrderServicesAsync(order.Id, new AddOrderServiceDto { Services = new List<CreateOrderServiceDto> { CtLine(CtAbdomen) } }));
        var cancel = await _fixture.OrderAsync(s => s.CancelAsync(order.Id, new CancellationReasonDto(Guid.NewGuid(), "late", "")));

        // Editing visit info and adding services share one message; cancelling has its own.
        Assert.Equal("The order is older than the allowed editing period.", edit.Errors.Single().Message);
        Assert.Equal("The order is older than the allowed editing period.", add.Errors.Single().Message);
        Assert.Equal("The order is older than the allowed cancellation period.", cancel.Errors.Single().Message);
        var history = (await _fixture.OrderAsync(s => s.GetOrderTransactionHistoryAsync(order.Id))).Ok();
        // No payment was taken, so the history must be empty.
        Assert.Empty(history.Transactions);
    }

    [Fact]
    public async Task Requests_naming_no_order_or_transaction_fail_with_their_messages()
    {
        // A fresh Guid matches no order or transaction, and each method reports that in its own
        // words.
        var missing = Guid.NewGuid();

        Assert.Equal("Order Not Found", (await _fixture.OrderAsync(s => s.GetOrderMoneyAsync(missing))).Errors.Single().Message);
        Assert.Equal($"Order {missing} not found", (await _fixture.OrderAsync(s => s.GetAsync(missing))).Errors.Single().Message);
        Assert.Equal("Failed to get order data", (await _fixture.OrderAsync(s => s.GetAddOrderServiceDtoAsync(missing))).Errors.Single().Message);
        Assert.True((await _fixture.OrderAsync(s => s.GetAttachmentsAsync(missing))).IsFailed);
        Assert.Equal("Order with the specified transaction not found",
            (await _fixture.OrderAsync(s => s.ChangeTransactionPaymentMethodAsync(new ChangePaymentMethodDto { TransactionId = missing }))).Errors.Single().Message);
    }
}

public class WeekLongEditWindowFixture : RisTestFixture
{
    /// <summary>
    /// Widens both the editing window and the payment-method change window to seven days.
    /// </summary>
    protected override Dictionary<string, string> Overrides => new()
    {
        ["Settings:Ris.UpdateOrderDateLimitationInDays"] = "7",
        ["Settings:Ris.ChangeTransactionPaymentMethodDateLimitationInDays"] = "7"
    };
}

public class OrderDateLimitationSettingTests : IClassFixture<WeekLongEditWindowFixture>
{
    private readonly WeekLongEditWindowFixture _fixture;

    public OrderDateLimitationSettingTests(WeekLongEditWindowFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Orders_inside_the_configured_days_are_edited_and_older_ones_refused()
    {
        // Three days back falls inside the seven-day window and ten days back outside it. Both
        // orders carry a 100 payment for the payment-method check.
        var recent = await _fixture.CreateOrderAsync(PastClinicDay(3, 9), Omar, new[] { CtLine(CtChest) }, paid: 100);
        var old = await _fixture.CreateOrderAsync(PastClinicDay(10, 9), Omar, new[] { CtLine(CtChest) }, paid: 100);
        Task<ResultDto<OrderDto>> EditAsync(OrderDto order) => _fixture.OrderAsync(s => s.UpdateOrderAttachmentsAsync(order.Id, new List<OrderValueObjectDto> { new(Guid.NewGuid(), "scan.pdf") }));

        Assert.True((await EditAsync(recent)).IsSuccess);
        Assert.Equal("The order is older than the allowed editing period.", (await EditAsync(old)).Errors.Single().Message);
        var oldPayment = (await _fixture.OrderAsync(s => s.GetOrderTransactionHistoryAsync(old.Id))).Ok().Transactions.Single();
        // The ten-day-old payment is outside the seven-day change window, so it is flagged as
        // unchangeable and the change itself fails.
        Assert.False(oldPayment.CanChangePaymentMethod);
        Assert.True((await _fixture.OrderAsync(s => s.ChangeTransactionPaymentMethodAsync(new ChangePaymentMethodDto { TransactionId = oldPayment.Id, NewPaymentMethod = PaymentMethodEnum.Card }))).IsFailed);
    }
}

public class UpdateDateBypassFixture : RisTestFixture
{
    /// <summary>
    /// Adds the Ris.Order.CanBypassUpdateOrderDateLimitation permission through the fixture's
    /// overrides.
    /// </summary>
    protected override Dictionary<string, string> Overrides => new()
    {
        ["Permissions:20"] = "Ris.Order.CanBypassUpdateOrderDateLimitation"
    };
}

public class OrderDateLimitationBypassTests : IClassFixture<UpdateDateBypassFixture>
{
    private readonly UpdateDateBypassFixture _fixture;

    public OrderDateLimitationBypassTests(UpdateDateBypassFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task The_bypass_permission_edits_and_cancels_an_order_past_its_date()
    {
        // Thirty days back, far beyond the default windows that already refuse an order two days
        // old.
        var order = await _fixture.CreateOrderAsync(PastClinicDay(30, 9), Omar, new[] { CtLine(CtChest) });

        var edited = await _fixture.OrderAsync(s => s.UpdateOrderVisitInfoAsync(order.Id, new UpdateOrderVisitInfoDto { Diagnosis = "reviewed", ReferringPhysician = order.ReferringPhysician }));
        var cancelled = await _fixture.OrderAsync(s => s.CancelAsync(order.Id, new CancellationReasonDto(Guid.NewGuid(), "late", "")));

        Assert.Equal("reviewed", edited.Ok().Diagnosis);
        // The one permission lifts the date limit for cancelling as well as for editing.
        Assert.Equal(OrderStatusEnum.Cancelled, cancelled.Ok().Status);
    }
}
