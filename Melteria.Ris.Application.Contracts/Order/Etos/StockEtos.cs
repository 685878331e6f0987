namespace Melteria.Ris.Order.Etos;

/// <summary>Asks the inventory side to return the stock consumed by a deleted order.</summary>
public class OrderStockReversalEto
{
    public Guid? TenantId { get; set; }

    public Guid OrderId { get; set; }
}

/// <summary>Asks the inventory side to return the stock consumed by a cancelled order service.</summary>
public class OrderServiceStockReversalEto
{
    public Guid? TenantId { get; set; }

    public Guid OrderId { get; set; }

    public Guid OrderServiceId { get; set; }
}

/// <summary>An order service reached Performed; the inventory side consumes its stock.</summary>
public class OrderServicePerformedEto
{
    public Guid? TenantId { get; set; }

    public Guid OrderId { get; set; }

    public Guid OrderServiceId { get; set; }

    public Guid ServiceId { get; set; }

    public Guid BranchId { get; set; }
}
