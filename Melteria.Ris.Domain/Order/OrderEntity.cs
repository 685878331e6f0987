/*
 * Order aggregate holding the patient, referring physician, booked services, attachments, provider
 * documents and extra inputs, money totals, payments and logs. Create builds a Pending order; the
 * mutators change state and queue ABP local events, which are published when the aggregate is
 * saved. Set helpers rebuild collections from args and turn null into an empty list. Services are
 * changed by replacing the list element, and payments are stored in OrderPayments and also added
 * to OrderMoney when one is set. Events carry Guid.Empty as TenantId while the order has no
 * tenant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melteria.Masterdata.Enums;
using Melteria.Ris.Args.Order;
using Melteria.Ris.Enums;
using Melteria.Ris.LocalEventArgs;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Ris.Order;

public class OrderEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// Written through SetTenant alone; events send Guid.Empty while it is null.
    /// </summary>
    public Guid? TenantId { get; private set; }
    public string Code { get; private set; }
    public DateTime OrderDate { get; private set; }
    public OrderPatientValueObject Patient { get; private set; }
    public OrderReferringPhysicianValueObject ReferringPhysician { get; private set; }
    public string Diagnosis { get; private set; }
    public string Comments { get; private set; }
    public string ClinicalNotes { get; private set; }
    public bool PendingApproval { get; private set; }
    public bool UrgentRequest { get; private set; }
    public bool SkipSMS { get; private set; }
    public PatientClassEnum PatientClass { get; private set; }
    public PriorityEnum Priority { get; private set; }
    /// <summary>
    /// Starts Pending; ChangeStatus and Cancel are its writers.
    /// </summary>
    public OrderStatusEnum Status { get; private set; }
    public Guid? UserShiftId { get; private set; }
    public OrderCancellationReasonValueObject CancellationReason { get; private set; }
    /// <summary>
    /// Elements are replaced, not edited: changes swap the element at its index.
    /// </summary>
    public List<OrderServiceValueObject> Services { get; private set; } = new();
    public List<OrderAttachedFileValueObject> AttachedFiles { get; private set; } = new();
    public List<OrderMedicalAttachedFileValueObject> MedicalAttachedFiles { get; private set; } = new();
    public List<OrderProviderDocumentValueObject> ProviderDocuments { get; private set; } = new();
    /// <summary>
    /// Entities, reconciled by id in SetProviderExtraInputs rather than rebuilt.
    /// </summary>
    public List<OrderProviderExtraInputEntity> ProviderExtraInputs { get; private set; } = new();
    /// <summary>
    /// May stay null until SetOrderMoney; payments then skip the totals.
    /// </summary>
    public OrderMoneyEntity OrderMoney { get; private set; }
    public List<OrderPaymentEntity> OrderPayments { get; private set; } = new();
    public List<OrderLog> Logs { get; private set; } = new();

    /// <summary>
    /// Leaves every list at its empty initializer; Create is how a usable order is built.
    /// </summary>
    private OrderEntity()
    {
    }

    /// <summary>
    /// A new order is Pending. Its code is the order date and the last eight hex digits of its
    /// id (the random part of a time-ordered id), e.g. "20260315-1A2B3C4D".
    /// </summary>
    public static OrderEntity Create(CreateOrderArgs args)
    {
        // args.Patient and args.ReferringPhysician are dereferenced directly, so both must be
        // non-null.
        var order = new OrderEntity
        {
            Id = args.Id,
            Code = $"{args.OrderDate:yyyyMMdd}-{args.Id.ToString("N")[^8..].ToUpperInvariant()}",
            OrderDate = args.OrderDate,
            Patient = OrderPatientValueObject.Create(args.Patient.Id, args.Patient.Name, args.Patient.Code, args.VipPatient),
            ReferringPhysician = OrderReferringPhysicianValueObject.Create(args.ReferringPhysician.Id, args.ReferringPhysician.Name),
            Diagnosis = args.Diagnosis,
            Comments = args.Comments,
            ClinicalNotes = args.ClinicalNotes,
            PendingApproval = args.PendingApproval,
            UrgentRequest = args.UrgentRequest,
            SkipSMS = args.SkipSMS,
            PatientClass = args.PatientClass,
            Priority = args.Priority,
            Status = OrderStatusEnum.Pending,
            UserShiftId = args.UserShiftId
        };
        // Runs after the initializer, so the Set helpers work on or replace the empty lists; null
        // args leave them empty.
        order.SetAttachedFiles(args.AttachedFiles);
        order.SetMedicalAttachedFiles(args.MedicalAttachedFiles);
        order.SetProviderDocuments(args.ProviderDocuments);
        order.SetProviderExtraInputs(args.ProviderExtraInputs);
        // TenantId is left at its default on this event, since Create sets no tenant.
        order.AddLocalEvent(new OrderCreatedLocalEto { OrderId = order.Id });
        return order;
    }

    public void SetTenant(Guid? tenantId)
    {
        // Null means the host side in ABP's multi-tenancy.
        TenantId = tenantId;
    }

    public void ChangePendingApproval(bool pendingApproval)
    {
        PendingApproval = pendingApproval;
    }

    public void ChangeUrgentRequest(bool urgentRequest)
    {
        UrgentRequest = urgentRequest;
    }

    public void ChangeStatus(OrderStatusEnum status)
    {
        // No transition check and no event; CancellationReason is left as it was.
        Status = status;
    }

    public void AddLog(OrderLog log)
    {
        // Appends without raising an event.
        Logs.Add(log);
    }

    public void AddServices(IEnumerable<OrderServiceValueObject> services)
    {
        // No duplicate check: a repeated OrderServiceId is appended, and later lookups by id reach
        // the first copy.
        Services.AddRange(services);
        AddLocalEvent(new OrderUpdatedLocalEto { OrderId = Id, TenantId = TenantId ?? Guid.Empty });
    }

    public void UpdateVisitInfo(UpdateOrderVisitInfoArgs args)
    {
        // These five fields are overwritten even with null; ReferringPhysician alone is kept when
        // the args give none.
        Priority = args.Priority;
        PatientClass = args.PatientClass;
        Diagnosis = args.Diagnosis;
        Comments = args.Comments;
        ClinicalNotes = args.ClinicalNotes;
        if (args.ReferringPhysician != null)
        {
            ReferringPhysician = OrderReferringPhysicianValueObject.Create(args.ReferringPhysician.Id, args.ReferringPhysician.Name);
        }
        AddLocalEvent(new OrderVisitInfoUpdatedLocalEto { OrderId = Id, TenantId = TenantId ?? Guid.Empty });
    }

    public void UpdateAttachedFiles(ICollection<OrderValueObjectArgs> files)
    {
        // A null list clears the attachments.
        SetAttachedFiles(files);
        AddLocalEvent(new OrderUpdatedLocalEto { OrderId = Id, TenantId = TenantId ?? Guid.Empty });
    }

    public void UpdateMedicalAttachedFiles(ICollection<OrderValueObjectArgs> files)
    {
        SetMedicalAttachedFiles(files);
        AddLocalEvent(new OrderMedicalAttachmentsUpdatedLocalEto { OrderId = Id, TenantId = TenantId ?? Guid.Empty });
    }

    /// <summary>
    /// Applies documents, extra inputs and flags; a null list leaves that part unchanged.
    /// </summary>
    public void UpdateServiceData(UpdateOrderServiceDataArgs args)
    {
        if (args.ProviderDocuments != null)
        {
            SetProviderDocuments(args.ProviderDocuments);
        }
        if (args.ProviderExtraInputs != null)
        {
            SetProviderExtraInputs(args.ProviderExtraInputs);
        }
        if (args.AddedServices != null)
        {
            // Added services are appended to the existing list, never replacing it.
            Services.AddRange(args.AddedServices.Select(OrderServiceValueObject.Create));
        }
        // The flags are always overwritten, so a caller must send their current values; for
        // example, args with every list null and all flags false change only the flags.
        PendingApproval = args.PendingApproval;
        UrgentRequest = args.UrgentRequest;
        SkipSMS = args.SkipSMS;
        AddLocalEvent(new OrderUpdatedLocalEto { OrderId = Id, TenantId = TenantId ?? Guid.Empty });
    }

    /// <summary>
    /// Replaces the order's copy of one service with the given status; false when the order has
    /// no such service.
    /// </summary>
    public bool ChangeServiceStatus(Guid orderServiceId, OrderServiceStatusEnum status)
    {
        // The first match wins; no event is raised.
        var index = Services.FindIndex(s => s.OrderServiceId == orderServiceId);
        if (index < 0)
        {
            return false;
        }
        Services[index] = Services[index].WithStatus(status);
        return true;
    }

    public bool ChangeServiceProcedureDates(Guid orderServiceId, DateTime? start, DateTime? end)
    {
        var index = Services.FindIndex(s => s.OrderServiceId == orderServiceId);
        if (index < 0)
        {
            return false;
        }
        // Dates pass through as given, null included; no event is raised.
        Services[index] = Services[index].WithProcedureDates(start, end);
        return true;
    }

    public void ChangeReferringPhysician(Guid id, string name)
    {
        // Raises no event, unlike UpdateVisitInfo.
        ReferringPhysician = OrderReferringPhysicianValueObject.Create(id, name);
    }

    public void Cancel(OrderCancellationReasonValueObject reason)
    {
        // No state check: a second call overwrites the reason, raises another event and leaves
        // Services untouched.
        CancellationReason = reason;
        Status = OrderStatusEnum.Cancelled;
        AddLocalEvent(new OrderCancelledLocalEto { OrderId = Id, TenantId = TenantId ?? Guid.Empty });
    }

    /// <summary>
    /// Raises the deleted event; the repository then soft-deletes the row.
    /// </summary>
    public void MarkDeleted()
    {
        AddLocalEvent(new OrderDeletedLocalEto { OrderId = Id, TenantId = TenantId ?? Guid.Empty });
    }

    public void SetOrderMoney(OrderMoneyEntity orderMoney)
    {
        // Replacing the money does not replay earlier payments into it.
        OrderMoney = orderMoney;
    }

    public OrderPaymentEntity AddPayment(Guid paymentId, Money amount, PaymentTypeEnum paymentType, PaymentMethodEnum paymentMethod, Guid? userShiftId)
    {
        // The payment gets this order's Id and TenantId; the caller supplies paymentId.
        var payment = OrderPaymentEntity.Create(paymentId, Id, TenantId, amount, paymentType, paymentMethod, userShiftId);
        OrderPayments.Add(payment);
        // With no OrderMoney the payment is still recorded, but no total changes.
        OrderMoney?.AddPaidAmount(amount);
        AddLocalEvent(new OrderPaymentAddedLocalEto { OrderId = Id, PaymentId = paymentId, TenantId = TenantId ?? Guid.Empty });
        return payment;
    }

    public OrderPaymentEntity AddRefund(Guid paymentId, Money refund, PaymentMethodEnum paymentMethod, Guid? userShiftId, Guid? refundReasonId, string refundReason, string comment)
    {
        var payment = OrderPaymentEntity.CreateRefund(paymentId, Id, TenantId, refund, paymentMethod, userShiftId, refundReasonId, refundReason, comment);
        OrderPayments.Add(payment);
        // Adds the amount stored on the created refund, not the argument, so the total follows how
        // CreateRefund records it.
        OrderMoney?.AddPaidAmount(payment.Amount);
        AddLocalEvent(new OrderPaymentAddedLocalEto { OrderId = Id, PaymentId = paymentId, TenantId = TenantId ?? Guid.Empty });
        return payment;
    }

    private void SetAttachedFiles(ICollection<OrderValueObjectArgs> files)
    {
        // Rebuilds the list from scratch; null gives an empty list.
        AttachedFiles = files?.Select(f => OrderAttachedFileValueObject.Create(f.Id, f.Name)).ToList() ?? new();
    }

    private void SetMedicalAttachedFiles(ICollection<OrderValueObjectArgs> files)
    {
        MedicalAttachedFiles = files?.Select(f => OrderMedicalAttachedFileValueObject.Create(f.Id, f.Name)).ToList() ?? new();
    }

    private void SetProviderDocuments(ICollection<OrderProviderDocumentArgs> documents)
    {
        ProviderDocuments = documents?.Select(OrderProviderDocumentValueObject.Create).ToList() ?? new();
    }

    /// <summary>
    /// Inputs with a known id are updated in place, new ones are added and missing ones removed.
    /// </summary>
    private void SetProviderExtraInputs(ICollection<CreateUpdateOrderProviderExtraInputArgs> inputs)
    {
        // Null is treated as an empty list, which removes every existing input.
        inputs ??= new List<CreateUpdateOrderProviderExtraInputArgs>();
        var keep = inputs.Where(i => i.Id.HasValue).Select(i => i.Id.Value).ToHashSet();
        // Removal runs first, so deleted inputs are not updated. Example: with existing A and B,
        // and inputs A' and one without an id, B is removed, A is updated and one input is added.
        ProviderExtraInputs.RemoveAll(e => !keep.Contains(e.Id));
        foreach (var input in inputs)
        {
            // An id not found among the existing inputs is added as new; two inputs with the same
            // id both update the same entity, one after the other.
            var existing = input.Id.HasValue ? ProviderExtraInputs.FirstOrDefault(e => e.Id == input.Id.Value) : null;
            if (existing != null)
            {
                existing.Update(input);
            }
            else
            {
                ProviderExtraInputs.Add(OrderProviderExtraInputEntity.Create(input));
            }
        }
    }
}
