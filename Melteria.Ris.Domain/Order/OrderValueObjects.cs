/*
 * Immutable snapshots that an order embeds, each built only through its static Create with private
 * setters. Each compares by the values its GetAtomicValues yields, so properties left out of that
 * list never affect equality. The service line snapshot is the only one that can produce changed
 * copies, and it leaves the instance it is called on untouched.
 */
using System;
using System.Collections.Generic;
using Melteria.Ris.Args.Order;
using Melteria.Ris.Enums;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.Order;

public class OrderPatientValueObject : ValueObject
{
    public Guid Id { get; private set; }
    public string Name { get; private set; }
    public string Code { get; private set; }
    public bool IsVip { get; private set; }

    private OrderPatientValueObject()
    {
    }

    public static OrderPatientValueObject Create(Guid id, string name, string code, bool isVip) =>
        new() { Id = id, Name = name, Code = code, IsVip = isVip };

    /// <summary>
    /// IsVip takes part in equality, so the same patient snapshotted before and after a VIP change
    /// gives two unequal values.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return Id;
        yield return Name;
        yield return Code;
        yield return IsVip;
    }
}

public class OrderReferringPhysicianValueObject : ValueObject
{
    public Guid Id { get; private set; }
    public string Name { get; private set; }

    private OrderReferringPhysicianValueObject()
    {
    }

    public static OrderReferringPhysicianValueObject Create(Guid id, string name) => new() { Id = id, Name = name };

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return Id;
        yield return Name;
    }
}

public class OrderAttachedFileValueObject : ValueObject
{
    public Guid FileId { get; private set; }
    public string FileName { get; private set; }

    private OrderAttachedFileValueObject()
    {
    }

    public static OrderAttachedFileValueObject Create(Guid fileId, string fileName) => new() { FileId = fileId, FileName = fileName };

    /// <summary>
    /// Equality covers both fields, so the same file under a new name is a different value.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return FileId;
        yield return FileName;
    }
}

public class OrderMedicalAttachedFileValueObject : ValueObject
{
    public Guid FileId { get; private set; }
    public string FileName { get; private set; }

    private OrderMedicalAttachedFileValueObject()
    {
    }

    public static OrderMedicalAttachedFileValueObject Create(Guid fileId, string fileName) => new() { FileId = fileId, FileName = fileName };

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return FileId;
        yield return FileName;
    }
}

public class OrderProviderDocumentValueObject : ValueObject
{
    public Guid CoveragePlanId { get; private set; }
    public string CoveragePlanName { get; private set; }
    public string Text { get; private set; }
    public string Description { get; private set; }
    public Guid DocumentId { get; private set; }
    public bool Required { get; private set; }
    public bool Checked { get; private set; }
    public Guid? UploadedFileId { get; private set; }
    public string UploadedFileName { get; private set; }

    private OrderProviderDocumentValueObject()
    {
    }

    /// <summary>
    /// Every field is copied from the args as given, and none is checked here.
    /// </summary>
    public static OrderProviderDocumentValueObject Create(OrderProviderDocumentArgs args) => new()
    {
        CoveragePlanId = args.CoveragePlanId,
        CoveragePlanName = args.CoveragePlanName,
        Text = args.Text,
        Description = args.Description,
        DocumentId = args.DocumentId,
        Required = args.Required,
        Checked = args.Checked,
        UploadedFileId = args.UploadedFileId,
        UploadedFileName = args.UploadedFileName
    };

    /// <summary>
    /// CoveragePlanName is left out of equality, so two documents differing only in the plan's
    /// display name compare equal. UploadedFileId and UploadedFileName are included, so uploading a
    /// file changes the value.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return CoveragePlanId;
        yield return DocumentId;
        yield return Text;
        yield return Description;
        yield return Required;
        yield return Checked;
        yield return UploadedFileId;
        yield return UploadedFileName;
    }
}

public class OrderCancellationReasonValueObject : ValueObject
{
    public Guid ReasonId { get; private set; }
    public string ReasonText { get; private set; }
    public string Comment { get; private set; }

    private OrderCancellationReasonValueObject()
    {
    }

    public static OrderCancellationReasonValueObject Create(Guid reasonId, string reasonText, string comment) =>
        new() { ReasonId = reasonId, ReasonText = reasonText, Comment = comment };

    protected override IEnumerable<object> GetAtomicValues()
    {
        // The free-text comment is part of equality along with the reason, so the same reason with
        // another comment is a different value.
        yield return ReasonId;
        yield return ReasonText;
        yield return Comment;
    }
}

/// <summary>
/// One service line of an order as the order screen shows it; the service row itself is an
/// OrderServiceEntity with the same OrderServiceId.
/// </summary>
public class OrderServiceValueObject : ValueObject
{
    public Guid OrderId { get; private set; }
    public Guid OrderServiceId { get; private set; }
    public Guid BranchId { get; private set; }
    public string BranchName { get; private set; }
    public Guid RoomId { get; private set; }
    public string RoomName { get; private set; }
    public Guid ModalityId { get; private set; }
    public string ModalityName { get; private set; }
    public Guid ServiceId { get; private set; }
    public string ServiceName { get; private set; }
    public Guid ProviderId { get; private set; }
    public string ProviderName { get; private set; }
    public Guid CoveragePlanId { get; private set; }
    public string CoveragePlanName { get; private set; }
    public bool SuspendJobOrder { get; private set; }
    public bool ShowOnWorklist { get; private set; }
    public bool AutoGeneratedClaim { get; private set; }
    public OrderServiceStatusEnum OrderServiceStatus { get; private set; }
    public Guid? ReservationId { get; private set; }
    public DateTime? StartProcedureDate { get; private set; }
    public DateTime? EndProcedureDate { get; private set; }

    private OrderServiceValueObject()
    {
    }

    /// <summary>
    /// OrderServiceId ties the snapshot to its service row. The names are copied as the args hold
    /// them at creation and are not refreshed afterwards by anything in this class.
    /// </summary>
    public static OrderServiceValueObject Create(OrderServiceValueObjectArgs args) => new()
    {
        OrderId = args.OrderId,
        OrderServiceId = args.OrderServiceId,
        BranchId = args.BranchId,
        BranchName = args.BranchName,
        RoomId = args.RoomId,
        RoomName = args.RoomName,
        ModalityId = args.ModalityId,
        ModalityName = args.ModalityName,
        ServiceId = args.ServiceId,
        ServiceName = args.ServiceName,
        ProviderId = args.ProviderId,
        ProviderName = args.ProviderName,
        CoveragePlanId = args.CoveragePlanId,
        CoveragePlanName = args.CoveragePlanName,
        SuspendJobOrder = args.SuspendJobOrder,
        ShowOnWorklist = args.ShowOnWorklist,
        AutoGeneratedClaim = args.AutoGeneratedClaim,
        OrderServiceStatus = args.OrderServiceStatus,
        ReservationId = args.ReservationId,
        StartProcedureDate = args.StartProcedureDate,
        EndProcedureDate = args.EndProcedureDate
    };

    /// <summary>
    /// MemberwiseClone gives a shallow copy, which is a full copy here because every property is a
    /// Guid, string, bool, enum or nullable DateTime. The instance this is called on keeps its old
    /// status, so the caller must store the returned copy.
    /// </summary>
    public OrderServiceValueObject WithStatus(OrderServiceStatusEnum status)
    {
        var copy = (OrderServiceValueObject)MemberwiseClone();
        copy.OrderServiceStatus = status;
        return copy;
    }

    /// <summary>
    /// Both dates are replaced together, so passing null for either one clears it on the copy.
    /// </summary>
    public OrderServiceValueObject WithProcedureDates(DateTime? start, DateTime? end)
    {
        var copy = (OrderServiceValueObject)MemberwiseClone();
        copy.StartProcedureDate = start;
        copy.EndProcedureDate = end;
        return copy;
    }

    /// <summary>
    /// Equality looks only at the service line id, the service, the status and the procedure dates.
    /// Names, branch, room, modality, provider, plan, flags and reservation are ignored, so a copy
    /// made by WithStatus differs from its source exactly when the status changed.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return OrderServiceId;
        yield return ServiceId;
        yield return OrderServiceStatus;
        yield return StartProcedureDate;
        yield return EndProcedureDate;
    }
}
