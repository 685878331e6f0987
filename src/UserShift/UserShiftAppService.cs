/*
 * Exposes receptionist shift operations: listing and closing shifts, settling and listing cash
 * variances, and reading a user's balance. Shift changes go through UserShiftManager. Balances and
 * names come from IAccountAppService under the "ReceptionistAccount" usage. Journal postings go to
 * OrderLedgerAppService. Both services are resolved lazily per call. Every method turns a failed
 * step into a failed ResultDto instead of throwing. Closing and settling pair a shift change with
 * a posting in opposite orders: EndShiftAsync changes the shift first and rolls back if the
 * posting fails, while SettleShiftVarianceAsync posts first.
 */
using Melteria.Ris.Localization;
using Melteria.Shared.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melteria.Ris.Order;
using Melteria.Ris.Enums;
using AbpEx.GeneralLedger.Account;
using AbpExt.BranchAuthority.Abstractions;
using FluentResults;
using Microsoft.Extensions.Localization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Ris.UserShift
{
    public class UserShiftAppService : RisAppService<UserShiftGetListDto, UserShiftDto>, IUserShiftAppService
    {
        private readonly UserShiftManager _userShiftManager;

        public UserShiftAppService(UserShiftManager userShiftManager, IStringLocalizer<RisResource> localizer) : base(localizer)
        {
            _userShiftManager = userShiftManager;
        }

        /// <summary>
        /// Filters by user and date range, then counts before sorting and paging, so TotalCount
        /// covers all matches. With 45 matching shifts, SkipCount 20 and MaxResultCount 10, Items
        /// holds shifts 21 to 30 and TotalCount is 45.
        /// </summary>
        public override async Task<ResultDto<PagedResultDto<UserShiftDto>>> GetListAsync(
            UserShiftGetListDto input)
        {
            var queryResult = await _userShiftManager.CreateFilteredQuery(input.UserId, input.DateFrom, input.DateTo);
            var query = queryResult.Value;

            var totalCount = await AsyncExecuter.CountAsync(query);

            query = query.ApplySorting(input.Sorting).ApplyPaging(input.SkipCount, input.MaxResultCount);

            var entities = await AsyncExecuter.ToListAsync(query);

            var dtos = new PagedResultDto<UserShiftDto>
            {
                Items = entities.Select(x => x.ToUserShiftDto()).ToList(),
                TotalCount = totalCount
            };

            return Result.Ok(dtos).ToResultDto();
        }

        public async Task<ResultDto<UserShiftDto>> EndShiftAsync(Guid userShiftId, decimal? countedAmount = null)
        {
            var userShiftResult = await _userShiftManager.GetAsync(userShiftId);
            if (userShiftResult.IsFailed)
                return Result.Fail<UserShiftDto>(userShiftResult.Errors).ToResultDto();

            // The receptionist's account is keyed by the shift owner's UserId as a string. Its
            // Balance is the amount handed to both the manager and the journal posting, so a
            // balance of 500 closes the shift with 500 and posts 500.
            var accountResult = await LazyServiceProvider.LazyGetService<IAccountAppService>().GetOrCreateByIdentifierAsync(userShiftResult.Value.UserId.ToString(), usage: "ReceptionistAccount");

            if (accountResult.IsFailed)
                return Result.Fail<UserShiftDto>(accountResult.Errors).ToResultDto();

            var branch = LazyServiceProvider.LazyGetRequiredService<ICurrentAuthorityBranch>();
            // Fails when no authority branch with an Id is available, before the shift is touched.
            if (branch == null || !branch.Id.HasValue)
                return Result.Fail<UserShiftDto>("Failed to get branch").ToResultDto();

            // branchId is passed as null and the current authority branch goes in as
            // authorityBranchId. countedAmount stays null when the caller gave no count.
            var result = await _userShiftManager.EndShiftAsync(userShiftResult.Value, accountResult.Value.Balance, branchId: null, countedAmount: countedAmount, authorityBranchId: branch.Id.Value);
            if (result.IsFailed)
                return Result.Fail<UserShiftDto>(result.Errors).ToResultDto();

            var journalCreatedResult = await LazyServiceProvider.LazyGetRequiredService<OrderLedgerAppService>().CreateBranchJournalEntries(
                    userId: userShiftResult.Value.UserId,
                    userName: accountResult.Value.EnglishName,
                    branchId: branch.Id.Value,
                    branchName: branch.Name,
                    userShiftId: userShiftId,
                    amount: accountResult.Value.Balance
                );
            if (journalCreatedResult.IsFailed)
            {
                // Rolling back the current unit of work discards this request's uncommitted
                // changes, including any made in it by the EndShiftAsync call above.
                await UnitOfWorkManager.Current.RollbackAsync();
                return Result.Fail<UserShiftDto>(journalCreatedResult.Errors).ToResultDto();
            }

            return Result.Ok(result.Value.ToUserShiftDto()).ToResultDto();
        }

        /// <summary>
        /// Post the variance for a previously closed shift. Calls OrderLedgerAppService.CreateVarianceSettlementJournalEntries
        /// FIRST; only after the JE post succeeds does it mark the shift as VarianceSettled=true. If the JE post fails the
        /// shift stays unsettled and the manager can retry.
        /// </summary>
        public async Task<ResultDto<UserShiftDto>> SettleShiftVarianceAsync(Guid userShiftId)
        {
            var userShiftResult = await _userShiftManager.GetAsync(userShiftId);
            if (userShiftResult.IsFailed)
                return Result.Fail<UserShiftDto>(userShiftResult.Errors).ToResultDto();

            var shift = userShiftResult.Value;

            // Checks run in order and the first failure is returned. The shift must be Closed,
            // have a non-null, non-zero VarianceAmount, not already be settled, and have a
            // BranchId. A closed shift with VarianceAmount 0 fails with NothingToSettle.
            if (shift.Status != ShiftStatusEnum.Closed)
                return Result.Fail<UserShiftDto>(Localizer["ShiftVariance:NotClosed"]).ToResultDto();

            if (!shift.VarianceAmount.HasValue || shift.VarianceAmount.Value == 0m)
                return Result.Fail<UserShiftDto>(Localizer["ShiftVariance:NothingToSettle"]).ToResultDto();

            if (shift.VarianceSettled)
                return Result.Fail<UserShiftDto>(Localizer["ShiftVariance:AlreadySettled"]).ToResultDto();

            if (!shift.BranchId.HasValue)
                return Result.Fail<UserShiftDto>(Localizer["ShiftVariance:NoBranch"]).ToResultDto();

            // Approver must not be the receptionist whose shift this is.
            var currentUserId = CurrentUser.Id;
            // When no user is signed in, CurrentUser.Id is null and this check is skipped.
            if (currentUserId.HasValue && currentUserId.Value == shift.UserId)
                return Result.Fail<UserShiftDto>(Localizer["ShiftVariance:CannotSettleOwn"]).ToResultDto();

            var orderLedger = LazyServiceProvider.LazyGetRequiredService<OrderLedgerAppService>();
            var postResult = await orderLedger.CreateVarianceSettlementJournalEntries(
                branchId: shift.BranchId.Value,
                varianceAmount: shift.VarianceAmount.Value,
                userShiftId: shift.Id);

            // A failed posting returns before SettleVarianceAsync runs, so VarianceSettled stays
            // false and the call can be repeated.
            if (postResult.IsFailed)
                return Result.Fail<UserShiftDto>(postResult.Errors).ToResultDto();

            var settleResult = await _userShiftManager.SettleVarianceAsync(shift);
            if (settleResult.IsFailed)
                return Result.Fail<UserShiftDto>(settleResult.Errors).ToResultDto();

            return Result.Ok(settleResult.Value.ToUserShiftDto()).ToResultDto();
        }

        /// <summary>
        /// List closed shifts with a non-zero variance that have NOT yet been settled — the
        /// approver's to-do list.
        /// </summary>
        public async Task<ResultDto<PagedResultDto<ShiftVarianceDto>>> GetUnsettledVariancesAsync(UserShiftGetListDto input)
        {
            // Sorting, UserId and the date range in input are not applied here; only SkipCount and
            // MaxResultCount are used.
            var queryResult = await _userShiftManager.GetQueryableAsync();
            var query = queryResult.Value;

            // Status == Closed AND VarianceAmount is not 0 AND VarianceSettled is false.
            query = query.Where(x =>
                x.Status == ShiftStatusEnum.Closed
                && x.VarianceAmount != null
                && x.VarianceAmount != 0m
                && !x.VarianceSettled);

            // Counted before paging, so TotalCount is the number of all unsettled variances, not
            // the page size.
            var totalCount = await AsyncExecuter.CountAsync(query);

            query = query.ApplyPaging(input.SkipCount, input.MaxResultCount);

            var entities = await AsyncExecuter.ToListAsync(query);

            // Resolve receptionist names — best-effort via the user account app service.
            var accountAppService = LazyServiceProvider.LazyGetService<IAccountAppService>();
            var dtos = new List<ShiftVarianceDto>();
            foreach (var e in entities)
            {
                string displayName = e.UserId.ToString();
                // One account lookup runs per shift on the page, in sequence. A failed lookup, a
                // missing value or a blank EnglishName keeps the UserId string as the display
                // name.
                var nameResult = await accountAppService.GetOrCreateByIdentifierAsync(e.UserId.ToString(), usage: "ReceptionistAccount");
                if (!nameResult.IsFailed && nameResult.Value != null && !string.IsNullOrWhiteSpace(nameResult.Value.EnglishName))
                {
                    displayName = nameResult.Value.EnglishName;
                }
                dtos.Add(new ShiftVarianceDto(
                    Id: e.Id,
                    UserId: e.UserId,
                    UserName: displayName,
                    EndTime: e.EndTime,
                    TotalAmount: e.TotalAmount,
                    CountedAmount: e.CountedAmount,
                    VarianceAmount: e.VarianceAmount));
            }

            var page = new PagedResultDto<ShiftVarianceDto>
            {
                Items = dtos,
                TotalCount = totalCount
            };

            return Result.Ok(page).ToResultDto();
        }

        /// <summary>
        /// userName, when given, is passed for both name arguments of the account lookup.
        /// </summary>
        public async Task<ResultDto<decimal>> GetUserBalanceAsync(Guid userId, string? userName = null)
        {
            var result = await LazyServiceProvider.LazyGetService<IAccountAppService>()
                .GetOrCreateByIdentifierAsync(userId.ToString(), userName, userName, usage: "ReceptionistAccount");

            // A failed lookup is reported as a successful balance of 0, so callers cannot tell a
            // failure from an empty balance.
            if (result.IsFailed)
                return Result.Ok(0m).ToResultDto();

            var balance = result.Value.Balance;

            return Result.Ok(balance).ToResultDto();
        }
    }
}
