/*
 * Turns a RIS pre-authorization request for one order service into an approval request in the
 * requests portal. Within the event's tenant it loads the order service and its order, and logs a
 * warning and stops if either is missing. It then checks whether an approval request already
 * exists for this source reference. If none does, it builds a create request from the patient,
 * provider, referring physician, priority and the single service, and submits it. A failed
 * creation is only logged; no exception leaves the handler.
 */
using Melteria.RequestsPortal.ApprovalRequests;
using Melteria.RequestsPortal.Enums;
using Melteria.Ris.DistributedEventArgs;
using Melteria.Ris.Order;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.MultiTenancy;

namespace Melteria.Ris.OrderService.EventHandlers;

public class OrderPreAuthApprovalRequestedEventHandler
    : IDistributedEventHandler<OrderPreAuthApprovalRequestedEto>, ITransientDependency
{
    /// <summary>
    /// Must stay equal, ignoring case, to the module that IsForRis accepts, or outcome events for
    /// these requests are ignored by the approved, rejected and suspended handlers.
    /// </summary>
    private const string SourceModuleName = "RIS";

    private readonly IRepository<OrderServiceEntity, Guid> _orderServiceRepository;
    private readonly IRepository<OrderEntity, Guid> _orderRepository;
    private readonly IApprovalRequestAppService _approvalRequestAppService;
    private readonly ICurrentTenant _currentTenant;
    private readonly ILogger<OrderPreAuthApprovalRequestedEventHandler> _logger;

    public OrderPreAuthApprovalRequestedEventHandler(
        IRepository<OrderServiceEntity, Guid> orderServiceRepository,
        IRepository<OrderEntity, Guid> orderRepository,
        IApprovalRequestAppService approvalRequestAppService,
        ICurrentTenant currentTenant,
        ILogger<OrderPreAuthApprovalRequestedEventHandler> logger)
    {
        _orderServiceRepository = orderServiceRepository;
        _orderRepository = orderRepository;
        _approvalRequestAppService = approvalRequestAppService;
        _currentTenant = currentTenant;
        _logger = logger;
    }

    public async Task HandleEventAsync(OrderPreAuthApprovalRequestedEto eventData)
    {
        using (_currentTenant.Change(eventData.TenantId))
        {
            var orderService = await _orderServiceRepository.FindAsync(eventData.OrderServiceId);
            if (orderService is null)
            {
                _logger.LogWarning(
                    "Pre-auth approval request skipped - order service {OrderServiceId} not found",
                    eventData.OrderServiceId);
                return;
            }

            var order = await _orderRepository.FindAsync(eventData.OrderId);
            if (order is null)
            {
                _logger.LogWarning(
                    "Pre-auth approval request skipped - order {OrderId} not found",
                    eventData.OrderId);
                return;
            }

            // The duplicate guard is keyed by module and order service id, so a repeated event for
            // the same order service creates nothing new. If the existence check itself fails,
            // IsSuccess is false and the code goes on to attempt creation anyway.
            var existing = await _approvalRequestAppService.ExistsBySourceReferenceAsync(SourceModuleName, orderService.Id);
            if (existing.IsSuccess && existing.Value)
            {
                _logger.LogDebug(
                    "Pre-auth approval request already exists for order service {OrderServiceId}; skipping",
                    orderService.Id);
                return;
            }

            // The source reference is the order service id, and the services list always holds
            // exactly that order service's one service, so each order service gets its own
            // approval request. RequestDate is taken in UTC at handling time, not from the event.
            var input = new CreateApprovalRequestDto
            {
                SourceModule = SourceModuleName,
                SourceReferenceId = orderService.Id,
                PatientName = order.Patient.Name,
                PatientId = order.Patient.Code,
                InsuranceProviderId = orderService.ProviderId,
                ReferringPhysicianId = order.ReferringPhysician.Id,
                VisitType = ApprovalVisitTypeEnum.Visit,
                Priority = order.Priority,
                RequestDate = DateTime.UtcNow,
                Services = new List<ServiceSelectionDto>
                {
                    new()
                    {
                        Id = orderService.ServiceId,
                        Name = orderService.ServiceName
                    }
                }
            };

            var result = await _approvalRequestAppService.CreateAsync(input);
            // Only the first error is logged, or "unknown" when the error list is empty; the
            // method then returns normally.
            if (result.IsFailed)
            {
                _logger.LogError(
                    "Failed to create approval request for order service {OrderServiceId}: {Error}",
                    orderService.Id,
                    result.Errors.Count > 0 ? result.Errors[0].Message : "unknown");
            }
        }
    }
}
