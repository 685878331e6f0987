/*
 * Opens, looks up, filters, closes and settles user shifts over a single repository. Most methods
 * return FluentResults results and fail with a message when a shift is missing, when a close is
 * repeated, or when a variance is settled twice. EnsureActiveShiftAsync instead always returns a
 * shift, inserting one when the user has none open. Writes are saved at once, and times come from
 * ABP's Clock.
 */
using FluentResults;
using Melteria.Ris.Enums;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Melteria.Ris.UserShift;

public class UserShiftManager : DomainService
{
    private readonly IRepository<UserShiftEntity, Guid> _userShiftRepository;

    public UserShiftManager(IRepository<UserShiftEntity, Guid> userShiftRepository)
    {
        _userShiftRepository = userShiftRepository;
    }

    /// <summary>
    /// The user's open shift; one is opened when the user has none.
    /// </summary>
    public async Task<UserShiftEntity> EnsureActiveShiftAsync(Guid userId)
    {
        // ABP's predicate FindAsync expects at most one match, so two open shifts for the same
        // user make this throw; the index on UserId and Status serves this lookup.
        var shift = await _userShiftRepository.FindAsync(x => x.UserId == userId && x.Status == ShiftStatusEnum.Open);
        if (shift != null)
        {
            return shift;
        }

        // Passing true saves at once, so the returned shift is already persisted; it starts at
        // Clock.Now.
        return await _userShiftRepository.InsertAsync(new UserShiftEntity(GuidGenerator.Create(), userId, Clock.Now), true);
    }

    public async Task<Result<UserShiftEntity>> GetAsync(Guid id)
    {
        var shift = await _userShiftRepository.FindAsync(id);
        return shift == null ? Result.Fail<UserShiftEntity>($"User shift {id} not found.") : Result.Ok(shift);
    }

    public async Task<Result<IQueryable<UserShiftEntity>>> GetQueryableAsync() =>
        Result.Ok(await _userShiftRepository.GetQueryableAsync());

    /// <summary>
    /// Shifts of the user (all users when null) that started within the dates, both ends included.
    /// </summary>
    public async Task<Result<IQueryable<UserShiftEntity>>> CreateFilteredQuery(Guid? userId, DateTime? dateFrom, DateTime? dateTo)
    {
        var query = await _userShiftRepository.GetQueryableAsync();
        if (userId.HasValue)
        {
            query = query.Where(x => x.UserId == userId.Value);
        }
        if (dateFrom.HasValue)
        {
            // Both bounds work in whole days: a dateFrom of day D at 14:00 becomes D at 00:00, and
            // a dateTo of day E becomes the exclusive bound E+1 at 00:00, so shifts that start at
            // any time on day E are kept.
            query = query.Where(x => x.StartTime >= dateFrom.Value.Date);
        }
        if (dateTo.HasValue)
        {
            var end = dateTo.Value.Date.AddDays(1);
            query = query.Where(x => x.StartTime < end);
        }
        return Result.Ok(query);
    }

    /// <summary>
    /// Closes an open shift at the user's ledger balance; the branch is the one given, else the
    /// user's authority branch.
    /// </summary>
    public async Task<Result<UserShiftEntity>> EndShiftAsync(UserShiftEntity shift, decimal balance, Guid? branchId, decimal? countedAmount, Guid authorityBranchId)
    {
        // Only an open shift can be ended; the balance and counted amount go to End unchanged.
        if (shift.Status != ShiftStatusEnum.Open)
        {
            return Result.Fail<UserShiftEntity>("The shift is already closed.");
        }

        shift.End(Clock.Now, balance, countedAmount, branchId ?? authorityBranchId);
        return Result.Ok(await _userShiftRepository.UpdateAsync(shift, true));
    }

    public async Task<Result<UserShiftEntity>> SettleVarianceAsync(UserShiftEntity shift)
    {
        // Guards against settling twice; SettleVariance runs only while the flag is false.
        if (shift.VarianceSettled)
        {
            return Result.Fail<UserShiftEntity>("The shift variance is already settled.");
        }

        shift.SettleVariance();
        return Result.Ok(await _userShiftRepository.UpdateAsync(shift, true));
    }
}
