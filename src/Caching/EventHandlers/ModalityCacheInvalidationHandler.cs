/*
 * Evicts cached master-data entries when a matching distributed change event arrives, so the next
 * read has to load fresh data. Each handler resolves the ABP distributed cache for one item type.
 * It removes the entry keyed by the Guid carried in the event, then logs that id. The handlers
 * share no state; they only line up with readers through the cache keys, which must be the same
 * Guid values used when the entries were stored. The schedule handler clears two caches for one
 * modality id.
 */
using System;
using System.Threading.Tasks;
using Melteria.Masterdata.Modality;
using Melteria.Masterdata.CoveragePlan;
using Melteria.Masterdata.Provider;
using Melteria.Masterdata.Service;
using Microsoft.Extensions.Logging;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;

namespace Melteria.Ris.Caching.EventHandlers
{
    public class ModalityCacheInvalidationHandler : DistributedEventHandlerBase<ModalityCacheInvalidationHandler, ModalityChangedDistributedEto>
    {
        public override async Task ProcessEventAsync(ModalityChangedDistributedEto eventData)
        {
            // The cache is resolved each time an event is processed; if it is not registered, the
            // Required lookup throws here, before anything is removed.
            var cache = LazyServiceProvider.LazyGetRequiredService<IDistributedCache<ModalityCacheItem, Guid>>();
            // If removal throws, the exception leaves the handler and the log line below is not
            // written.
            await cache.RemoveAsync(eventData.ModalityId);
            Logger.LogInformation("Modality cache invalidated for {Id}", eventData.ModalityId);
        }
    }

    public class CoveragePlanCacheInvalidationHandler : DistributedEventHandlerBase<CoveragePlanCacheInvalidationHandler, CoveragePlanChangedDistributedEto>
    {
        public override async Task ProcessEventAsync(CoveragePlanChangedDistributedEto eventData)
        {
            // Same pattern as the modality handler, keyed by the coverage plan id from the event.
            var cache = LazyServiceProvider.LazyGetRequiredService<IDistributedCache<CoveragePlanCacheItem, Guid>>();
            await cache.RemoveAsync(eventData.CoveragePlanId);
            Logger.LogInformation("CoveragePlan cache invalidated for {Id}", eventData.CoveragePlanId);
        }
    }

    public class ProviderCacheInvalidationHandler : DistributedEventHandlerBase<ProviderCacheInvalidationHandler, ProviderChangedDistributedEto>
    {
        public override async Task ProcessEventAsync(ProviderChangedDistributedEto eventData)
        {
            // Keyed by the provider id; entries for other providers stay cached.
            var cache = LazyServiceProvider.LazyGetRequiredService<IDistributedCache<ProviderCacheItem, Guid>>();
            await cache.RemoveAsync(eventData.ProviderId);
            Logger.LogInformation("Provider cache invalidated for {Id}", eventData.ProviderId);
        }
    }

    public class ServiceCacheInvalidationHandler : DistributedEventHandlerBase<ServiceCacheInvalidationHandler, ServiceChangedDistributedEto>
    {
        public override async Task ProcessEventAsync(ServiceChangedDistributedEto eventData)
        {
            // Keyed by the service id from the event.
            var cache = LazyServiceProvider.LazyGetRequiredService<IDistributedCache<ServiceCacheItem, Guid>>();
            await cache.RemoveAsync(eventData.ServiceId);
            Logger.LogInformation("Service cache invalidated for {Id}", eventData.ServiceId);
        }
    }

    public class ModalityScheduleCacheInvalidationHandler : DistributedEventHandlerBase<ModalityScheduleCacheInvalidationHandler, ModalityScheduleChangedDistributedEto>
    {
        public override async Task ProcessEventAsync(ModalityScheduleChangedDistributedEto eventData)
        {
            var performerCache = LazyServiceProvider.LazyGetRequiredService<IDistributedCache<ModalityPerformerScheduleCacheItem, Guid>>();
            // Both schedule caches are keyed by the same modality id, so one event clears both
            // views of that modality's schedule.
            var procedureCache = LazyServiceProvider.LazyGetRequiredService<IDistributedCache<ModalityProcedureScheduleCacheItem, Guid>>();
            // Removals run one after the other; if the performer removal fails, the procedure
            // entry stays cached and nothing is logged.
            await performerCache.RemoveAsync(eventData.ModalityId);
            await procedureCache.RemoveAsync(eventData.ModalityId);
            Logger.LogInformation("Modality schedule cache invalidated for {Id}", eventData.ModalityId);
        }
    }
}
