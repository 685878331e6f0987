// Stand-in for the maker's RequestsPortal module: approval requests that other modules open (kept
// in the in-memory store under "approvalRequests"), and the outcome events it publishes.
using FluentResults;
using Melteria.Masterdata.Enums;
using Melteria.RequestsPortal.Enums;
using Melteria.Stubs;
using Volo.Abp.Application.Services;

namespace Melteria.RequestsPortal.Enums
{
    public enum ApprovalVisitTypeEnum
    {
        Visit = 0,
        Admission = 1
    }
}

namespace Melteria.RequestsPortal.ApprovalRequests
{
    public class ServiceSelectionDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class CreateApprovalRequestDto
    {
        public string SourceModule { get; set; }
        public Guid? SourceReferenceId { get; set; }
        public string PatientName { get; set; }
        public string PatientId { get; set; }
        public Guid InsuranceProviderId { get; set; }
        public Guid ReferringPhysicianId { get; set; }
        public ApprovalVisitTypeEnum VisitType { get; set; }
        public PriorityEnum Priority { get; set; }
        public DateTime RequestDate { get; set; }
        public List<ServiceSelectionDto> Services { get; set; } = new();
    }

    public class ApprovalRequestDto : CreateApprovalRequestDto
    {
        public Guid Id { get; set; }
        public Guid? TenantId { get; set; }
    }

    public interface IApprovalRequestAppService : IApplicationService
    {
        Task<Result<bool>> ExistsBySourceReferenceAsync(string sourceModule, Guid sourceReferenceId);

        Task<Result<ApprovalRequestDto>> CreateAsync(CreateApprovalRequestDto input);
    }

    public class ApprovalRequestAppService : ApplicationService, IApprovalRequestAppService
    {
        private readonly SeedStore _store;

        public ApprovalRequestAppService(SeedStore store)
        {
            _store = store;
        }

        private List<ApprovalRequestDto> Requests => _store.List<ApprovalRequestDto>("approvalRequests");

        public Task<Result<bool>> ExistsBySourceReferenceAsync(string sourceModule, Guid sourceReferenceId)
        {
            lock (Requests)
            {
                return Task.FromResult(Result.Ok(Requests.Any(r =>
                    string.Equals(r.SourceModule, sourceModule, StringComparison.OrdinalIgnoreCase) && r.SourceReferenceId == sourceReferenceId)));
            }
        }

        public Task<Result<ApprovalRequestDto>> CreateAsync(CreateApprovalRequestDto input)
        {
            var request = new ApprovalRequestDto
            {
                Id = GuidGenerator.Create(),
                TenantId = CurrentTenant.Id,
                SourceModule = input.SourceModule,
                SourceReferenceId = input.SourceReferenceId,
                PatientName = input.PatientName,
                PatientId = input.PatientId,
                InsuranceProviderId = input.InsuranceProviderId,
                ReferringPhysicianId = input.ReferringPhysicianId,
                VisitType = input.VisitType,
                Priority = input.Priority,
                RequestDate = input.RequestDate,
                Services = input.Services.Select(s => new ServiceSelectionDto { Id = s.Id, Name = s.Name }).ToList()
            };
            lock (Requests)
            {
                Requests.Add(request);
            }
            return Task.FromResult(Result.Ok(request));
        }
    }
}

namespace Melteria.RequestsPortal.ApprovalRequests.Etos
{
    public abstract class ApprovalRequestOutcomeEto
    {
        public Guid? TenantId { get; set; }
        public string SourceModule { get; set; }
        public Guid? SourceReferenceId { get; set; }
        public string Comment { get; set; }
    }

    public class ApprovalRequestApprovedEto : ApprovalRequestOutcomeEto
    {
    }

    public class ApprovalRequestRejectedEto : ApprovalRequestOutcomeEto
    {
        public string Reason { get; set; }
    }

    public class ApprovalRequestSuspendedEto : ApprovalRequestOutcomeEto
    {
    }
}
