using FluentResults;
using Melteria.Ris.Args.PatientRefund;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.MultiTenancy;

namespace Melteria.Ris.Args.PatientRefund
{
    public class CreateReasonsArgs
    {
        public Guid Id { get; set; }
        public Guid PatientId { get; set; }
        public string PatientName { get; set; }
        public Guid ReasonId { get; set; }
        public string Reason { get; set; }
        public string Comment { get; set; }
        public decimal Amount { get; set; }
    }
}

namespace Melteria.Ris.RefundReasons
{
    /// <summary>
    /// Why money held for a patient was refunded to them.
    /// </summary>
    public class PatientRefundReasonsEntity : CreationAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public Guid? TenantId { get; private set; }
        public Guid PatientId { get; private set; }
        public string PatientName { get; private set; }
        public Guid ReasonId { get; private set; }
        public string Reason { get; private set; }
        public string Comment { get; private set; }
        public Money Amount { get; private set; }

        protected PatientRefundReasonsEntity()
        {
        }

        private PatientRefundReasonsEntity(Guid id) : base(id)
        {
        }

        public static PatientRefundReasonsEntity Create(CreateReasonsArgs args) => new(args.Id)
        {
            PatientId = args.PatientId,
            PatientName = args.PatientName,
            ReasonId = args.ReasonId,
            Reason = args.Reason,
            Comment = args.Comment,
            Amount = new Money(args.Amount, Enums.Currency.Egp)
        };
    }

    public interface IPatientRefundReasonManager
    {
        Task<Result<PatientRefundReasonsEntity>> CreateAsync(PatientRefundReasonsEntity entity);
    }

    public class PatientRefundReasonManager : DomainService, IPatientRefundReasonManager
    {
        private readonly IRepository<PatientRefundReasonsEntity, Guid> _repository;

        public PatientRefundReasonManager(IRepository<PatientRefundReasonsEntity, Guid> repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// A refund reason needs a positive amount and the reason's text.
        /// </summary>
        public async Task<Result<PatientRefundReasonsEntity>> CreateAsync(PatientRefundReasonsEntity entity)
        {
            if (entity.Amount.Amount <= 0)
            {
                return Result.Fail<PatientRefundReasonsEntity>("The refunded amount must be greater than zero.");
            }
            if (string.IsNullOrWhiteSpace(entity.Reason))
            {
                return Result.Fail<PatientRefundReasonsEntity>("A refund reason is required.");
            }

            return Result.Ok(await _repository.InsertAsync(entity, true));
        }
    }
}
