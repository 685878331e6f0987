/*
 * Value objects that an order's service carries: its order, a named branch or room, the modality,
 * the patient, the performing physician, a cancellation reason and its worklist entries. Each is
 * built only through its static Create, and its properties have private setters, so a built value
 * never changes. The worklist entry instead hands out changed copies through its With methods.
 * Create stores the arguments as given, with no check on null or empty strings. Equality comes
 * from the ABP ValueObject base, which compares the values each type yields from GetAtomicValues,
 * in that order.
 */
using System;
using System.Collections.Generic;
using Melteria.DistributedEventArgs;
using Melteria.Ris.Enums;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.OrderService;

/// <summary>
/// Both the order id and the order code take part in equality, so two values with the same id but
/// different codes are not equal.
/// </summary>
public class OrderServiceOrderValueObject : ValueObject
{
    public Guid OrderId { get; private set; }
    public string OrderCode { get; private set; }

    /// <summary>
    /// Private, so code outside the class can only build one through Create, whose object
    /// initializer uses this constructor.
    /// </summary>
    private OrderServiceOrderValueObject()
    {
    }

    public static OrderServiceOrderValueObject Create(Guid orderId, string orderCode) => new() { OrderId = orderId, OrderCode = orderCode };

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return OrderId;
        yield return OrderCode;
    }
}

/// <summary>
/// An id and a name, used for the service's branch and room.
/// </summary>
public class OrderServiceNamedValueObject : ValueObject
{
    public Guid Id { get; private set; }
    public string Name { get; private set; }

    private OrderServiceNamedValueObject()
    {
    }

    public static OrderServiceNamedValueObject Create(Guid id, string name) => new() { Id = id, Name = name };

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return Id;
        yield return Name;
    }
}

public class OrderServiceModalityValueObject : ValueObject
{
    public Guid Id { get; private set; }
    public string Name { get; private set; }
    public string AeTitle { get; private set; }
    public Guid GroupId { get; private set; }
    public string GroupName { get; private set; }

    private OrderServiceModalityValueObject()
    {
    }

    public static OrderServiceModalityValueObject Create(Guid id, string name, string aeTitle, Guid groupId, string groupName) =>
        new() { Id = id, Name = name, AeTitle = aeTitle, GroupId = groupId, GroupName = groupName };

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return Id;
        yield return Name;
        yield return AeTitle;
        yield return GroupId;
    }
}

public class OrderServicePatientValueObject : ValueObject
{
    public Guid Id { get; private set; }
    public string Code { get; private set; }
    public string Name { get; private set; }

    private OrderServicePatientValueObject()
    {
    }

    public static OrderServicePatientValueObject Create(Guid id, string code, string name) => new() { Id = id, Code = code, Name = name };

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return Id;
        yield return Code;
        yield return Name;
    }
}

/// <summary>
/// The physician id is nullable, so a physician name can be held with no id; both the id and the
/// name take part in equality.
/// </summary>
public class OrderServicePerformingPhysicianValueObject : ValueObject
{
    public Guid? PerformingPhysicianId { get; private set; }
    public string PerformingPhysicianName { get; private set; }

    private OrderServicePerformingPhysicianValueObject()
    {
    }

    public static OrderServicePerformingPhysicianValueObject Create(Guid? performingPhysicianId, string performingPhysicianName) =>
        new() { PerformingPhysicianId = performingPhysicianId, PerformingPhysicianName = performingPhysicianName };

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return PerformingPhysicianId;
        yield return PerformingPhysicianName;
    }
}

/// <summary>
/// Comment is one of the atomic values, so the same reason with a different comment is a different
/// value.
/// </summary>
public class OrderServiceCancellationReasonValueObject : ValueObject
{
    public Guid ReasonId { get; private set; }
    public string ReasonText { get; private set; }
    public string Comment { get; private set; }

    private OrderServiceCancellationReasonValueObject()
    {
    }

    public static OrderServiceCancellationReasonValueObject Create(Guid reasonId, string reasonText, string comment) =>
        new() { ReasonId = reasonId, ReasonText = reasonText, Comment = comment };

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return ReasonId;
        yield return ReasonText;
        yield return Comment;
    }
}

/// <summary>
/// One modality worklist entry of a service (one per side and unit). The study uid is new for
/// each entry; the accession number is the patient code, a part of that uid and the entry index.
/// The study's progress (status, report, delivery, assignment, suspension) is kept here as the
/// imaging side reports it.
/// </summary>
public class OrderServiceWorklistValueObject : ValueObject
{
    public LateralityEnum Laterality { get; private set; }
    public int Index { get; private set; }
    public string DicomPatientId { get; private set; }
    public string DicomStudyId { get; private set; }
    public string AccessionNumber { get; private set; }
    public Guid? StudyUid { get; private set; }
    public StudyStatus StudyStatus { get; private set; }
    public string ReportFilePath { get; private set; }
    public DateTime? StartDateTime { get; private set; }
    public DateTime? EndDateTime { get; private set; }
    public bool DeliveredPrintedFilms { get; private set; }
    public bool DeliveredReport { get; private set; }
    public bool DeliveredCD { get; private set; }
    public string DeliveredTo { get; private set; }
    public string Comment { get; private set; }
    public bool IsAssigned { get; private set; }
    public Guid? AssignedUserId { get; private set; }
    public Guid? SecondAssignedUserId { get; private set; }
    public Guid? ThirdAssignedUserId { get; private set; }
    public bool IsSuspended { get; private set; }

    private OrderServiceWorklistValueObject()
    {
    }

    /// <summary>
    /// Each call makes a fresh study uid, so two entries built with the same laterality, patient
    /// code and index still differ in StudyUid, DicomStudyId and AccessionNumber.
    /// </summary>
    public static OrderServiceWorklistValueObject Create(LateralityEnum laterality, string patientCode, int index)
    {
        var studyUid = Guid.NewGuid();
        // Format "N" gives the 32 hex digits with no hyphens; the first ten, upper-cased, become
        // the study id and the middle of the accession number. For patient code P100 and index 2,
        // the accession number reads P100-, then those ten characters, then -2.
        var studyPart = studyUid.ToString("N")[..10].ToUpperInvariant();
        return new OrderServiceWorklistValueObject
        {
            Laterality = laterality,
            Index = index,
            DicomPatientId = patientCode,
            DicomStudyId = studyPart,
            AccessionNumber = $"{patientCode}-{studyPart}-{index}",
            StudyUid = studyUid,
            StudyStatus = StudyStatus.None
        };
    }

    /// <summary>
    /// StudyStatus is an atomic value, so the copy compares unequal to the original when the status
    /// changes. ReportFilePath is replaced even when the new path is null.
    /// </summary>
    public OrderServiceWorklistValueObject WithStudyStatus(StudyStatus studyStatus, string reportFilePath)
    {
        // MemberwiseClone makes a shallow copy. Every property here is a value type, a nullable
        // value or a string, so the copy and the original share nothing that can be changed, and
        // the original keeps its old values.
        var copy = (OrderServiceWorklistValueObject)MemberwiseClone();
        copy.StudyStatus = studyStatus;
        copy.ReportFilePath = reportFilePath;
        return copy;
    }

    /// <summary>
    /// All five delivery fields are replaced together; passing false or null clears the ones that
    /// were set before.
    /// </summary>
    public OrderServiceWorklistValueObject WithDelivery(bool printedFilms, bool report, bool cd, string deliveredTo, string comment)
    {
        var copy = (OrderServiceWorklistValueObject)MemberwiseClone();
        copy.DeliveredPrintedFilms = printedFilms;
        copy.DeliveredReport = report;
        copy.DeliveredCD = cd;
        copy.DeliveredTo = deliveredTo;
        copy.Comment = comment;
        return copy;
    }

    public OrderServiceWorklistValueObject WithAssignment(Guid? assignedUserId, Guid? secondAssignedUserId, Guid? thirdAssignedUserId)
    {
        var copy = (OrderServiceWorklistValueObject)MemberwiseClone();
        copy.AssignedUserId = assignedUserId;
        copy.SecondAssignedUserId = secondAssignedUserId;
        copy.ThirdAssignedUserId = thirdAssignedUserId;
        // IsAssigned is derived, not passed in. It is true when any one of the three ids is set,
        // for example when only the third is given, and false only when all three are null.
        copy.IsAssigned = assignedUserId.HasValue || secondAssignedUserId.HasValue || thirdAssignedUserId.HasValue;
        return copy;
    }

    public OrderServiceWorklistValueObject WithSuspension(bool isSuspended)
    {
        var copy = (OrderServiceWorklistValueObject)MemberwiseClone();
        copy.IsSuspended = isSuspended;
        return copy;
    }

    /// <summary>
    /// Both dates are replaced together; a null start or end clears the one that was held.
    /// </summary>
    public OrderServiceWorklistValueObject WithProcedureDates(DateTime? start, DateTime? end)
    {
        var copy = (OrderServiceWorklistValueObject)MemberwiseClone();
        copy.StartDateTime = start;
        copy.EndDateTime = end;
        return copy;
    }

    /// <summary>
    /// Only the study uid, accession number and status count for equality. Copies that differ only
    /// in delivery, assignment, suspension, dates or report path compare equal.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return StudyUid;
        yield return AccessionNumber;
        yield return StudyStatus;
    }
}
