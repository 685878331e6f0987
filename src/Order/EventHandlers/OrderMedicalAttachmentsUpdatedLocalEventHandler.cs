/*
 * Fans a local attachments-updated event out as one distributed event per worklist item of the
 * order. It reads the order through the order application service to get its code and attached
 * files. It then loads the order's services and walks every worklist item across all of them. Each
 * published event carries the tenant, user, order id and code, that item's accession number and
 * study UID, and the same list of attached file ids and names. A missing order, or no services for
 * it, logs a warning and publishes nothing.
 */
using Melteria.Ris.DistributedEventArgs;
using Melteria.Ris.Enums;
using Melteria.Ris.LocalEventArgs;
using Melteria.Ris.OrderService;
using Microsoft.Extensions.Logging;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Uow;
using OrderMedicalAttachedFileDto = Melteria.Ris.DistributedEventArgs.MedicalAttachedFileDto;

namespace Melteria.Ris.Order.EventHandlers;

public class OrderMedicalAttachmentsUpdatedLocalEventHandler
    : LocalEventHandlerBase<OrderMedicalAttachmentsUpdatedLocalEventHandler, OrderMedicalAttachmentsUpdatedLocalEto>
{
    /// <summary>
    /// Takes no dependencies. The event bus, order app service and order service manager are
    /// resolved lazily inside ProcessEventAsync through LazyServiceProvider.
    /// </summary>
    public OrderMedicalAttachmentsUpdatedLocalEventHandler()
    {
    }


    [UnitOfWork]
    public override async Task ProcessEventAsync(OrderMedicalAttachmentsUpdatedLocalEto eventData, string tenantName)
    {
        Logger.LogInformation("Processing Order Medical Attachments Updated event for OrderId: {OrderId}",
            eventData.OrderId);

        var distributedEventBus = LazyServiceProvider.LazyGetRequiredService<IDistributedEventBus>();

        // Get the order to retrieve its code
        var orderAppService = LazyServiceProvider.LazyGetRequiredService<IOrderAppService>();
        
        var orderResult = await orderAppService.GetAsync(eventData.OrderId);
        // Either a null result or a null value counts as "not found".
        if (orderResult == null || orderResult.Value == null)
        {
            Logger.LogWarning("Order not found for OrderId: {OrderId}", eventData.OrderId);
            return;
        }

        var order = orderResult.Value;

        // Get all order services for this order
        var orderServiceManager = LazyServiceProvider.LazyGetRequiredService<IOrderServiceManager>();
        var orderServices = await orderServiceManager.GetByOrderIdAsync(eventData.OrderId);

        // If services exist but none has a worklist item, the loop publishes nothing and this
        // branch's warning is not logged either.
        if (orderServices != null && orderServices.Any())
        {
            // Publish distributed event for each worklist item (one per accession number)
            foreach (var worklistItem in orderServices.SelectMany(x => x.WorklistItems))
            {
                // When the order has no attached files, MedicalAttachedFiles on the event is null
                // rather than an empty list, because the null-conditional stops before Select.
                await distributedEventBus.PublishAsync(new OrderMedicalAttachmentsUpdatedDistributedEventEto
                {
                    TenantId = eventData.TenantId,
                    CurrentUser = eventData.CurrentUser,
                    OrderId = eventData.OrderId,
                    OrderCode = order.Code,
                    AccessionNumber = worklistItem.AccessionNumber,
                    StudyUid = worklistItem.StudyUid.ToString(),
                    MedicalAttachedFiles = order.MedicalAttachedFiles?.Select(x => new OrderMedicalAttachedFileDto
                    {
                        FileId = x.Id,
                        FileName = x.Name,
                    }).ToList()
                });

                Logger.LogInformation(
                    "Order Medical Attachments Updated distributed event published for OrderId: {OrderId}, AccessionNumber: {AccessionNumber}",
                    eventData.OrderId, worklistItem.AccessionNumber);
            }
        }
        else
        {
            Logger.LogWarning("No order services found for OrderId: {OrderId}", eventData.OrderId);
        }
    }


    protected override Dictionary<string, string> GetScopeInformation(OrderMedicalAttachmentsUpdatedLocalEto eventData)
    {
        var information = base.GetScopeInformation(eventData);

        // Adds the tenant and order ids to the base logging scope, so every log line in this run
        // can be traced to its order.
        information.Add("TenantId", eventData.TenantId.ToString());
        information.Add("OrderId", eventData.OrderId.ToString());

        return information;
    }
}
