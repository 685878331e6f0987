using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.DistributedEventArgs;
using Melteria.Ris.Args;
using Volo.Abp.Domain.Services;

namespace Melteria.Ris.OrderService;

public interface IOrderServiceManager : IDomainService
{
    Task<Result<OrderServiceEntity>> GetAsync(Guid id);

    Task<List<OrderServiceEntity>> GetByOrderIdAsync(Guid orderId);

    Task<Result<IQueryable<OrderServiceEntity>>> GetQueryableAsync();

    /// <summary>
    /// While the returned scope is open, the queries of this manager load entities untracked.
    /// </summary>
    IDisposable DisableTracking();

    Task<Result<IQueryable<OrderServiceEntity>>> CreateFilteredQuery(OrderServiceCreateFilteredQueryArgs args);

    Task<Result<IQueryable<WorkListDirArgs>>> CreateWorkListFilteredQueryAsync(WorkListFilteredQueryArgs args);

    Task<Result<WorkListDirArgs>> GetWorkListAsync(Guid orderServiceId, string studyUid, string accessionNumber);

    Task<Result> DeliverWorkListListAsync(DeliverWorkListArgs args);

    Task<Result<OrderServiceEntity>> AddWorklistItemAsync(OrderServiceEntity orderService, OrderServiceWorklistValueObject worklistItem, bool showOnWorklist);

    Task<Result<OrderServiceEntity>> CreateAsync(OrderServiceEntity orderService);

    Task<Result<List<OrderServiceEntity>>> CreateManyAsync(List<OrderServiceEntity> orderServices);

    Task<Result<OrderServiceEntity>> UpdateAsync(OrderServiceEntity orderService, UpdateOrderServiceArgs args);

    Task<Result<OrderServiceEntity>> CancelAsync(OrderServiceEntity orderService, OrderServiceCancellationReasonValueObject reason);

    Task<Result> CancelManyAsync(List<OrderServiceEntity> orderServices, OrderServiceCancellationReasonValueObject reason);

    Task<Result> DeleteManyAsync(List<Guid> ids);

    Task<Result<string>> GetOrderServicesCommentAsync(Guid id);

    Task<Result<bool>> UpdateOrderServiceCommentAsync(Guid id, string newComment);

    Task<Result<bool>> UpdateOrderServiceStartProcedureAsync(Guid id);

    Task<Result<bool>> UpdateOrderServiceEndProcedureAsync(Guid id);

    Task<Result<bool>> UpdateOrderServiceResetProcedureAsync(Guid id);

    Task<Result> UpdateWorklistStudyStatusAsync(string studyUid, string accessionNumber, StudyStatus studyStatus, string reportFilePath);

    Task<Result> UpdateWorklistAssignmentAsync(string studyUid, string accessionNumber, bool isAssigned, Guid? firstAssignedUserId, Guid? secondAssignedUserId, Guid? thirdAssignedUserId);

    Task<Result> UpdateWorklistSuspensionAsync(string studyUid, string accessionNumber, bool isSuspended);

    /// <summary>
    /// Branch id to the ids of the services ordered there (cancelled ones left out) in the given orders;
    /// a null or empty branch list means every branch.
    /// </summary>
    Task<Result<Dictionary<Guid, List<Guid>>>> GetBranchOrderedServiceAsync(List<Guid> branchIds, List<Guid> orderIds);

    /// <summary>
    /// Room id to the ids of the services ordered there (cancelled ones left out) in the given orders.
    /// </summary>
    Task<Result<Dictionary<Guid, List<Guid>>>> GetRoomsOrderedServicesAsync(List<Guid> roomIds, List<Guid> orderIds);

    Task<Result<List<OrderServiceEntity>>> GetModalitiesOrderedServiceAsync(List<Guid> modalityIds, List<Guid> orderIds);
}
