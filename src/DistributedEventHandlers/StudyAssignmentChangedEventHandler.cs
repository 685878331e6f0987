/*
 * Handles a distributed event reporting that a study's assignment changed. It passes the study
 * UID, accession number, assigned flag and three assigned user IDs to the order service manager's
 * worklist assignment update. The method runs inside a unit of work, so the update commits only if
 * the method returns normally; a failed result becomes an exception and a successful one is
 * logged.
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
    public class StudyAssignmentChangedEventHandler : DistributedEventHandlerBase<StudyAssignmentChangedEventHandler, StudyAssignmentChangedDistributedEventEto>
    {
        private readonly IAbpLazyServiceProvider LazyServiceProvider;
        private ILogger<StudyAssignmentChangedEventHandler> Logger;

        public StudyAssignmentChangedEventHandler(IAbpLazyServiceProvider lazyServiceProvider,
            ILogger<StudyAssignmentChangedEventHandler> logger)
        {
            LazyServiceProvider = lazyServiceProvider;
            Logger = logger;
        }

        [UnitOfWork]
        public async override Task ProcessEventAsync(StudyAssignmentChangedDistributedEventEto eventData)
        {
            // The manager is resolved through the lazy provider when the event is processed rather
            // than injected; the Required variant throws if no implementation is registered.
            var orderServiceManager = LazyServiceProvider.LazyGetRequiredService<IOrderServiceManager>();

            //Update Workorder Assignment
            var result = await orderServiceManager.UpdateWorklistAssignmentAsync(eventData.StudyUid, eventData.AccessionNumber, eventData.IsAssigned, eventData.FirstAssignedUserId,
                eventData.SecondAssignedUserId, eventData.ThirdAssignedUserId);

            // A failure is thrown, so the unit of work rolls back and the bus sees it.
            if (result.IsFailed)
                throw new UserFriendlyException(string.Join(", ", result.Errors));

            if (result.IsSuccess)
                Logger.LogInformation("Worklist Study Assignment updated Successfully, Service: {service}, Method: {method}", nameof(StudyAssignmentChangedEventHandler), nameof(HandleEventAsync));

        }
    }
}
