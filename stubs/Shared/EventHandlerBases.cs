// Stand-in for the maker's shared event handling package (namespace Melteria): the bases of the
// local and distributed event handlers, which run the handler's work inside a logging scope.
using Melteria.Masterdata.Tenant;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Local;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;

namespace Melteria
{
    public abstract class LocalEventHandlerBase<THandler, TEto> : ILocalEventHandler<TEto>, ITransientDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

        public ILogger<THandler> Logger => LazyServiceProvider?.LazyGetService<ILogger<THandler>>() ?? NullLogger<THandler>.Instance;

        /// <summary>
        /// Resolves the name of the current tenant (from the tenant lookup, else the ambient name)
        /// and runs ProcessEventAsync inside the handler's log scope.
        /// </summary>
        public async Task HandleEventAsync(TEto eventData)
        {
            var currentTenant = LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
            var tenantName = currentTenant.Name;
            if (currentTenant.Id.HasValue)
            {
                var tenant = await LazyServiceProvider.LazyGetRequiredService<ITenantLookupAppService>().FindAsync(currentTenant.Id.Value);
                tenantName = tenant?.Name ?? tenantName;
            }

            using (Logger.BeginScope(GetScopeInformation(eventData)))
            {
                await ProcessEventAsync(eventData, tenantName);
            }
        }

        /// <summary>
        /// A handler that only adds to the log scope records that it received the event.
        /// </summary>
        public virtual Task ProcessEventAsync(TEto eventData, string tenantName)
        {
            Logger.LogInformation("{Handler} received {Event} for tenant {TenantName}", typeof(THandler).Name, typeof(TEto).Name, tenantName);
            return Task.CompletedTask;
        }

        protected virtual Dictionary<string, string> GetScopeInformation(TEto eventData)
        {
            return new Dictionary<string, string>
            {
                ["EventHandler"] = typeof(THandler).Name,
                ["EventName"] = typeof(TEto).Name
            };
        }
    }

    public abstract class DistributedEventHandlerBase<THandler, TEto> : IDistributedEventHandler<TEto>, ITransientDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

        public ILogger<THandler> Logger => LazyServiceProvider?.LazyGetService<ILogger<THandler>>() ?? NullLogger<THandler>.Instance;

        public async Task HandleEventAsync(TEto eventData)
        {
            using (Logger.BeginScope(GetScopeInformation(eventData)))
            {
                await ProcessEventAsync(eventData);
            }
        }

        public abstract Task ProcessEventAsync(TEto eventData);

        protected virtual Dictionary<string, string> GetScopeInformation(TEto eventData)
        {
            return new Dictionary<string, string>
            {
                ["EventHandler"] = typeof(THandler).Name,
                ["EventName"] = typeof(TEto).Name
            };
        }
    }
}
