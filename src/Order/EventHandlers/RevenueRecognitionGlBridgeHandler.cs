/*
 * Listens for distributed study-status updates and, once a study reaches Validated or MRValidated,
 * runs revenue recognition for it by study UID and accession number under the event's tenant.
 */
using System.Threading.Tasks;
using Melteria.DistributedEventArgs;
using Melteria.Ris.Enums;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;

namespace Melteria.Ris.Order.EventHandlers;

public class RevenueRecognitionGlBridgeHandler :
    IDistributedEventHandler<StudyStatusUpdatedDistributedEventEto>,
    ITransientDependency
{
    private readonly RevenueRecognitionService _recognitionService;
    private readonly ICurrentTenant _currentTenant;

    public RevenueRecognitionGlBridgeHandler(
        RevenueRecognitionService recognitionService,
        ICurrentTenant currentTenant)
    {
        _recognitionService = recognitionService;
        _currentTenant = currentTenant;
    }

    public async Task HandleEventAsync(StudyStatusUpdatedDistributedEventEto eventData)
    {
        // Every other status returns without work, so intermediate status updates never reach the
        // recognition service.
        if (eventData.StudyStatus != StudyStatus.Validated && eventData.StudyStatus != StudyStatus.MRValidated)
            return;

        // Scopes the current tenant to the event's tenant for this call only.
        using (_currentTenant.Change(eventData.TenantId))
        {
            await _recognitionService.RecognizeForVerifiedStudyAsync(eventData.StudyUid, eventData.AccessionNumber);
        }
    }
}
