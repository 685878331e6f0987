namespace Melteria.Ris.Order.Etos;

/// <summary>
/// Referring physicians were merged: orders of the deactivated ids move to the activated one.
/// </summary>
public class MergedReferringPhysicianEto
{
    public Guid? TenantId { get; set; }

    public Guid ActivatedId { get; set; }

    public string PhysicianName { get; set; }

    public List<Guid> DeActivatedIds { get; set; } = new();
}
