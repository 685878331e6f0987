/*
 * EF Core repository for orders that implements IOrderRepository on ABP's generic repository over
 * RisDbContext and is registered as transient for dependency injection.
 */
using System;
using Melteria.Ris.Order;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Melteria.Ris.EntityFrameworkCore;

public class OrderRepository : EfCoreRepository<RisDbContext, OrderEntity, Guid>, IOrderRepository, ITransientDependency
{
    public OrderRepository(IDbContextProvider<RisDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }
}
