/*
 * Standard ABP repository for OrderEntity keyed by Guid, with no extra members.
 */
using System;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Ris.Order;

public interface IOrderRepository : IRepository<OrderEntity, Guid>
{
}
