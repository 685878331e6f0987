/*
 * Declares asynchronous lookups of cached masterdata records by id, plus the performer and
 * procedure schedules for each modality.
 */
using System;
using System.Threading.Tasks;

namespace Melteria.Ris.Caching
{
    /// <summary>
    /// Interface for cached masterdata service
    /// </summary>
    public interface ICachedMasterdataService
    {
        Task<ModalityCacheItem> GetModalityAsync(Guid id);
        Task<CoveragePlanCacheItem> GetCoveragePlanAsync(Guid id);
        Task<ProviderCacheItem> GetProviderAsync(Guid id);
        Task<ServiceCacheItem> GetServiceAsync(Guid id);

        /// <summary>
        /// Both schedule lookups take the modality id as their key, not an id of the schedule
        /// itself.
        /// </summary>
        Task<ModalityPerformerScheduleCacheItem> GetPerformerScheduleAsync(Guid modalityId);
        Task<ModalityProcedureScheduleCacheItem> GetProcedureScheduleAsync(Guid modalityId);
    }
}
