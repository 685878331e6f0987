// Stand-in for the ABP framework's unit of work (Volo.Abp.Uow): an ambient unit that owns the
// DbContexts opened in it, saves them on completion, publishes the local events that the saved
// aggregates raised (their handlers join the same unit), commits, and then hands the distributed
// events to the bus.
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.EventBus.Local;

namespace Volo.Abp.Uow
{
    /// <summary>
    /// ABP's options also carry IsolationLevel and Timeout; here only IsTransactional exists, so
    /// the transactions begun in GetOrAddDbContext always use the database's default isolation
    /// level.
    /// </summary>
    public class AbpUnitOfWorkOptions
    {
        public bool IsTransactional { get; set; }

        public AbpUnitOfWorkOptions()
        {
        }

        public AbpUnitOfWorkOptions(bool isTransactional)
        {
            IsTransactional = isTransactional;
        }
    }

    /// <summary>
    /// Unlike ABP's attribute, this one has no IsTransactional, IsDisabled or other settings, so it
    /// cannot choose how a unit is begun.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class | AttributeTargets.Interface)]
    public class UnitOfWorkAttribute : Attribute
    {
    }

    public interface IUnitOfWork : IDisposable
    {
        Guid Id { get; }

        IUnitOfWork Outer { get; }

        IServiceProvider ServiceProvider { get; }

        bool IsCompleted { get; }

        Task SaveChangesAsync(CancellationToken cancellationToken = default);

        Task CompleteAsync(CancellationToken cancellationToken = default);

        Task RollbackAsync(CancellationToken cancellationToken = default);

        void OnCompleted(Func<Task> handler);

        void AddLocalEvent(object eventData);

        void AddDistributedEvent(object eventData);

        TDbContext GetOrAddDbContext<TDbContext>(Func<IServiceProvider, TDbContext> factory) where TDbContext : DbContext;
    }

    public interface IUnitOfWorkManager
    {
        IUnitOfWork Current { get; }

        IUnitOfWork Begin(AbpUnitOfWorkOptions options, bool requiresNew = false);

        IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false);
    }

    public class UnitOfWorkManager : IUnitOfWorkManager, ISingletonDependency
    {
        private static readonly AsyncLocal<UnitOfWork> Ambient = new();
        private readonly IServiceScopeFactory _scopeFactory;

        public UnitOfWorkManager(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
        }

        public IUnitOfWork Current
        {
            get
            {
                var uow = Ambient.Value;
                while (uow != null && (uow.IsDisposed || uow.IsCompleted && !uow.IsCompleting))
                {
                    uow = uow.OuterUnit;
                }
                return uow;
            }
        }

        public IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false) =>
            Begin(new AbpUnitOfWorkOptions(isTransactional), requiresNew);

        public IUnitOfWork Begin(AbpUnitOfWorkOptions options, bool requiresNew = false)
        {
            var current = (UnitOfWork)Current;
            if (current != null && !requiresNew)
            {
                // Joins the unit already running: disposing or completing the joined handle
                // leaves the outer unit to finish the work.
                return new ChildUnitOfWork(current);
            }

            var uow = new UnitOfWork(_scopeFactory.CreateScope(), options, current, u => Ambient.Value = u);
            Ambient.Value = uow;
            return uow;
        }
    }

    internal class ChildUnitOfWork : IUnitOfWork
    {
        private readonly IUnitOfWork _parent;

        public ChildUnitOfWork(IUnitOfWork parent)
        {
            _parent = parent;
        }

        public Guid Id => _parent.Id;
        public IUnitOfWork Outer => _parent.Outer;
        public IServiceProvider ServiceProvider => _parent.ServiceProvider;
        public bool IsCompleted => _parent.IsCompleted;
        public Task SaveChangesAsync(CancellationToken cancellationToken = default) => _parent.SaveChangesAsync(cancellationToken);
        public Task CompleteAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task RollbackAsync(CancellationToken cancellationToken = default) => _parent.RollbackAsync(cancellationToken);
        public void OnCompleted(Func<Task> handler) => _parent.OnCompleted(handler);
        public void AddLocalEvent(object eventData) => _parent.AddLocalEvent(eventData);
        public void AddDistributedEvent(object eventData) => _parent.AddDistributedEvent(eventData);
        public TDbContext GetOrAddDbContext<TDbContext>(Func<IServiceProvider, TDbContext> factory) where TDbContext : DbContext => _parent.GetOrAddDbContext(factory);
        public void Dispose() { }
    }

    public class UnitOfWork : IUnitOfWork
    {
        private readonly IServiceScope _scope;
        private readonly AbpUnitOfWorkOptions _options;
        private readonly Action<UnitOfWork> _setAmbient;
        private readonly Dictionary<Type, DbContext> _dbContexts = new();
        private readonly Dictionary<DbContext, IDbContextTransaction> _transactions = new();
        private readonly List<object> _localEvents = new();
        private readonly List<object> _distributedEvents = new();
        private readonly List<Func<Task>> _completedHandlers = new();
        private bool _rolledBack;

        public Guid Id { get; } = Guid.NewGuid();
        public IUnitOfWork Outer => OuterUnit;
        internal UnitOfWork OuterUnit { get; }
        public IServiceProvider ServiceProvider => _scope.ServiceProvider;
        public bool IsCompleted { get; private set; }
        internal bool IsCompleting { get; private set; }
        internal bool IsDisposed { get; private set; }

        internal UnitOfWork(IServiceScope scope, AbpUnitOfWorkOptions options, UnitOfWork outer, Action<UnitOfWork> setAmbient)
        {
            _scope = scope;
            _options = options ?? new AbpUnitOfWorkOptions();
            OuterUnit = outer;
            _setAmbient = setAmbient;
        }

        public TDbContext GetOrAddDbContext<TDbContext>(Func<IServiceProvider, TDbContext> factory) where TDbContext : DbContext
        {
            if (_dbContexts.TryGetValue(typeof(TDbContext), out var existing))
            {
                return (TDbContext)existing;
            }

            var dbContext = factory(ServiceProvider);
            _dbContexts[typeof(TDbContext)] = dbContext;
            if (_options.IsTransactional)
            {
                // Contexts on the same connection string share the first one's transaction.
                var shared = _transactions.Keys.FirstOrDefault(c =>
                    c.Database.GetConnectionString() == dbContext.Database.GetConnectionString());
                if (shared != null)
                {
                    dbContext.Database.SetDbConnection(shared.Database.GetDbConnection());
                    dbContext.Database.UseTransaction(_transactions[shared].GetDbTransaction());
                }
                else
                {
                    _transactions[dbContext] = dbContext.Database.BeginTransaction();
                }
            }
            return dbContext;
        }

        public void AddLocalEvent(object eventData) => _localEvents.Add(eventData);

        public void AddDistributedEvent(object eventData) => _distributedEvents.Add(eventData);

        public void OnCompleted(Func<Task> handler) => _completedHandlers.Add(handler);

        public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            foreach (var dbContext in _dbContexts.Values.ToList())
            {
                await dbContext.SaveChangesAsync(cancellationToken);
            }
        }

        public async Task CompleteAsync(CancellationToken cancellationToken = default)
        {
            // A second CompleteAsync on a unit that is already completed returns here without
            // effect, while ABP throws when a unit is completed twice.
            if (_rolledBack || IsCompleted)
            {
                return;
            }

            IsCompleting = true;
            try
            {
                var localEventBus = ServiceProvider.GetRequiredService<ILocalEventBus>();
                while (true)
                {
                    await SaveChangesAsync(cancellationToken);
                    if (_localEvents.Count == 0)
                    {
                        break;
                    }

                    var events = _localEvents.ToList();
                    _localEvents.Clear();
                    foreach (var eventData in events)
                    {
                        await localEventBus.PublishAsync(eventData, onUnitOfWorkComplete: false);
                    }
                }

                foreach (var transaction in _transactions.Values)
                {
                    await transaction.CommitAsync(cancellationToken);
                }
                IsCompleted = true;
            }
            finally
            {
                IsCompleting = false;
            }

            _setAmbient(OuterUnit);
            var distributedEventBus = ServiceProvider.GetRequiredService<IDistributedEventBus>();
            foreach (var eventData in _distributedEvents.ToList())
            {
                await distributedEventBus.PublishAsync(eventData.GetType(), eventData, onUnitOfWorkComplete: false);
            }
            foreach (var handler in _completedHandlers)
            {
                await handler();
            }
        }

        public async Task RollbackAsync(CancellationToken cancellationToken = default)
        {
            if (_rolledBack)
            {
                return;
            }

            _rolledBack = true;
            foreach (var transaction in _transactions.Values)
            {
                await transaction.RollbackAsync(cancellationToken);
            }
            foreach (var dbContext in _dbContexts.Values)
            {
                dbContext.ChangeTracker.Clear();
            }
            _localEvents.Clear();
            _distributedEvents.Clear();
        }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }

            IsDisposed = true;
            foreach (var transaction in _transactions.Values)
            {
                transaction.Dispose();
            }
            foreach (var dbContext in _dbContexts.Values)
            {
                dbContext.Dispose();
            }
            _scope.Dispose();
            _setAmbient(OuterUnit);
        }
    }
}
