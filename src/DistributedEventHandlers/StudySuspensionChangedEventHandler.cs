/*
 * Handles a distributed event reporting that a study was suspended or resumed. It passes the study
 * UID, accession number and suspended flag to the order service manager's worklist suspension
 * update inside a unit of work. A failed result is raised as an exception so nothing commits, and
 * success is logged.
 */
using Melteria.DistributedEventArgs;
using Melteria.Ris.OrderService;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Uow;

namespace Melteria.Ris.DistributedEventHandlers
{
    public class StudySuspensionChangedEventHandler : DistributedEventHandlerBase<StudySuspensionChangedEventHandler, StudySuspensionChangedDistributedEventEto>
    {
        private readonly IAbpLazyServiceProvider LazyServiceProvider;
        private ILogger<StudySuspensionChangedEventHandler> Logger;

        public StudySuspensionChangedEventHandler(IAbpLazyServiceProvider lazyServiceProvider,
            ILogger<StudySuspensionChangedEventHandler> logger)
        {
            LazyServiceProvider = lazyServiceProvider;
            Logger = logger;
        }

        [UnitOfWork]
        public async override Task ProcessEventAsync(StudySuspensionChangedDistributedEventEto eventData)
        {
            // The manager is resolved from the lazy provider when the event arrives; the Required
            // variant throws if no implementation is registered.
            var orderServiceManager = LazyServiceProvider.LazyGetRequiredService<IOrderServiceManager>();

            //Update Workorder Suspension
            var result = await orderServiceManager.UpdateWorklistSuspensionAsync(eventData.StudyUid, eventData.AccessionNumber, eventData.IsSuspended);
            // A failure is thrown, so the unit of work rolls back and the bus sees it.
            if (result.IsFailed)
                throw new UserFriendlyException(string.Join(", ", result.Errors));

            if (result.IsSuccess)
                Logger.LogInformation("Worklist Study Suspension updated Successfully, Service: {service}, Method: {method}", nameof(StudySuspensionChangedEventHandler), nameof(HandleEventAsync));

        }
    }
}
