// Stand-in for the ABP framework's EF Core integration (Volo.Abp.EntityFrameworkCore): a DbContext
// base that fills audit fields, turns deletes of soft-deletable entities into flags, applies the
// tenant and soft-delete filters and hands aggregate events to the unit of work; the default
// repositories over it; and the registration of a DbContext with its repositories.
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Auditing;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.EntityFrameworkCore
{
    public abstract class AbpDbContext<TDbContext> : DbContext where TDbContext : DbContext
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

        protected ICurrentTenant CurrentTenant => LazyServiceProvider?.LazyGetService<ICurrentTenant>();
        protected IDataFilter DataFilter => LazyServiceProvider?.LazyGetService<IDataFilter>();
        protected ICurrentUser CurrentUser => LazyServiceProvider?.LazyGetService<ICurrentUser>();
        protected IClock Clock => LazyServiceProvider?.LazyGetService<IClock>();

        protected bool IsMultiTenantFilterEnabled => DataFilter?.IsEnabled<IMultiTenant>() ?? false;
        protected bool IsSoftDeleteFilterEnabled => DataFilter?.IsEnabled<ISoftDelete>() ?? false;
        protected Guid? CurrentTenantId => CurrentTenant?.Id;

        protected AbpDbContext(DbContextOptions<TDbContext> options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(t => !t.IsOwned() && t.BaseType == null).ToList())
            {
                typeof(AbpDbContext<TDbContext>)
                    .GetMethod(nameof(ConfigureFilters), BindingFlags.Instance | BindingFlags.NonPublic)!
                    .MakeGenericMethod(entityType.ClrType)
                    .Invoke(this, new object[] { modelBuilder });
            }
        }

        private void ConfigureFilters<TEntity>(ModelBuilder modelBuilder) where TEntity : class
        {
            Expression<Func<TEntity, bool>> filter = null;
            if (typeof(ISoftDelete).IsAssignableFrom(typeof(TEntity)))
            {
                filter = e => !IsSoftDeleteFilterEnabled || !EF.Property<bool>(e, nameof(ISoftDelete.IsDeleted));
            }
            if (typeof(IMultiTenant).IsAssignableFrom(typeof(TEntity)))
            {
                Expression<Func<TEntity, bool>> tenantFilter =
                    e => !IsMultiTenantFilterEnabled || EF.Property<Guid?>(e, nameof(IMultiTenant.TenantId)) == CurrentTenantId;
                filter = filter == null ? tenantFilter : And(filter, tenantFilter);
            }
            if (filter != null)
            {
                modelBuilder.Entity<TEntity>().HasQueryFilter(filter);
            }
        }

        private static Expression<Func<T, bool>> And<T>(Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            var parameter = left.Parameters[0];
            var body = new ParameterReplacer(right.Parameters[0], parameter).Visit(right.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(left.Body, body), parameter);
        }

        private class ParameterReplacer : ExpressionVisitor
        {
            private readonly ParameterExpression _from;
            private readonly ParameterExpression _to;

            public ParameterReplacer(ParameterExpression from, ParameterExpression to)
            {
                _from = from;
                _to = to;
            }

            protected override Expression VisitParameter(ParameterExpression node) => node == _from ? _to : base.VisitParameter(node);
        }

        /// <summary>
        /// Only the events that aggregates queued themselves are handed on. ABP's context also
        /// raises entity created, updated and deleted events while saving, which never happens in
        /// this stub.
        /// </summary>
        public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            ApplyAbpConcepts();
            var uow = LazyServiceProvider?.LazyGetService<IUnitOfWorkManager>()?.Current;
            foreach (var aggregate in ChangeTracker.Entries().Select(e => e.Entity).OfType<IGeneratesDomainEvents>().ToList())
            {
                var local = aggregate.GetLocalEvents().OrderBy(e => e.EventOrder).Select(e => e.EventData).ToList();
                var distributed = aggregate.GetDistributedEvents().OrderBy(e => e.EventOrder).Select(e => e.EventData).ToList();
                aggregate.ClearLocalEvents();
                aggregate.ClearDistributedEvents();
                local.ForEach(e => uow?.AddLocalEvent(e));
                distributed.ForEach(e => uow?.AddDistributedEvent(e));
            }
            return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        protected virtual void ApplyAbpConcepts()
        {
            var now = Clock?.Now ?? DateTime.Now;
            var userId = CurrentUser?.Id;
            foreach (var entry in ChangeTracker.Entries().ToList())
            {
                switch (entry.State)
                {
                    // Added entities get no generated Guid Id here. ABP fills an empty Guid key
                    // from its Guid generator at this point.
                    case EntityState.Added:
                        SetIfDefault(entry, nameof(IHasCreationTime.CreationTime), now, typeof(IHasCreationTime));
                        SetIfDefault(entry, nameof(IMayHaveCreator.CreatorId), userId, typeof(IMayHaveCreator));
                        if (entry.Entity is IMultiTenant && CurrentTenantId.HasValue)
                        {
                            SetIfDefault(entry, nameof(IMultiTenant.TenantId), CurrentTenantId, typeof(IMultiTenant));
                        }
                        break;
                    case EntityState.Modified:
                        if (entry.Entity is IModificationAuditedObject)
                        {
                            entry.Property(nameof(IModificationAuditedObject.LastModificationTime)).CurrentValue = now;
                            entry.Property(nameof(IModificationAuditedObject.LastModifierId)).CurrentValue = userId;
                        }
                        break;
                    case EntityState.Deleted when entry.Entity is ISoftDelete && entry.Metadata.FindOwnership() == null:
                        entry.State = EntityState.Modified;
                        entry.Property(nameof(ISoftDelete.IsDeleted)).CurrentValue = true;
                        if (entry.Entity is IDeletionAuditedObject)
                        {
                            entry.Property(nameof(IDeletionAuditedObject.DeletionTime)).CurrentValue = now;
                            entry.Property(nameof(IDeletionAuditedObject.DeleterId)).CurrentValue = userId;
                        }
                        break;
                }
            }
        }

        private static void SetIfDefault(EntityEntry entry, string property, object value, Type concept)
        {
            if (!concept.IsInstanceOfType(entry.Entity) || entry.Metadata.FindProperty(property) == null)
            {
                return;
            }

            var current = entry.Property(property).CurrentValue;
            if (current == null || current.Equals(GetDefault(current.GetType())))
            {
                entry.Property(property).CurrentValue = value;
            }
        }

        private static object GetDefault(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;
    }

    public class AbpDbContextOptions
    {
        public Action<DbContextOptionsBuilder, IServiceProvider> Configurer { get; set; }

        public List<Type> DbContextTypes { get; } = new();

        /// <summary>
        /// Every DbContext connects to PostgreSQL through the "Default" connection string.
        /// </summary>
        public void UseNpgsql()
        {
            // ABP resolves the connection string for each DbContext by its connection string name
            // rather than always using "Default".
            Configurer = (builder, sp) =>
                builder.UseNpgsql(sp.GetRequiredService<IConfiguration>().GetConnectionString("Default"));
        }
    }

    public static class AbpEfCoreServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the DbContext for units of work to open, and a default repository for every
        /// entity set it exposes.
        /// </summary>
        public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services)
            where TDbContext : DbContext
        {
            services.AddTransient<IDbContextProvider<TDbContext>, UnitOfWorkDbContextProvider<TDbContext>>();
            services.Configure<AbpDbContextOptions>(o => o.DbContextTypes.Add(typeof(TDbContext)));
            // Repositories are registered for every entity the context exposes as a DbSet, whether
            // or not it is an aggregate root. ABP registers default repositories only when
            // AddDefaultRepositories is requested, and by default only for aggregate roots.
            var entityTypes = typeof(TDbContext).GetProperties()
                .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
                .Select(p => p.PropertyType.GenericTypeArguments[0])
                .Where(t => typeof(IEntity).IsAssignableFrom(t));
            foreach (var entityType in entityTypes)
            {
                var keyType = entityType.GetInterfaces()
                    .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntity<>))
                    ?.GenericTypeArguments[0];
                var repositoryType = keyType == null
                    ? typeof(EfCoreRepository<,>).MakeGenericType(typeof(TDbContext), entityType)
                    : typeof(EfCoreRepository<,,>).MakeGenericType(typeof(TDbContext), entityType, keyType);
                services.AddTransient(typeof(IRepository<>).MakeGenericType(entityType), repositoryType);
                services.AddTransient(typeof(IReadOnlyRepository<>).MakeGenericType(entityType), repositoryType);
                if (keyType != null)
                {
                    services.AddTransient(typeof(IRepository<,>).MakeGenericType(entityType, keyType), repositoryType);
                    services.AddTransient(typeof(IReadOnlyRepository<,>).MakeGenericType(entityType, keyType), repositoryType);
                }
            }
            return services;
        }
    }

    public static class AbpDbSchema
    {
        /// <summary>
        /// Creates the database when it is missing, and the tables of each registered DbContext
        /// when the first of them is missing (several contexts share one database).
        /// </summary>
        public static async Task EnsureCreatedAsync(IServiceProvider serviceProvider)
        {
            var options = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<AbpDbContextOptions>>().Value;
            var unitOfWorkManager = serviceProvider.GetRequiredService<IUnitOfWorkManager>();
            foreach (var dbContextType in options.DbContextTypes.Distinct())
            {
                using var uow = unitOfWorkManager.Begin(requiresNew: true);
                var provider = uow.ServiceProvider.GetRequiredService(typeof(IDbContextProvider<>).MakeGenericType(dbContextType));
                var dbContext = await (Task<DbContext>)typeof(AbpDbSchema).GetMethod(nameof(GetAsync), BindingFlags.NonPublic | BindingFlags.Static)!
                    .MakeGenericMethod(dbContextType).Invoke(null, new[] { provider })!;
                var creator = (Microsoft.EntityFrameworkCore.Storage.IRelationalDatabaseCreator)
                    Microsoft.EntityFrameworkCore.Infrastructure.AccessorExtensions.GetService<Microsoft.EntityFrameworkCore.Storage.IDatabaseCreator>(dbContext.Database);
                if (!await creator.ExistsAsync())
                {
                    await creator.CreateAsync();
                }
                var table = dbContext.Model.GetEntityTypes().Select(t => t.GetTableName()).FirstOrDefault(n => n != null);
                if (table == null)
                {
                    continue;
                }
                var connection = dbContext.Database.GetDbConnection();
                await dbContext.Database.OpenConnectionAsync();
                await using var command = connection.CreateCommand();
                command.CommandText = "SELECT to_regclass(@name) IS NOT NULL";
                var parameter = command.CreateParameter();
                parameter.ParameterName = "name";
                parameter.Value = "\"" + table + "\"";
                command.Parameters.Add(parameter);
                if (!(bool)(await command.ExecuteScalarAsync())!)
                {
                    await creator.CreateTablesAsync();
                }
                await uow.CompleteAsync();
            }
        }

        private static async Task<DbContext> GetAsync<TDbContext>(IDbContextProvider<TDbContext> provider) where TDbContext : DbContext =>
            await provider.GetDbContextAsync();
    }

    public interface IDbContextProvider<TDbContext> where TDbContext : DbContext
    {
        Task<TDbContext> GetDbContextAsync();
    }

    public class UnitOfWorkDbContextProvider<TDbContext> : IDbContextProvider<TDbContext> where TDbContext : DbContext
    {
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public UnitOfWorkDbContextProvider(IUnitOfWorkManager unitOfWorkManager)
        {
            _unitOfWorkManager = unitOfWorkManager;
        }

        public Task<TDbContext> GetDbContextAsync()
        {
            var uow = _unitOfWorkManager.Current
                      ?? throw new AbpException("A DbContext can only be created inside a unit of work!");
            return Task.FromResult(uow.GetOrAddDbContext(Create));
        }

        private static TDbContext Create(IServiceProvider serviceProvider)
        {
            var abpOptions = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<AbpDbContextOptions>>().Value;
            var builder = new DbContextOptionsBuilder<TDbContext>();
            abpOptions.Configurer?.Invoke(builder, serviceProvider);
            var dbContext = ActivatorUtilities.CreateInstance<TDbContext>(serviceProvider, builder.Options);
            var lazyProperty = typeof(TDbContext).GetProperty("LazyServiceProvider");
            lazyProperty?.SetValue(dbContext, serviceProvider.GetRequiredService<IAbpLazyServiceProvider>());
            return dbContext;
        }
    }
}
