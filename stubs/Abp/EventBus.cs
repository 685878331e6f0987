// Stand-in for the ABP framework's event buses (Volo.Abp.EventBus, .Local, .Distributed and the
// RabbitMQ transport): events are delivered in-process to the registered ILocalEventHandler<> and
// IDistributedEventHandler<> classes, each in its own scope and unit of work. Events published
// inside a unit of work wait for it: local ones run before it commits, distributed ones after.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;

namespace Volo.Abp.EventBus
{
    public interface ILocalEventHandler<in TEvent> : IEventHandler
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface IEventHandler
    {
    }

    /// <summary>
    /// Handlers of the same event run in ascending order.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class LocalEventHandlerOrderAttribute : Attribute
    {
        public int Order { get; }

        public LocalEventHandlerOrderAttribute(int order)
        {
            Order = order;
        }
    }

    public class AbpEventBusOptions
    {
        public List<Type> Handlers { get; } = new();
    }

    /// <summary>
    /// Finds the handlers of an event and runs each in a scope of its own.
    /// </summary>
    public class EventHandlerInvoker : ISingletonDependency
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly List<Type> _handlers;
        private readonly ConcurrentDictionary<(Type, Type), List<(Type Handler, MethodInfo Method)>> _cache = new();

        public EventHandlerInvoker(IServiceScopeFactory scopeFactory, IUnitOfWorkManager unitOfWorkManager,
            Microsoft.Extensions.Options.IOptions<AbpEventBusOptions> options)
        {
            _scopeFactory = scopeFactory;
            _unitOfWorkManager = unitOfWorkManager;
            _handlers = options.Value.Handlers;
        }

        public async Task<int> InvokeAsync(Type handlerInterface, Type eventType, object eventData)
        {
            var handlers = _cache.GetOrAdd((handlerInterface, eventType), _ => FindHandlers(handlerInterface, eventType));
            foreach (var (handlerType, method) in handlers)
            {
                using var scope = _scopeFactory.CreateScope();
                var handler = scope.ServiceProvider.GetRequiredService(handlerType);
                using var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(true));
                try
                {
                    // A handler that throws ends this loop, so the handlers after it never run;
                    // ABP runs every handler and rethrows the exceptions it collected afterwards.
                    await (Task)method.Invoke(handler, new[] { eventData })!;
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
                await uow.CompleteAsync();
            }
            return handlers.Count;
        }

        private List<(Type, MethodInfo)> FindHandlers(Type handlerInterface, Type eventType)
        {
            var found = new List<(Type, MethodInfo, int)>();
            foreach (var handlerType in _handlers.Distinct())
            {
                foreach (var contract in handlerType.GetInterfaces().Where(i =>
                             i.IsGenericType && i.GetGenericTypeDefinition() == handlerInterface &&
                             i.GenericTypeArguments[0].IsAssignableFrom(eventType)))
                {
                    var order = handlerType.GetCustomAttribute<LocalEventHandlerOrderAttribute>()?.Order ?? 0;
                    found.Add((handlerType, contract.GetMethod("HandleEventAsync"), order));
                }
            }
            return found.OrderBy(x => x.Item3).Select(x => (x.Item1, x.Item2)).ToList();
        }
    }

    public class AbpEventBusModule : AbpModule
    {
        /// <summary>
        /// Every registered class that handles events is subscribed, once all modules have
        /// registered their services.
        /// </summary>
        public override void PostConfigureServices(ServiceConfigurationContext context)
        {
            var handlers = context.Services
                .Select(d => d.IsKeyedService ? null : d.ImplementationType)
                .Where(t => t != null && typeof(IEventHandler).IsAssignableFrom(t) && !t.IsAbstract)
                .Distinct()
                .ToList();
            context.Services.Configure<AbpEventBusOptions>(options => options.Handlers.AddRange(handlers));
        }
    }
}

namespace Volo.Abp.EventBus.RabbitMq
{
    /// <summary>
    /// Events travel in-process; nothing is sent to a broker.
    /// </summary>
    [DependsOn(typeof(AbpEventBusModule))]
    public class AbpEventBusRabbitMqModule : AbpModule
    {
    }
}

namespace Volo.Abp.EventBus.Local
{

    public interface ILocalEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class;

        Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true);
    }

    public class LocalEventBus : ILocalEventBus, ISingletonDependency
    {
        private readonly EventHandlerInvoker _invoker;
        private readonly IUnitOfWorkManager _unitOfWorkManager;

        public LocalEventBus(EventHandlerInvoker invoker, IUnitOfWorkManager unitOfWorkManager)
        {
            _invoker = invoker;
            _unitOfWorkManager = unitOfWorkManager;
        }

        /// <summary>
        /// The runtime type of eventData picks the handlers here, and a null eventData throws;
        /// ABP's generic PublishAsync dispatches by typeof(TEvent).
        /// </summary>
        public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class =>
            PublishAsync(eventData.GetType(), eventData, onUnitOfWorkComplete);

        public async Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true)
        {
            var uow = _unitOfWorkManager.Current;
            if (onUnitOfWorkComplete && uow != null)
            {
                uow.AddLocalEvent(eventData);
                return;
            }

            await _invoker.InvokeAsync(typeof(ILocalEventHandler<>), eventType, eventData);
        }
    }
}

namespace Volo.Abp.EventBus.Distributed
{
    public interface IDistributedEventHandler<in TEvent> : IEventHandler
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface IDistributedEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true) where TEvent : class;

        Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true);
    }

    public class DistributedEventBus : IDistributedEventBus, ISingletonDependency
    {
        private readonly EventHandlerInvoker _invoker;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        private readonly ILogger<DistributedEventBus> _logger;

        public DistributedEventBus(EventHandlerInvoker invoker, IUnitOfWorkManager unitOfWorkManager, ILogger<DistributedEventBus> logger)
        {
            _invoker = invoker;
            _unitOfWorkManager = unitOfWorkManager;
            _logger = logger;
        }

        /// <summary>
        /// As in the local bus, the runtime type of eventData picks the handlers, where ABP uses
        /// typeof(TEvent).
        /// </summary>
        public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true) where TEvent : class =>
            PublishAsync(eventData.GetType(), eventData, onUnitOfWorkComplete, useOutbox);

        public async Task PublishAsync(Type eventType, object eventData, bool onUnitOfWorkComplete = true, bool useOutbox = true)
        {
            var uow = _unitOfWorkManager.Current;
            if (onUnitOfWorkComplete && uow != null)
            {
                uow.AddDistributedEvent(eventData);
                return;
            }

            // What other services would receive from the broker is written to the log.
            _logger.LogInformation("Distributed event {EventType} published: {EventData}", eventType.Name,
                JsonSerializer.Serialize(eventData, eventType));
            try
            {
                // Handlers get the very object that was published, while an ABP RabbitMQ consumer
                // gets a copy deserialized from the message, so here a change a handler makes to
                // it is seen by the publisher.
                await _invoker.InvokeAsync(typeof(IDistributedEventHandler<>), eventType, eventData);
            }
            catch (Exception ex)
            {
                // A failing consumer does not fail the publisher, as with a message broker.
                _logger.LogError(ex, "A handler of distributed event {EventType} failed", eventType.Name);
            }
        }
    }
}
