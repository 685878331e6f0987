using System;
using Melteria.Shared.Common;

namespace Melteria.Ris.LocalEventArgs;

/// <summary>
/// What every local event carries: the tenant it happened in and who made it happen.
/// </summary>
public abstract class RisLocalEto
{
    public Guid TenantId { get; set; }

    public CustomCurrentUser CurrentUser { get; set; }
}
