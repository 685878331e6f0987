// Stand-in for the payables of the maker's general ledger module (AbpEx.GeneralLedger.Payables):
// an amount owed to a supplier, recorded with where it came from and the reference that incurred it.
using AbpEx.GeneralLedger.Args.Payables;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace AbpEx.GeneralLedger.Args.Payables
{
    public class CreatePayableArgs
    {
        public Guid Id { get; set; }
        public decimal Amount { get; set; }
        public DateTime PayableDate { get; set; }
        public PayableOriginEnum OriginType { get; set; }
        public Guid? OriginId { get; set; }
        public Guid? SupplierId { get; set; }
        public string SupplierName { get; set; }
        public string Memo { get; set; }
        public Guid? BranchId { get; set; }
        public string IncurReferenceId { get; set; }
    }
}

namespace AbpEx.GeneralLedger.Payables
{
    public class PayableEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public Guid? TenantId { get; set; }
        public decimal Amount { get; set; }
        public DateTime PayableDate { get; set; }
        public PayableOriginEnum OriginType { get; set; }
        public Guid? OriginId { get; set; }
        public Guid? SupplierId { get; set; }
        public string SupplierName { get; set; }
        public string Memo { get; set; }
        public Guid? BranchId { get; set; }

        /// <summary>The reference of the posting that incurred the payable; one payable per reference.</summary>
        public string IncurReferenceId { get; set; }

        public PayableEntity()
        {
        }

        private PayableEntity(Guid id) : base(id)
        {
        }

        public static PayableEntity Create(CreatePayableArgs args)
        {
            if (args.Amount <= 0m)
            {
                throw new ArgumentException("A payable amount must be greater than zero.", nameof(args));
            }

            return new PayableEntity(args.Id)
            {
                Amount = args.Amount,
                PayableDate = args.PayableDate,
                OriginType = args.OriginType,
                OriginId = args.OriginId,
                SupplierId = args.SupplierId,
                SupplierName = args.SupplierName,
                Memo = args.Memo,
                BranchId = args.BranchId,
                IncurReferenceId = args.IncurReferenceId
            };
        }
    }
}
