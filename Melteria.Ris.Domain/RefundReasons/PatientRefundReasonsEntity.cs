/*
 * The refund record of a patient: who was refunded, the reason id and text, a comment and the
 * amount. It can only be built through Create from its args, and none of its values can be changed
 * from outside afterwards.
 */
using Melteria.Ris.Args.PatientRefund;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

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

        /// <summary>
        /// Private, so callers must go through Create, which passes the id from the args.
        /// </summary>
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
}
