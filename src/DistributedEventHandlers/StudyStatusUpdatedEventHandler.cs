/*
 * Handles a distributed event reporting a study status change. It forwards the study UID,
 * accession number, new status and report file path to the order service manager's worklist status
 * update. A failed result is turned into an exception, which stops the unit of work from
 * committing, while success is logged at information level.
 */
using Melteria.DistributedEventArgs;
using Melteria.Ris.OrderService;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Uow;

namespace Melteria.Ris.DistributedEventHandlers
{
    public class StudyStatusUpdatedEventHandler : DistributedEventHandlerBase<StudyStatusUpdatedEventHandler, StudyStatusUpdatedDistributedEventEto>
    {
        private readonly IAbpLazyServiceProvider LazyServiceProvider;
        private ILogger<StudyStatusUpdatedEventHandler> Logger;

        public StudyStatusUpdatedEventHandler(IAbpLazyServiceProvider lazyServiceProvider,
            ILogger<StudyStatusUpdatedEventHandler> logger)
        {
            LazyServiceProvider = lazyServiceProvider;
            Logger = logger;
        }

        /// <summary>
        /// The unit of work spans the whole method, so any changes the manager makes are saved
        /// together only when the method returns without throwing.
        /// </summary>
        [UnitOfWork]
        public async override Task ProcessEventAsync(StudyStatusUpdatedDistributedEventEto eventData)
        {
            // The manager is resolved through the lazy provider at processing time; the Required
            // variant throws if no implementation is registered.
            var orderServiceManager = LazyServiceProvider.LazyGetRequiredService<IOrderServiceManager>();
            
            //Update Workorder Status
            var result = await orderServiceManager.UpdateWorklistStudyStatusAsync(eventData.StudyUid, eventData.AccessionNumber, eventData.StudyStatus, eventData.ReportFilePath);

            // A failure is thrown, so the unit of work rolls back and the bus sees it.
            if (result.IsFailed)
                throw new UserFriendlyException(string.Join(", ", result.Errors));

            if (result.IsSuccess)
                Logger.LogInformation("Worklist Study Status updated Successfully, Service: {service}, Method: {method}", nameof(StudyStatusUpdatedEventHandler), nameof(HandleEventAsync));

        }

        private Dictionary<string, string> GetScopeInformation(string StudyUid)
        {
            return new Dictionary<string, string>
            {
                { "HandlerName", "StudyStatusUpdatedEventHandler" },
                { "CorrelationId", System.Guid.NewGuid().ToString() },
                { "BranchId", StudyUid }
            };
        }
    }
}
