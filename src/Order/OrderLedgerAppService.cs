/*
 * Posts double-entry journal lines to the general ledger for orders, reservation downpayments,
 * payments, refunds, shift closing and cash variances. Each public method loads what it needs
 * through the order managers or its arguments and builds a list of CreateJournalDto. Every line
 * gets its account Guid from GetAccountId or GetPaymentMethodAccountId, which find or create
 * ledger accounts by identifier. The whole list is then sent to IJournalAppService.CreateAsync in
 * one call, and its outcome becomes a FluentResults Result. Two methods post nothing and instead
 * void earlier downpayment entries through ChangeStatusAsync. A failed account lookup throws
 * instead of returning a failed Result.
 */
using AbpEx.GeneralLedger;
using AbpEx.GeneralLedger.Account;
using AbpEx.GeneralLedger.Journal;
using FluentResults;
using Melteria.Ris.Enums;
using Melteria.Ris.OrderService;
using Melteria.Ris.Reservation;
using Melteria.Shared.Common;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Ris.Order;

/// <summary>
/// Application service that turns order and payment events into journal lines. Every DTO it builds
/// sets TransactionType to Debit, except the reversal line in
/// CreatePaymentMethodChangeJournalEntries. The side of each line is decided by whether its Debit
/// or its Credit amount is filled.
/// </summary>
public class OrderLedgerAppService : ApplicationService
{
    /// <summary>
    /// Receives every batch of journal lines, and also searches and re-statuses existing journals
    /// for the downpayment voiding methods.
    /// </summary>
    private readonly IJournalAppService _journalAppService;
    /// <summary>
    /// Loads full orders, including patient and OrderMoney line items. Callers read Value from its
    /// result directly.
    /// </summary>
    private readonly IOrderManager _orderManager;
    /// <summary>
    /// Gives a queryable over order services, used to match each money line item to its service
    /// name and provider.
    /// </summary>
    private readonly IOrderServiceManager _orderServiceManager;
    private readonly IRepository<ReservationPaymentEntity, Guid> _reservationPaymentRepository;

    public OrderLedgerAppService(IJournalAppService journalAppService,
         IOrderManager orderManager,
         IOrderServiceManager orderServiceManager,
         IRepository<ReservationPaymentEntity, Guid> reservationPaymentRepository)
    {
        _journalAppService = journalAppService;
        _orderManager = orderManager;
        _orderServiceManager = orderServiceManager;
        _reservationPaymentRepository = reservationPaymentRepository;
    }

    /// <summary>
    /// Posts the opening entries for a whole order, one group per service line plus an optional
    /// order-level discount, in a single CreateAsync batch.
    /// </summary>
    public async Task<Result> CreateInitialJournalEntriesAsync(Guid orderId, Guid? userShiftId)
    {
        // The order's OrderMoney line items drive the loop below, and its Patient supplies the
        // patient account identifier, name and code.
        var order = (await _orderManager.GetAsync(orderId)).Value;
        // All order services of this order are loaded into memory once, so each line item can be
        // matched by ServiceId without a query per line.
        var orderServices = await (await _orderServiceManager.GetQueryableAsync()).Value
            .Where(x => x.Order.OrderId == orderId).ToListAsync();

        List<CreateJournalDto> createJournalDtos = new();

        // A RevenueRecognitionMode setting equal to "Deferral", in any letter case, sends sales to
        // UnearnedRevenue. Any other value, including a missing setting, sends them to
        // RevenueAccount. The choice is read once and used for every line of this order.
        var deferRevenue = string.Equals(await SettingProvider.GetOrNullAsync("GeneralLedger.RevenueRecognitionMode"),
            "Deferral", StringComparison.OrdinalIgnoreCase);
        // The same string serves as identifier, name and code when the revenue account is resolved
        // below.
        var revenueLegIdentifier = deferRevenue ? "UnearnedRevenue" : "RevenueAccount";
        // Post insurer share
        foreach (var service in order.OrderMoney.OrderServiceLineItems)
        {
            // Single throws when no order service, or more than one, has this ServiceId, so each
            // line item must map to exactly one order service.
            var orderService = orderServices.Single(x => x.ServiceId == service.ServiceId);
            // Each leg is posted only for a positive amount, so a fully patient-paid service has
            // no insurer line. All legs of one service share the ReferenceId
            // "{orderId}_{serviceId}". The insurer receivable account is keyed by the provider's
            // id, and the provider name fills both name and code.
            if (service.InsuranceAmount.Amount > 0)
                createJournalDtos.Add(new CreateJournalDto
                {
                    OrderId = order.Id,
                    AccountId = await GetAccountId(orderService.ProviderId.ToString(), orderService.ProviderName,
                        orderService.ProviderName, "InsurerReceivable"),
                    TransactionType = TransactionTypeEnum.Debit,
                    EntryType = EntryTypeEnum.Consultation,
                    Debit = service.InsuranceAmount.Amount,
                    Status = JournalStatusEnum.Completed,
                    ReferenceId = $"{order.Id.ToString()}_{service.ServiceId}",
                    Notes = orderService.ServiceName + " for order " + order.Code,
                    RequestDate = order.OrderDate,
                    UserShiftId = userShiftId
                });
            // Post patient portion
            if (service.PatientAmount.Amount > 0)
                createJournalDtos.Add(new CreateJournalDto
                {
                    OrderId = order.Id,
                    AccountId = await GetAccountId(order.Patient.Id.ToString(), order.Patient.Name, order.Patient.Code,
                        "PatientAccount"),
                    TransactionType = TransactionTypeEnum.Debit,
                    EntryType = EntryTypeEnum.Consultation,
                    Debit = service.PatientAmount.Amount,
                    Status = JournalStatusEnum.Completed,
                    ReferenceId = $"{order.Id.ToString()}_{service.ServiceId}",
                    Notes = orderService.ServiceName + " for order " + order.Code,
                    RequestDate = order.OrderDate,
                    UserShiftId = userShiftId
                });

            //apply discount
            if (service.Discount.Value.Amount > 0)
                createJournalDtos.AddRange(RecordDiscountJournalEntries(
                    order.Id,
                    await GetAccountId("DiscountAccount", "Discount", "Discount"),
                    await GetAccountId(order.Patient.Id.ToString(), order.Patient.Name, order.Patient.Code,
                        "PatientAccount"),
                    service.PatientAmount.Amount - service.DiscountedPatientAmount.Amount,
                    order.Code, order.OrderDate, userShiftId, service.ServiceId,
                    orderService.ServiceName)
                );

            // Revenue is credited at TotalSalesAmount to the account picked by
            // revenueLegIdentifier, using the same order date and reference as the debit legs of
            // this service.
            if (service.TotalSalesAmount.Amount > 0)
                // post revenue at sales amount
                createJournalDtos.Add(new CreateJournalDto
                {
                    OrderId = order.Id,
                    AccountId = await GetAccountId(revenueLegIdentifier, revenueLegIdentifier, revenueLegIdentifier),
                    TransactionType = TransactionTypeEnum.Debit,
                    EntryType = EntryTypeEnum.Consultation,
                    Credit = service.TotalSalesAmount.Amount,
                    Status = JournalStatusEnum.Completed,
                    ReferenceId = $"{order.Id.ToString()}_{service.ServiceId}",
                    Notes = orderService.ServiceName + " for order " + order.Code,
                    RequestDate = order.OrderDate,
                    UserShiftId = userShiftId
                });
        }

        // The order-level extra discount is posted once for the whole order, after all service
        // lines. It passes no service id, so its ReferenceId is just the order id and its note
        // leaves out the service name.
        if (order.OrderMoney.ExtraDiscount.Value.Amount > 0)
        {
            // Resolves the discount and patient accounts once for the order-level discount, with
            // the same identifiers as the per-service discount.
            var discountAccountId = await GetAccountId("DiscountAccount", "Discount", "Discount");
            var patientAccountId = await GetAccountId(order.Patient.Id.ToString(), order.Patient.Name,
                order.Patient.Code, "PatientAccount");
            createJournalDtos.AddRange(RecordDiscountJournalEntries(order.Id, discountAccountId, patientAccountId,
                order.OrderMoney.ExtraDiscount.Value.Amount, order.Code, order.OrderDate, userShiftId));
        }

        // All entries for the order go in one CreateAsync call. On failure, that call's errors are
        // passed on unchanged.
        var result = await _journalAppService.CreateAsync(createJournalDtos);


        return result.IsSuccess ? Result.Ok() : Result.Fail(result.Errors);
    }


    /// <summary>
    /// Posts collected patient payments. For each payment, the patient account is credited and the
    /// payment-method account is debited with the same amount.
    /// </summary>
    public async Task<Result> CreatePatientPaymentJournalEntries(IReadOnlyCollection<OrderPaymentEntity> orderPayments,
        bool isCollection = false)
    {
        List<CreateJournalDto> journals = new();
        // The order is taken from the first payment and used for every payment in the collection.
        // First throws on an empty collection, so callers must pass at least one payment.
        var order = (await _orderManager.GetAsync(orderPayments.First().OrderId)).Value;
        foreach (var orderPayment in orderPayments)
        {
            // Zero and negative amounts are skipped here. Negative amounts are the refunds that
            // CreateOrderRefundJournalEntries posts.
            if (orderPayment.Amount.Amount > 0)
            {
                // Produces the bracketed label in the shared note, for example "Patient payment
                // [Collection] - Order X".
                var paymentTypeDescription = GetPaymentTypeDescription(orderPayment.PaymentType);
                // Patient payment — credit patient account
                var notes = $"Patient payment [{paymentTypeDescription}] - Order {order.Code}";
                // The patient credit and the payment-method debit share the order-id reference and
                // the note, so the pair can be traced together. Both are dated at posting time in
                // UTC, not at the order date.
                journals.Add(new CreateJournalDto
                {
                    OrderId = orderPayment.OrderId,
                    AccountId = await GetAccountId(order.Patient.Id.ToString(), order.Patient.Name,
                        order.Patient.Code, "PatientAccount"),
                    TransactionType = TransactionTypeEnum.Debit,
                    EntryType = EntryTypeEnum.Payment,
                    Credit = orderPayment.Amount.Amount,
                    Status = JournalStatusEnum.Completed,
                    ReferenceId = order.Id.ToString(),
                    Notes = notes,
                    RequestDate = DateTime.UtcNow,
                    UserShiftId = orderPayment.UserShiftId
                });

                // Payment method
                journals.Add(new CreateJournalDto
                {
                    OrderId = orderPayment.OrderId,
                    AccountId = await GetPaymentMethodAccountId(orderPayment.PaymentMethod),
                    TransactionType = TransactionTypeEnum.Debit,
                    EntryType = EntryTypeEnum.Payment,
                    Debit = orderPayment.Amount.Amount,
                    Status = JournalStatusEnum.Completed,
                    ReferenceId = order.Id.ToString(),
                    Notes = notes,
                    RequestDate = DateTime.UtcNow,
                    UserShiftId = orderPayment.UserShiftId
                });
            }
        }

        var result = await _journalAppService.CreateAsync(journals);
        return result.IsSuccess ? Result.Ok() : Result.Fail(result.Errors);
    }

    /// <summary>
    /// Posts a downpayment taken on a reservation before any order exists. Both lines leave OrderId
    /// unset, and the patient identity comes from the arguments instead of an order.
    /// </summary>
    public async Task<Result> CreateReservationDownpaymentJournalEntriesAsync(Guid reservationId,
        ReservationPaymentEntity payment, string patientName, string patientCode, Guid patientId)
    {
        var journals = new List<CreateJournalDto>();

        // The patient account is credited by the downpayment, and the payment-method account below
        // is debited by the same amount.
        journals.Add(new CreateJournalDto
        {
            AccountId = await GetAccountId(patientId.ToString(), patientName, patientCode, "PatientAccount"),
            TransactionType = TransactionTypeEnum.Debit,
            EntryType = EntryTypeEnum.Payment,
            Credit = payment.Amount.Amount,
            Status = JournalStatusEnum.Completed,
            ReferenceId = $"RESV_{reservationId}_{payment.Id}",
            Notes = $"Reservation downpayment - Reservation #{reservationId.ToString()[..8]}",
            RequestDate = DateTime.UtcNow,
            UserShiftId = payment.UserShiftId
        });

        // The debit side goes to the account chosen for this payment method, which may be the
        // current receptionist's account (see GetPaymentMethodAccountId).
        journals.Add(new CreateJournalDto
        {
            AccountId = await GetPaymentMethodAccountId(payment.PaymentMethod),
            TransactionType = TransactionTypeEnum.Debit,
            EntryType = EntryTypeEnum.Payment,
            Debit = payment.Amount.Amount,
            Status = JournalStatusEnum.Completed,
            ReferenceId = $"RESV_{reservationId}_{payment.Id}",
            Notes = $"Reservation downpayment - Reservation #{reservationId.ToString()[..8]}",
            RequestDate = DateTime.UtcNow,
            UserShiftId = payment.UserShiftId
        });

        // Both lines are sent in one batch, and the Result mirrors the batch outcome.
        var result = await _journalAppService.CreateAsync(journals);
        return result.IsSuccess ? Result.Ok() : Result.Fail(result.Errors);
    }

    /// <summary>
    /// Records the reclassification of reservation downpayment credit to a specific order.
    /// 
    /// When a downpayment is linked to an order, we create two offsetting journal entries:
    /// 1. Debit (reduce) the reservation credit (the liability/credit balance left by the original downpayment)
    /// 2. Credit (increase) the patient's account for the order payment
    /// 
    /// This ensures the total of patient and reservation accounts shows the downpayment is now tied to the order.
    /// </summary>
    public async Task<Result> CreateDownpaymentLinkageJournalEntriesAsync(
        Guid orderId,
        OrderPaymentEntity payment,
        string patientName, string patientCode, Guid patientId,
        Guid originalReservationId)
    {
        // Finds the completed journal lines recorded for the reservation downpayment and sets them
        // to Voided. No new lines are posted.
        var journals = new List<CreateJournalDto>();
        var order = (await _orderManager.GetAsync(orderId)).Value;

        // Downpayment lines are written with ReferenceId "RESV_{reservationId}_{paymentId}". This
        // filter passes only the "RESV_{reservationId}" part, so how they match depends on how
        // GetListAsync compares ReferenceId.
        string reference = $"RESV_{originalReservationId}"; // Reference used during initial payment
        // The search is limited to lines created by the current user.
        var createdBy = CurrentUser.Id;
        var allJournals = await _journalAppService.GetListAsync(new JournalFilterDto()
        {
            PatientId = patientId,
            ReferenceId = reference,
            AmountMin = Math.Min(payment.Amount.Amount, 0),
            AmountMax = Math.Max(payment.Amount.Amount, 0),
            CreateById = createdBy,
            OrderId = null, // Irrelavent
            Status = JournalStatusEnum.Completed,
            TransactionType = TransactionTypeEnum.Debit

        }, PagedAndSortedResultRequestDto.Empty);

        // When nothing matches, the method returns Ok without changing anything.
        if(allJournals.Value.Items.Count > 0)
        {
            var uuids = allJournals.Value.Items.Select(x => x.Id).ToList();
            // All matching lines are voided in one call. A failure returns its errors, while
            // success falls through to Ok.
            var res = await _journalAppService.ChangeStatusAsync(uuids, JournalStatusEnum.Voided);
            if (res.IsFailed)
                return Result.Fail(res.Errors);
        }

        return Result.Ok();
    }

    /// <summary>
    /// Helper method to get a human-readable description of payment type
    /// </summary>
    private static string GetPaymentTypeDescription(PaymentTypeEnum paymentType)
    {
        // Unlisted payment types fall back to the generic label "Payment".
        return paymentType switch
        {
            PaymentTypeEnum.ReservationDownpayment => "Downpayment from reservation",
            PaymentTypeEnum.Initial => "Initial",
            PaymentTypeEnum.Collection => "Collection",
            PaymentTypeEnum.Complete => "Complete",
            PaymentTypeEnum.Refund => "Refund",
            _ => "Payment"
        };
    }

    /// <summary>
    /// Closes a receptionist's shift by moving an amount from the receptionist's account to the
    /// branch account.
    /// </summary>
    public async Task<Result> CreateBranchJournalEntries(Guid userId, string userName, Guid branchId, string branchName,
        Guid userShiftId, decimal amount)
    {
        List<CreateJournalDto> journals = new();

        // The receptionist account is credited, keyed by the user id, with the user name as both
        // name and code. The reference "{userId}_{branchId}" is shared with the branch line.
        journals.Add(new CreateJournalDto
        {
            AccountId = await GetAccountId(userId.ToString(), userName, userName, "ReceptionistAccount"),
            TransactionType = TransactionTypeEnum.Debit,
            EntryType = EntryTypeEnum.ShiftChange,
            Credit = amount,
            Status = JournalStatusEnum.Completed,
            ReferenceId = userId.ToString() + "_" + branchId.ToString(),
            Notes = "closing shift for " + userName,
            RequestDate = DateTime.UtcNow,
            UserShiftId = userShiftId
        });
        // The branch account is debited by the same amount, keyed by the branch id with the branch
        // name as name and code.
        journals.Add(new CreateJournalDto
        {
            AccountId = await GetAccountId(branchId.ToString(), branchName, branchName, "BranchAccount"),
            TransactionType = TransactionTypeEnum.Debit,
            EntryType = EntryTypeEnum.ShiftChange,
            Debit = amount,
            Status = JournalStatusEnum.Completed,
            ReferenceId = userId.ToString() + "_" + branchId.ToString(),
            Notes = "closing shift for " + userName,
            RequestDate = DateTime.UtcNow,
            UserShiftId = userShiftId
        });
        // Both lines go in one batch, so a failure in CreateAsync is reported for the pair.
        var result = await _journalAppService.CreateAsync(journals);
        return result.IsSuccess ? Result.Ok() : Result.Fail(result.Errors);
    }

    /// <summary>
    /// Records cash over/short settlement as a Contra interbranch transfer to/from the
    /// dedicated CashOverShort account. Per the rules matrix:
    ///   Over  (physical &gt; system): Dr Branch / Cr CashOverShort
    ///   Short (physical &lt; system): Dr CashOverShort / Cr Branch
    /// </summary>
    public async Task<Result> CreateVarianceSettlementJournalEntries(Guid branchId, decimal varianceAmount, Guid userShiftId)
    {
        // A zero variance posts nothing and succeeds.
        if (varianceAmount == 0) return Result.Ok();

        // The sign picks the direction, and the size is posted on both lines. For -30 (short),
        // CashOverShort is debited 30 and the branch is credited 30. For +30 (over), the branch is
        // debited 30 and CashOverShort is credited 30.
        var amount = Math.Abs(varianceAmount);
        var isShort = varianceAmount < 0;

        // Uses the same identifier as the branch account in CreateBranchJournalEntries, but passes
        // the branch id text as name and code because no branch name is available here.
        var branchAccountId = await GetAccountId(branchId.ToString(), branchId.ToString(), branchId.ToString(), "BranchAccount");
        var cashOverShortAccountId = await GetAccountId("CashOverShort", "CashOverShort", "CashOverShort");

        // The date, reference and note are computed once so both lines carry identical values tied
        // to the shift.
        var requestDate = DateTime.UtcNow;
        var referenceId = $"SHIFTVAR_{userShiftId}";
        var notes = $"Cash over/short settlement for shift {userShiftId}";

        var journals = new List<CreateJournalDto>
        {
            new CreateJournalDto
            {
                // On each line exactly one of Debit and Credit is set, and the other stays null.
                AccountId = cashOverShortAccountId,
                TransactionType = TransactionTypeEnum.Debit,
                EntryType = EntryTypeEnum.IntercompanyTransfer,
                Debit = isShort ? amount : (decimal?)null,
                Credit = isShort ? (decimal?)null : amount,
                Status = JournalStatusEnum.Completed,
                ReferenceId = referenceId,
                Notes = notes,
                RequestDate = requestDate,
                UserShiftId = userShiftId
            },
            new CreateJournalDto
            {
                AccountId = branchAccountId,
                TransactionType = TransactionTypeEnum.Debit,
                EntryType = EntryTypeEnum.IntercompanyTransfer,
                Debit = isShort ? (decimal?)null : amount,
                Credit = isShort ? amount : (decimal?)null,
                Status = JournalStatusEnum.Completed,
                ReferenceId = referenceId,
                Notes = notes,
                RequestDate = requestDate,
                UserShiftId = userShiftId
            }
        };

        // The two lines are sent together, and the batch outcome becomes the Result.
        var result = await _journalAppService.CreateAsync(journals);
        return result.IsSuccess ? Result.Ok() : Result.Fail(result.Errors);
    }

    //= CANCELLATION BALANCING ===

    /// <summary>
    /// Creates journal entries for a refunded order service.
    /// This method is called when an order service is cancelled and entitled to refund.
    /// </summary>
    public async Task<Result> CreateRefundedJournalEntriesAsync(OrderServiceEntity orderService, Guid? userShiftId)
    {
        // Get the original order
        var order = (await _orderManager.GetAsync(orderService.Order.OrderId)).Value;

        // Find the service line with matching ServiceId
        var serviceLine = order.OrderMoney.OrderServiceLineItems.FirstOrDefault(s => s.ServiceId == orderService.ServiceId);

        // Calculate the remaining refundable amount for the patient
        if (serviceLine.DiscountedPatientAmount.Amount == 0) return Result.Ok();
        // If refundPercentage evaluates to 0.25, a DiscountedPatientAmount of 200 gives 200 × (1 −
        // 0.25) = 150. A percentage of 100 or more makes the amount zero or negative, and the
        // method returns Ok without posting.
        var refundPercentage = (orderService.RefundablePercentage / 100);
        var refundableAmountRemaining = (serviceLine.DiscountedPatientAmount.Amount * (1 - refundPercentage));
        if (refundableAmountRemaining <= 0) return Result.Ok();


        // Both lines reuse the original "{orderId}_{serviceId}" reference and the order date, so
        // they sit beside the sale entries for that service.
        var createJournalDtos = new List<CreateJournalDto>();

        // Patient account entry
        createJournalDtos.Add(new CreateJournalDto
        {
            OrderId = order.Id,
            AccountId = await GetAccountId(order.Patient.Id.ToString(), order.Patient.Name,
                order.Patient.Code, "PatientAccount"),
            TransactionType = TransactionTypeEnum.Debit,
            EntryType = EntryTypeEnum.Refund,
            Debit = refundableAmountRemaining,
            Status = JournalStatusEnum.Completed,
            ReferenceId = $"{order.Id.ToString()}_{serviceLine.ServiceId}",
            Notes = "Refund for " + orderService.ServiceName + " for order " + order.Code,
            RequestDate = order.OrderDate,
            UserShiftId = userShiftId
        });

        // Revenue account entry, on the leg the sale credited (unearned revenue under deferral)
        createJournalDtos.Add(new CreateJournalDto
        {
            OrderId = order.Id,
            AccountId = await LazyServiceProvider.LazyGetRequiredService<Melteria.Ris.Order.EventHandlers.RevenueRecognitionService>().IsDeferralModeAsync()
                ? await GetAccountId("UnearnedRevenue", "UnearnedRevenue", "UnearnedRevenue")
                : await GetAccountId("RevenueAccount", "Revenue", "Revenue"),
            TransactionType = TransactionTypeEnum.Debit,
            EntryType = EntryTypeEnum.Consultation,
            Credit = refundableAmountRemaining,
            Status = JournalStatusEnum.Completed,
            ReferenceId = $"{order.Id.ToString()}_{serviceLine.ServiceId}",
            Notes = "Refund for " + orderService.ServiceName + " for order " + order.Code,
            RequestDate = order.OrderDate,
            UserShiftId = userShiftId
        });

        // The patient debit and the revenue-side credit are posted together. The revenue side is
        // UnearnedRevenue in deferral mode and RevenueAccount otherwise, with the same identifiers
        // as the sale.
        var result = await _journalAppService.CreateAsync(createJournalDtos);

        return result.IsSuccess ? Result.Ok() : Result.Fail(result.Errors);
    }

    //=== PATIENT REFUND ===
    /// <summary>
    /// Refund a wire transfer or anything that is not tied to an order or service
    /// </summary>
    public async Task<Result> CreateRefundedJournalEntriesAsync(Guid accountId, decimal amount, Guid? userShiftId, Guid? RefundReasonId, string reason, string comment)
    {

        // A zero amount posts nothing. Any other amount, negative included, is posted as given.
        if (amount == 0) return Result.Ok();

        var createJournalDtos = new List<CreateJournalDto>();
        // The supplied account is debited directly without a lookup, so the caller must pass an
        // existing ledger account id. The reference pairs the current user id with that account
        // id.
        createJournalDtos.Add(new CreateJournalDto
        {
            AccountId = accountId,
            TransactionType = TransactionTypeEnum.Debit,
            EntryType = EntryTypeEnum.Refund,
            Debit = amount,
            Status = JournalStatusEnum.Completed,
            ReferenceId = $"{CurrentUser.Id.ToString()}_{accountId.ToString()}",
            Notes = $"Refund for patient Reason: {reason}, Comment: {comment}",
            RequestDate = DateTime.UtcNow,
            UserShiftId = userShiftId
        });

        // The current user's receptionist account is credited with the same amount, which makes it
        // the counterpart of the refund.
        createJournalDtos.Add(new CreateJournalDto
        {
            AccountId = await GetAccountId(CurrentUser.Id.ToString(), CurrentUser.UserName, CurrentUser.UserName, "ReceptionistAccount"),
            TransactionType = TransactionTypeEnum.Debit,
            EntryType = EntryTypeEnum.Refund,
            Credit = amount,
            Status = JournalStatusEnum.Completed,
            ReferenceId = $"{CurrentUser.Id.ToString()}_{accountId.ToString()}",
            Notes = "Refund for patient",
            RequestDate = DateTime.UtcNow,
            UserShiftId = userShiftId
        });


        // Both refund lines are sent in one batch.
        var result = await _journalAppService.CreateAsync(createJournalDtos);

        return result.IsSuccess ? Result.Ok() : Result.Fail(result.Errors);
    }
    //= END CANCELLATION BALANCING ===

    //= FULL JOURNALS ON REFUNDS ==

    private List<CreateJournalDto> RecordDiscountJournalEntries(Guid orderId, Guid discountAccountId, Guid patientAccountId, decimal discountAmount
        , string orderCode, DateTime orderDate, Guid? userShiftId, Guid? serviceId = null, string serviceName = null)
    {
        // Builds the two discount lines without saving them. The discount account is debited and
        // the patient account is credited with the same amount. Callers add the pair to their own
        // batch.
        var journals = new CreateJournalDto[] {
                    new()
                    {
                        // A service id gives a "{orderId}_{serviceId}" reference and a note naming
                        // the service. Without one, the reference is just the order id.
                        OrderId = orderId,
                        AccountId = discountAccountId,
                        TransactionType = TransactionTypeEnum.Debit,
                        EntryType = EntryTypeEnum.Discount,

                        Debit = discountAmount,
                        Status = JournalStatusEnum.Completed,
                        ReferenceId = serviceId.HasValue ? $"{orderId}_{serviceId}" : $"{orderId}",
                        Notes = serviceId.HasValue
                            ? $"Discount applied to patient portion for service {serviceName} order {orderCode}"
                            : $"Discount applied to patient portion order {orderCode}",
                        RequestDate = orderDate,
                        UserShiftId = userShiftId
                    },
                    new()
                    {
                        OrderId = orderId,
                        AccountId = patientAccountId,
                        TransactionType = TransactionTypeEnum.Debit,
                        EntryType = EntryTypeEnum.Discount,

                        Credit = discountAmount,
                        Status = JournalStatusEnum.Completed,
                        ReferenceId = serviceId.HasValue ? $"{orderId}_{serviceId}" : $"{orderId}",
                        Notes = serviceId.HasValue
                            ? $"Discount applied to patient portion for service {serviceName} order {orderCode}"
                            : $"Discount applied to patient portion order {orderCode}",
                        RequestDate = orderDate,
                        UserShiftId = userShiftId
                    }
                };

        // Returns a new list copied from the array so callers can AddRange it.
        return journals.ToList();
    }

    /// <summary>
    /// Creates journal entries for order refunds at the order payment level.
    /// </summary>
    /// <param name="refundPayments">
    /// The refund order payments (or a list that contains them).
    /// The method looks for payments with a negative <c>Amount.Amount</c>.
    /// </param>
    public async Task<Result> CreateOrderRefundJournalEntries(IReadOnlyCollection<OrderPaymentEntity> refundPayments)
    {
        // Posts refunds found among order payments. For each refund, the patient account is
        // debited and the payment-method account is credited.
        var journals = new List<CreateJournalDto>();
        // The order comes from the first element, even if that element is not a refund. First
        // throws on an empty collection.
        var order = (await _orderManager.GetAsync(refundPayments.First().OrderId)).Value;

        // Filter for only actual refund payments (negative amounts)
        var actualRefunds = refundPayments.Where(p => p.Amount.Amount < 0).ToList();

        // Refunds are stored as negative amounts. A payment of -40 becomes a refundAmount of 40 on
        // both lines, and positive or zero payments are ignored.
        foreach (var refundPayment in actualRefunds)
        {
            // Refund amount is negative, so get absolute value
            var refundAmount = Math.Abs(refundPayment.Amount.Amount);

            // Debit Patient Account (to reverse the credit for order payment)
            // This increases what the patient owes (or reduces the amount they've paid)
            journals.Add(new CreateJournalDto
            {
                OrderId = refundPayment.OrderId,
                AccountId = await GetAccountId(order.Patient.Id.ToString(), order.Patient.Name,
                    order.Patient.Code, "PatientAccount"),
                TransactionType = TransactionTypeEnum.Debit,
                EntryType = EntryTypeEnum.Refund,
                Debit = refundAmount,
                Status = JournalStatusEnum.Completed,
                ReferenceId = $"{order.Id}_{refundPayment.Id}",
                Notes = $"Refund to patient for order {order.Code}. Reason: {refundPayment.RefundReason}",
                RequestDate = DateTime.UtcNow,
                UserShiftId = refundPayment.UserShiftId
            });

            // Credit Payment Method Account (to reverse the debit for the actual payment method)
            // This reduces the liability (money returned to patient via cash, card, bank transfer, etc.)
            journals.Add(new CreateJournalDto
            {
                OrderId = refundPayment.OrderId,
                AccountId = await GetPaymentMethodAccountId(refundPayment.PaymentMethod),
                TransactionType = TransactionTypeEnum.Debit,
                EntryType = EntryTypeEnum.Refund,
                Credit = refundAmount,
                Status = JournalStatusEnum.Completed,
                ReferenceId = $"{order.Id}_{refundPayment.Id}",
                Notes =
                    $"Refund from {refundPayment.PaymentMethod} for order {order.Code}. Reason: {refundPayment.RefundReason}",
                RequestDate = DateTime.UtcNow,
                UserShiftId = refundPayment.UserShiftId
            });
        }

        // Save all journal entries
        if (journals.Any())
        {
            // CreateAsync is called only when at least one refund produced lines. Otherwise the
            // method returns Ok.
            var result = await _journalAppService.CreateAsync(journals);
            return result.IsSuccess ? Result.Ok() : Result.Fail(result.Errors);
        }

        return Result.Ok();
    }

    /// <summary>
    /// Creates journal entries when a patient changes the payment method for an order downpayment.
    /// </summary>
    public async Task<Result> CreatePaymentMethodChangeJournalEntries(
        OrderPaymentEntity orderPayment,
        PaymentMethodEnum originalPaymentMethod,
        PaymentMethodEnum newPaymentMethod,
        OrderEntity order,
        Guid? userShiftId)
    {
        // Moves a payment from one payment-method account to another without touching the patient
        // account. The original method's account is credited and the new one is debited with the
        // full payment amount.
        var journals = new List<CreateJournalDto>();

        // Credit original payment method account (reverse the original debit)
        journals.Add(new CreateJournalDto
        {
            OrderId = orderPayment.OrderId,
            AccountId = await GetPaymentMethodAccountId(originalPaymentMethod),
            TransactionType = TransactionTypeEnum.Credit,
            EntryType = EntryTypeEnum.IntercompanyTransfer,
            Credit = orderPayment.Amount.Amount,
            Status = JournalStatusEnum.Reversed,
            ReferenceId = order.Id.ToString(),
            Notes = $"reverse patient payment for order {order.Code}",
            RequestDate = DateTime.UtcNow,
            UserShiftId = userShiftId
        });

        // Debit new payment method account (apply the new payment method)
        journals.Add(new CreateJournalDto
        {
            OrderId = orderPayment.OrderId,
            AccountId = await GetPaymentMethodAccountId(newPaymentMethod),
            TransactionType = TransactionTypeEnum.Debit,
            EntryType = EntryTypeEnum.Payment,
            Debit = orderPayment.Amount.Amount,
            Status = JournalStatusEnum.Completed,
            ReferenceId = order.Id.ToString(),
            Notes = $"patient payment for order {order.Code}",
            RequestDate = DateTime.UtcNow,
            UserShiftId = userShiftId
        });

        // Save all journal entries
        var result = await _journalAppService.CreateAsync(journals);
        return result.IsSuccess ? Result.Ok() : Result.Fail(result.Errors);
    }

    /// <summary>
    /// Creates journal entries when a downpayment is refunded due to failed order creation.
    /// This reverses the reservation downpayment - reducing the credit balance and returning payment to patient.
    /// 
    /// Double-entry accounting:
    /// Dr: Patient Account (reduces credit - we're returning money to payment method)
    /// Cr: Payment Method Account (returns money - e.g., Cash, Card, etc.)
    /// 
    /// This makes the refund visible in all accounting reports (sessions, customer ledger, payment method ledger, etc.)
    /// </summary>
    public async Task<Result> CreateDownpaymentRefundJournalEntriesAsync(
        Guid reservationId,
        ReservationPaymentEntity payment,
        decimal refundAmount,
        PaymentMethodEnum refundPaymentMethod,
        string patientName,
        string patientCode,
        Guid patientId,
        Guid? userShiftId)
    {
        // Voids the downpayment's completed lines with the same filter, ownership rule and failure
        // handling as CreateDownpaymentLinkageJournalEntriesAsync. No refund lines are posted
        // here.
        var journals = new List<CreateJournalDto>();
        string reference = $"RESV_{reservationId}"; // Reference used during initial payment
        var createdBy = CurrentUser.Id;
        var allJournals = await _journalAppService.GetListAsync(new JournalFilterDto()
        {
            PatientId = patientId,
            ReferenceId = reference,
            AmountMin = Math.Min(payment.Amount.Amount, 0),
            AmountMax = Math.Max(payment.Amount.Amount, 0),
            CreateById = createdBy,
            OrderId = null, // Irrelavent
            Status = JournalStatusEnum.Completed,
            TransactionType = TransactionTypeEnum.Debit

        }, PagedAndSortedResultRequestDto.Empty);

        // No match leaves the ledger as it is and still returns Ok.
        if (allJournals.Value.Items.Count > 0)
        {
            var uuids = allJournals.Value.Items.Select(x => x.Id).ToList();
            var res = await _journalAppService.ChangeStatusAsync(uuids, JournalStatusEnum.Voided);
            if (res.IsFailed)
                return Result.Fail(res.Errors);
        }    
        
        return Result.Ok();
    }


    //= END FULL JOURNALS ON REFUNDS ==

    //= ACCOUNTS HELPER ==

    /// <summary>
    /// Gets or creates an account for the specified actor identifier
    /// </summary>
    private async Task<Guid> GetAccountId(string actorId, string? name, string? code, string? parentIdentifier = null)
    {
        // The account service is resolved lazily on each call rather than injected through the
        // constructor.
        var accountAppService = LazyServiceProvider.LazyGetRequiredService<IAccountAppService>();
        // Looks up an account by actorId, creating it with the given name, code and optional
        // parent identifier if needed. Repeated calls with the same actorId are meant to return
        // the same account.
        var accountResult = await accountAppService.GetOrCreateByIdentifierAsync(actorId, name, code, parentIdentifier);

        // A failed lookup throws EntityNotFoundException instead of returning a failed Result.
        // This exception escapes from every public method before any journal is sent.
        if (!accountResult.IsSuccess) throw new EntityNotFoundException("Ledger account not found " + actorId);
        return accountResult.Value.Id;
    }

    /// <summary>
    /// Gets or creates an account for the specified payment method.
    /// When the <c>GeneralLedger.SplitPaymentMethodAccounts</c> setting is "true",
    /// card and bank transfer payments are routed to distinct method-specific accounts;
    /// otherwise (or for Cash) legacy behavior is preserved.
    /// </summary>
    private async Task<Guid> GetPaymentMethodAccountId(PaymentMethodEnum paymentMethodEnum)
    {
        // Only the text "true", in any letter case, turns on per-method accounts. A missing
        // setting leaves them off.
        var splitByMethod = string.Equals(
            await SettingProvider.GetOrNullAsync("GeneralLedger.SplitPaymentMethodAccounts"),
            "true", StringComparison.OrdinalIgnoreCase);

        // With splitting on, Card and BankTransfer return early. Every other method falls through
        // to the shared rules below.
        if (splitByMethod)
            switch (paymentMethodEnum)
            {
                case PaymentMethodEnum.Card:
                    // Card payments go to one shared card receivable account. The same string
                    // serves as identifier, name and code, with no parent.
                    return await GetAccountId("CardAcquirerReceivable", "CardAcquirerReceivable", "CardAcquirerReceivable");
                case PaymentMethodEnum.BankTransfer:
                    // Bank transfers go to the BankTransfers account under the CashBankAccount
                    // parent.
                    return await GetAccountId("BankTransfers", "Bank Transfers", "BankTransfers", "CashBankAccount");
            }

        // Cash always lands here, as do Card and BankTransfer when splitting is off. All three
        // post to the current user's receptionist account.
        if (paymentMethodEnum is PaymentMethodEnum.Cash or PaymentMethodEnum.Card
            or PaymentMethodEnum.BankTransfer)
        {
            // Reading .Value on CurrentUser.Id throws when there is no signed-in user, so these
            // methods need an authenticated caller.
            return await GetAccountId(CurrentUser.Id.Value.ToString(), CurrentUser.Name, CurrentUser.UserName, "ReceptionistAccount");
        }

        // Insurance and Patient accounts are created under their receivable parents. Any other
        // method gets no parent.
        var paymentMethodParent = paymentMethodEnum switch
        {
            PaymentMethodEnum.Insurance => "InsurerReceivable",
            PaymentMethodEnum.Patient => "PatientAccount",
            _ => null
        };

        // The enum member's name is the identifier, name and code, so each such method maps to one
        // account per name.
        return await GetAccountId(paymentMethodEnum.ToString(), paymentMethodEnum.ToString(), paymentMethodEnum.ToString(), paymentMethodParent);
    }

    //= END ACCOUNTS HELPER ==
}
