/*
 * Defines the value objects a reservation embeds: snapshots of the patient, branch, referring
 * physician, cancellation reason and a provider document. Each has private setters and a private
 * constructor and is built only by its static Create. Each takes part in ABP value equality
 * through GetAtomicValues, so two instances are equal when their yielded values match in order.
 * The mapping stores the first four as owned columns of the reservation row and the provider
 * documents as an owned collection in their own table.
 */
using System;
using System.Collections.Generic;
using Melteria.Ris.Args.Reservation;
using Volo.Abp.Domain.Values;

namespace Melteria.Ris.Reservation;

public class ReservationPatientValueObject : ValueObject
{
    public Guid Id { get; private set; }
    public string Name { get; private set; }
    public string Code { get; private set; }
    public bool IsVip { get; private set; }

    private ReservationPatientValueObject()
    {
    }

    public static ReservationPatientValueObject Create(Guid id, string name, string code, bool isVip) =>
        new() { Id = id, Name = name, Code = code, IsVip = isVip };

    /// <summary>
    /// All four values take part, so the same patient with a changed name or VIP flag is a
    /// different value.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return Id;
        yield return Name;
        yield return Code;
        yield return IsVip;
    }
}

public class ReservationBranchValueObject : ValueObject
{
    public Guid Id { get; private set; }
    public string Name { get; private set; }

    private ReservationBranchValueObject()
    {
    }

    public static ReservationBranchValueObject Create(Guid id, string name) => new() { Id = id, Name = name };

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return Id;
        yield return Name;
    }
}

public class ReservationReferringPhysicianValueObject : ValueObject
{
    public Guid Id { get; private set; }
    public string Name { get; private set; }

    private ReservationReferringPhysicianValueObject()
    {
    }

    public static ReservationReferringPhysicianValueObject Create(Guid id, string name) => new() { Id = id, Name = name };

    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return Id;
        yield return Name;
    }
}

public class ReservationCancellationReasonValueObject : ValueObject
{
    public Guid ReasonId { get; private set; }
    public string ReasonText { get; private set; }
    public string Comment { get; private set; }

    private ReservationCancellationReasonValueObject()
    {
    }

    public static ReservationCancellationReasonValueObject Create(Guid reasonId, string reasonText, string comment) =>
        new() { ReasonId = reasonId, ReasonText = reasonText, Comment = comment };

    /// <summary>
    /// Comment takes part in equality, so the same reason with different comments gives unequal
    /// values.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return ReasonId;
        yield return ReasonText;
        yield return Comment;
    }
}

public class ReservationProviderDocumentValueObject : ValueObject
{
    public Guid CoveragePlanId { get; private set; }
    public string CoveragePlanName { get; private set; }
    public string Text { get; private set; }
    public string Description { get; private set; }
    public Guid DocumentId { get; private set; }
    public bool Required { get; private set; }

    private ReservationProviderDocumentValueObject()
    {
    }

    public static ReservationProviderDocumentValueObject Create(ReservationProviderDocumentArgs args) => new()
    {
        CoveragePlanId = args.CoveragePlanId,
        CoveragePlanName = args.CoveragePlanName,
        Text = args.Text,
        Description = args.Description,
        DocumentId = args.DocumentId,
        Required = args.Required
    };

    /// <summary>
    /// Equality uses the plan id, document id, text, description and required flag;
    /// CoveragePlanName is left out, so two documents that differ only in plan name compare equal.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return CoveragePlanId;
        yield return DocumentId;
        yield return Text;
        yield return Description;
        yield return Required;
    }
}
