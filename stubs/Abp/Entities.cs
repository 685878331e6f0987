// Stand-in for the ABP framework's DDD entity model (Volo.Abp.Ddd.Domain): entities, aggregate roots
// that collect local and distributed events, audited bases and value objects.
using System.Linq.Expressions;
using Volo.Abp.Auditing;

namespace Volo.Abp.Domain.Entities
{
    public interface IEntity
    {
        object[] GetKeys();
    }

    public interface IEntity<TKey> : IEntity
    {
        TKey Id { get; }
    }

    public interface IAggregateRoot : IEntity
    {
    }

    public abstract class Entity : IEntity
    {
        public abstract object[] GetKeys();

        public override string ToString() => $"[ENTITY: {GetType().Name}] Keys = {string.Join(", ", GetKeys())}";
    }

    public abstract class Entity<TKey> : Entity, IEntity<TKey>
    {
        public virtual TKey Id { get; protected set; }

        protected Entity()
        {
        }

        protected Entity(TKey id)
        {
            Id = id;
        }

        public override object[] GetKeys() => new object[] { Id };
    }

    public class DomainEventRecord
    {
        public object EventData { get; }

        public long EventOrder { get; }

        public DomainEventRecord(object eventData, long eventOrder)
        {
            EventData = eventData;
            EventOrder = eventOrder;
        }
    }

    public interface IGeneratesDomainEvents
    {
        IEnumerable<DomainEventRecord> GetLocalEvents();

        IEnumerable<DomainEventRecord> GetDistributedEvents();

        void ClearLocalEvents();

        void ClearDistributedEvents();
    }

    internal static class EventOrderGenerator
    {
        private static long _last;

        public static long GetNext() => Interlocked.Increment(ref _last);
    }

    public abstract class BasicAggregateRoot<TKey> : Entity<TKey>, IAggregateRoot, IGeneratesDomainEvents
    {
        private readonly List<DomainEventRecord> _localEvents = new();
        private readonly List<DomainEventRecord> _distributedEvents = new();

        protected BasicAggregateRoot()
        {
        }

        protected BasicAggregateRoot(TKey id) : base(id)
        {
        }

        public virtual IEnumerable<DomainEventRecord> GetLocalEvents() => _localEvents;

        public virtual IEnumerable<DomainEventRecord> GetDistributedEvents() => _distributedEvents;

        public virtual void ClearLocalEvents() => _localEvents.Clear();

        public virtual void ClearDistributedEvents() => _distributedEvents.Clear();

        protected virtual void AddLocalEvent(object eventData) =>
            _localEvents.Add(new DomainEventRecord(eventData, EventOrderGenerator.GetNext()));

        protected virtual void AddDistributedEvent(object eventData) =>
            _distributedEvents.Add(new DomainEventRecord(eventData, EventOrderGenerator.GetNext()));
    }

    /// <summary>
    /// This class adds nothing to BasicAggregateRoot. In ABP it also carries extra properties and a
    /// concurrency stamp.
    /// </summary>
    public abstract class AggregateRoot<TKey> : BasicAggregateRoot<TKey>
    {
        protected AggregateRoot()
        {
        }

        protected AggregateRoot(TKey id) : base(id)
        {
        }
    }

    public class EntityNotFoundException : AbpException
    {
        public Type EntityType { get; }

        public object Id { get; }

        public EntityNotFoundException(string message) : base(message)
        {
        }

        public EntityNotFoundException(Type entityType, object id = null)
            : base(id == null
                ? $"There is no such an entity given id. Entity type: {entityType.FullName}"
                : $"There is no such an entity. Entity type: {entityType.FullName}, id: {id}")
        {
            EntityType = entityType;
            Id = id;
        }
    }
}

namespace Volo.Abp.Auditing
{
    public interface IHasCreationTime
    {
        DateTime CreationTime { get; }
    }

    public interface IMayHaveCreator
    {
        Guid? CreatorId { get; }
    }

    public interface IHasModificationTime
    {
        DateTime? LastModificationTime { get; }
    }

    public interface IModificationAuditedObject : IHasModificationTime
    {
        Guid? LastModifierId { get; }
    }

    public interface IDeletionAuditedObject : ISoftDelete
    {
        DateTime? DeletionTime { get; }

        Guid? DeleterId { get; }
    }
}

namespace Volo.Abp.Domain.Entities.Auditing
{
    using Volo.Abp.Domain.Entities;

    public abstract class CreationAuditedEntity<TKey> : Entity<TKey>, IHasCreationTime, IMayHaveCreator
    {
        protected CreationAuditedEntity() { }
        protected CreationAuditedEntity(TKey id) : base(id) { }
        public virtual DateTime CreationTime { get; set; }
        public virtual Guid? CreatorId { get; set; }
    }

    public abstract class AuditedEntity<TKey> : CreationAuditedEntity<TKey>, IModificationAuditedObject
    {
        protected AuditedEntity() { }
        protected AuditedEntity(TKey id) : base(id) { }
        public virtual DateTime? LastModificationTime { get; set; }
        public virtual Guid? LastModifierId { get; set; }
    }

    public abstract class CreationAuditedAggregateRoot<TKey> : AggregateRoot<TKey>, IHasCreationTime, IMayHaveCreator
    {
        protected CreationAuditedAggregateRoot() { }
        protected CreationAuditedAggregateRoot(TKey id) : base(id) { }
        public virtual DateTime CreationTime { get; set; }
        public virtual Guid? CreatorId { get; set; }
    }

    public abstract class AuditedAggregateRoot<TKey> : CreationAuditedAggregateRoot<TKey>, IModificationAuditedObject
    {
        protected AuditedAggregateRoot() { }
        protected AuditedAggregateRoot(TKey id) : base(id) { }
        public virtual DateTime? LastModificationTime { get; set; }
        public virtual Guid? LastModifierId { get; set; }
    }

    public abstract class FullAuditedAggregateRoot<TKey> : AuditedAggregateRoot<TKey>, IDeletionAuditedObject
    {
        protected FullAuditedAggregateRoot() { }
        protected FullAuditedAggregateRoot(TKey id) : base(id) { }
        public virtual bool IsDeleted { get; set; }
        public virtual DateTime? DeletionTime { get; set; }
        public virtual Guid? DeleterId { get; set; }
    }
}

namespace Volo.Abp.Domain.Values
{
    /// <summary>
    /// Only the abstract member exists here. ABP's ValueObject also offers ValueEquals, which
    /// compares two objects through GetAtomicValues.
    /// </summary>
    public abstract class ValueObject
    {
        protected abstract IEnumerable<object> GetAtomicValues();
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant
    {
        Guid? TenantId { get; }
    }
}
