using Melteria.Ris.Enums;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.Ris.UserShift;

/// <summary>
/// A receptionist's cash shift: open from the first money taken until it is ended with the
/// amount counted in the drawer.
/// </summary>
public class UserShiftEntity : AuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public Guid UserId { get; private set; }
    public DateTime StartTime { get; private set; }
    public DateTime? EndTime { get; private set; }
    public ShiftStatusEnum Status { get; private set; }

    /// <summary>What the ledger says the user holds when the shift ends.</summary>
    public decimal? TotalAmount { get; private set; }

    public decimal? CountedAmount { get; private set; }

    /// <summary>Counted minus total; negative when cash is missing.</summary>
    public decimal? VarianceAmount { get; private set; }

    public bool VarianceSettled { get; private set; }
    public Guid? BranchId { get; private set; }

    protected UserShiftEntity()
    {
    }

    public UserShiftEntity(Guid id, Guid userId, DateTime startTime) : base(id)
    {
        UserId = userId;
        StartTime = startTime;
        Status = ShiftStatusEnum.Open;
    }

    public void End(DateTime endTime, decimal totalAmount, decimal? countedAmount, Guid? branchId)
    {
        EndTime = endTime;
        Status = ShiftStatusEnum.Closed;
        TotalAmount = totalAmount;
        CountedAmount = countedAmount;
        VarianceAmount = countedAmount.HasValue ? countedAmount.Value - totalAmount : null;
        BranchId = branchId;
    }

    public void SettleVariance() => VarianceSettled = true;
}
