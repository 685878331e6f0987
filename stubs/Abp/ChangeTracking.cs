// Stands in for ABP's Volo.Abp.Ddd.Domain entity change tracking switch: the attribute marks read-only
// app service methods whose queried entities need not be tracked.
using System;

namespace Volo.Abp.Domain.ChangeTracking
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface)]
    public class DisableEntityChangeTrackingAttribute : Attribute
    {
    }
}
