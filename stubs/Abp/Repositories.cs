// Stand-in for the ABP framework's repositories (Volo.Abp.Domain.Repositories) and their EF Core
// implementation: queries run on the DbContext of the current unit of work.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Entities;
using Volo.Abp.EntityFrameworkCore;

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository
    {
    }

    public interface IReadOnlyRepository<TEntity> : IRepository where TEntity : class, IEntity
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();

        Task<IQueryable<TEntity>> WithDetailsAsync(params Expression<Func<TEntity, object>>[] propertySelectors);

        Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default);

        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default);

        Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default);

        Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default);

        Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);
    }

    public interface IRepository<TEntity> : IReadOnlyRepository<TEntity> where TEntity : class, IEntity
    {
        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);

        Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);

        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);

        Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);

        Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);

        Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default);

        Task EnsurePropertyLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, TProperty>> propertyExpression, CancellationToken cancellationToken = default)
            where TProperty : class;

        Task EnsureCollectionLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression, CancellationToken cancellationToken = default)
            where TProperty : class;
    }

    public interface IReadOnlyRepository<TEntity, TKey> : IReadOnlyRepository<TEntity> where TEntity : class, IEntity<TKey>
    {
        Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);

        Task<TEntity> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);
    }

    public interface IRepository<TEntity, TKey> : IRepository<TEntity>, IReadOnlyRepository<TEntity, TKey> where TEntity : class, IEntity<TKey>
    {
        Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default);
    }
}

namespace Volo.Abp.Domain.Repositories.EntityFrameworkCore
{
    using Volo.Abp.Domain.Repositories;

    public class EfCoreRepository<TDbContext, TEntity> : IRepository<TEntity>
        where TDbContext : DbContext
        where TEntity : class, IEntity
    {
        private readonly IDbContextProvider<TDbContext> _dbContextProvider;

        public EfCoreRepository(IDbContextProvider<TDbContext> dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
        }

        public Task<TDbContext> GetDbContextAsync() => _dbContextProvider.GetDbContextAsync();

        public async Task<DbSet<TEntity>> GetDbSetAsync() => (await GetDbContextAsync()).Set<TEntity>();

        public virtual async Task<IQueryable<TEntity>> GetQueryableAsync() => (await GetDbSetAsync()).AsQueryable();

        /// <summary>
        /// Called with no selectors, this stub includes every non-owned navigation and the
        /// navigations one level below it (see IncludeDetails), unlike ABP, which adds no includes
        /// unless a default details function is configured for the entity.
        /// </summary>
        public virtual async Task<IQueryable<TEntity>> WithDetailsAsync(params Expression<Func<TEntity, object>>[] propertySelectors)
        {
            var query = await GetQueryableAsync();
            if (propertySelectors == null || propertySelectors.Length == 0)
            {
                return IncludeDetails(query, (await GetDbContextAsync()).Model);
            }
            foreach (var selector in propertySelectors)
            {
                query = query.Include(selector);
            }
            return query;
        }

        /// <summary>
        /// "Details" are every navigation of the entity, and of those, one level down.
        /// </summary>
        protected virtual IQueryable<TEntity> IncludeDetails(IQueryable<TEntity> query, Microsoft.EntityFrameworkCore.Metadata.IModel model)
        {
            var entityType = model.FindEntityType(typeof(TEntity));
            if (entityType == null)
            {
                return query;
            }
            foreach (var navigation in entityType.GetNavigations().Where(n => !n.TargetEntityType.IsOwned()))
            {
                query = query.Include(navigation.Name);
                foreach (var inner in navigation.TargetEntityType.GetNavigations().Where(n => !n.TargetEntityType.IsOwned() && n.Inverse != navigation))
                {
                    query = query.Include(navigation.Name + "." + inner.Name);
                }
            }
            return query;
        }

        public virtual async Task<List<TEntity>> GetListAsync(bool includeDetails = false, CancellationToken cancellationToken = default) =>
            await (includeDetails ? await WithDetailsAsync() : await GetQueryableAsync()).ToListAsync(cancellationToken);

        public virtual async Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default) =>
            await (includeDetails ? await WithDetailsAsync() : await GetQueryableAsync()).Where(predicate).ToListAsync(cancellationToken);

        /// <summary>
        /// When several rows match, this stub returns the first one, unlike ABP, which uses
        /// SingleOrDefaultAsync and throws; GetAsync with a predicate inherits the same difference.
        /// </summary>
        public virtual async Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default) =>
            await (includeDetails ? await WithDetailsAsync() : await GetQueryableAsync()).Where(predicate).FirstOrDefaultAsync(cancellationToken);

        public virtual async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true, CancellationToken cancellationToken = default) =>
            await FindAsync(predicate, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity));

        public virtual async Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default) =>
            await (await GetQueryableAsync()).AnyAsync(predicate, cancellationToken);

        /// <summary>
        /// ABP gives a Guid-keyed entity whose Id is empty a new Guid before adding it; this stub
        /// adds the entity with whatever Id it already carries.
        /// </summary>
        public virtual async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            await dbContext.Set<TEntity>().AddAsync(entity, cancellationToken);
            await SaveIfAsync(dbContext, autoSave, cancellationToken);
            return entity;
        }

        public virtual async Task InsertManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            await dbContext.Set<TEntity>().AddRangeAsync(entities, cancellationToken);
            await SaveIfAsync(dbContext, autoSave, cancellationToken);
        }

        public virtual async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            // A tracked entity already reports its own changes; only a detached one is attached.
            if (dbContext.Entry(entity).State == EntityState.Detached)
            {
                dbContext.Update(entity);
            }
            await SaveIfAsync(dbContext, autoSave, cancellationToken);
            return entity;
        }

        public virtual async Task UpdateManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities)
            {
                await UpdateAsync(entity, false, cancellationToken);
            }
            await SaveIfAsync(await GetDbContextAsync(), autoSave, cancellationToken);
        }

        public virtual async Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            dbContext.Set<TEntity>().Remove(entity);
            await SaveIfAsync(dbContext, autoSave, cancellationToken);
        }

        public virtual async Task DeleteManyAsync(IEnumerable<TEntity> entities, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var dbContext = await GetDbContextAsync();
            dbContext.Set<TEntity>().RemoveRange(entities);
            await SaveIfAsync(dbContext, autoSave, cancellationToken);
        }

        public virtual async Task EnsurePropertyLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, TProperty>> propertyExpression, CancellationToken cancellationToken = default)
            where TProperty : class
        {
            var dbContext = await GetDbContextAsync();
            var reference = dbContext.Entry(entity).Reference(propertyExpression);
            if (!reference.IsLoaded)
            {
                await reference.LoadAsync(cancellationToken);
            }
        }

        public virtual async Task EnsureCollectionLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression, CancellationToken cancellationToken = default)
            where TProperty : class
        {
            var dbContext = await GetDbContextAsync();
            var collection = dbContext.Entry(entity).Collection(propertyExpression);
            if (!collection.IsLoaded)
            {
                await collection.LoadAsync(cancellationToken);
            }
        }

        private static async Task SaveIfAsync(DbContext dbContext, bool autoSave, CancellationToken cancellationToken)
        {
            if (autoSave)
            {
                await dbContext.SaveChangesAsync(cancellationToken);
            }
        }
    }

    public class EfCoreRepository<TDbContext, TEntity, TKey> : EfCoreRepository<TDbContext, TEntity>, IRepository<TEntity, TKey>
        where TDbContext : DbContext
        where TEntity : class, IEntity<TKey>
    {
        public EfCoreRepository(IDbContextProvider<TDbContext> dbContextProvider) : base(dbContextProvider)
        {
        }

        public virtual async Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default) =>
            await FindAsync(id, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity), id);

        /// <summary>
        /// Without details, ABP calls DbSet.FindAsync, which looks in the change tracker first and
        /// so also finds entities added but not yet saved; this stub always runs a query, which
        /// misses those.
        /// </summary>
        public virtual async Task<TEntity> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default) =>
            await (includeDetails ? await WithDetailsAsync() : await GetQueryableAsync())
                .FirstOrDefaultAsync(IdEquals(id), cancellationToken);

        private static Expression<Func<TEntity, bool>> IdEquals(TKey id)
        {
            var entity = Expression.Parameter(typeof(TEntity), "e");
            var key = Expression.Property(Expression.Constant(new KeyHolder { Id = id }), nameof(KeyHolder.Id));
            return Expression.Lambda<Func<TEntity, bool>>(
                Expression.Equal(Expression.Property(entity, nameof(IEntity<TKey>.Id)), key), entity);
        }

        private class KeyHolder
        {
            public TKey Id { get; set; }
        }

        public virtual async Task DeleteAsync(TKey id, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            var entity = await FindAsync(id, false, cancellationToken);
            if (entity != null)
            {
                await DeleteAsync(entity, autoSave, cancellationToken);
            }
        }
    }
}
