/*
 * Lists patient refund accounts and records refunds. Listing gets a filtered account query from
 * AccountManager, counts it, then sorts and pages it and maps each AccountEntity to a
 * PatientRefundDto. A refund runs in two steps within the current unit of work: ledger journal
 * entries are created against the caller's active shift, then a refund-reason record is stored for
 * the patient behind the account. If either step fails, the unit of work is rolled back and the
 * errors are returned. Services needed only for refunds are resolved lazily rather than injected.
 */
namespace Melteria.Ris.PatientRefund;

using AbpEx.GeneralLedger.Account;
using FluentResults;
using Melteria.Ris.Args.PatientRefund;
using Melteria.Ris.UserShift;
using Melteria.Ris.Order;
using Melteria.Ris.RefundReasons;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

/// <summary>
/// Every method here requires the Ris.PatientRefund permission.
/// </summary>
[Authorize("Ris.PatientRefund")]
public class PatientRefundAppService : ApplicationService, IPatientRefundAppService
{
    private readonly AccountManager _accountManager;
    private readonly IPatientRefundReasonManager RefundReasonManager;
    private readonly IOrderManager _orderManager;

    public PatientRefundAppService( IOrderManager orderManager, IPatientRefundReasonManager refundReasonManager, AccountManager accountManager)
    {
        _accountManager = accountManager;
        RefundReasonManager = refundReasonManager;
        _orderManager = orderManager;
    }

    public async Task<ResultDto<PagedResultDto<PatientRefundDto>>> GetListAsync(PatientRefundGetListDto input)
    {
        var accountResult = await _accountManager.CreatePatientRefundAccountFilteredQuery(input.PatientId, input.PatientCode);
        // The query is filtered by patient id and code inside AccountManager, and its Value is
        // used without checking the result.
        var filteredQuery = accountResult.Value!;

        // The count runs before sorting and paging, so TotalCount covers all matching accounts.
        int totalCount = await AsyncExecuter.CountAsync(filteredQuery);


        // Apply pagination + sorting
        filteredQuery = filteredQuery.ApplySorting(input.Sorting);
        filteredQuery = filteredQuery.ApplyPaging(input.SkipCount, input.MaxResultCount);

        var entities = await AsyncExecuter.ToListAsync(filteredQuery);

        var dtoItems = new PagedResultDto<PatientRefundDto>
        {
            TotalCount = totalCount,
            Items = entities.Select(x => x.ToPatientRefundDto()).ToList()
        };

        return Result.Ok(dtoItems).ToResultDto();
    }

    // to save the refund transactions between the patiet and our custome
    public async Task<ResultDto> RefundAsync(Guid accountId, decimal amount, Guid reasonId, string reason, string comment)
    {
        // step 1 : get the current shift
        var userShiftId = (await LazyServiceProvider.LazyGetRequiredService<UserShiftManager>().EnsureActiveShiftAsync(CurrentUser.Id.Value)).Id;

        // The refund is tied to the current user's active shift; CurrentUser.Id.Value needs a
        // signed-in user. On failure the unit of work is rolled back before the ledger errors are
        // returned.
        var result = await LazyServiceProvider.LazyGetRequiredService<OrderLedgerAppService>()
                    .CreateRefundedJournalEntriesAsync(accountId, amount, userShiftId, reasonId, reason, comment);
        if (result.IsFailed)
        {
            await UnitOfWorkManager.Current.RollbackAsync();
            return Result.Fail(result.Errors).ToResultDto();
        }

        // this method is to impact the account ledger, which will impact the patient balance. 

        // step2 : insert the reasons  

        var patientId = await GetPatientId(accountId); // get the patient Id
        // The patient id is parsed from the account's Identifier in GetPatientId, and the name is
        // then looked up through the order manager.
        var patientName = await _orderManager.GetPatientNameAsync(patientId); // get patient 

        // The amount, reason and comment given to RefundAsync go into the reason record; the id
        // generated here is not the one stored, because CreateRefundAsync makes its own.
        var reasons = new PatientRefundReasonDto(GuidGenerator.Create(), patientId, patientName, reasonId, reason, comment, amount);

        var reasonResult = await CreateRefundAsync(reasons);

        // this method is to insert the reasons, with a single entity. 
        if (reasonResult.IsFailed)
        {
            // Rolling back here also discards the journal entries from step one, since both steps
            // write within the same unit of work.
            await UnitOfWorkManager.Current.RollbackAsync();
            return Result.Fail(reasonResult.Errors).ToResultDto();
        }
        return Result.Ok().ToResultDto();



    }

    // get the patient id based on the account Id
    private async Task<Guid> GetPatientId(Guid accountId)
    {

        var account = await LazyServiceProvider.LazyGetRequiredService<IAccountAppService>().GetAsync(accountId);

        // Guid.Parse throws a FormatException when Identifier is not a Guid, and nothing here
        // catches it, so it leaves RefundAsync as an exception.
        return Guid.Parse(account.Value.Identifier);

    }


    // used to impact BL_RIS_PATIENTS_DEPOSITS_REASONS
    public async Task<ResultDto<PatientRefundReasonDto>> CreateRefundAsync(PatientRefundReasonDto input)
    {

        // input.Id is not used; every stored reason gets a fresh Guid.NewGuid().
        var args = new CreateReasonsArgs
        {
            Id = Guid.NewGuid(),
            PatientId = input.PatientId,
            PatientName = input.PatientName,
            ReasonId = input.ReasonId,
            Reason = input.Reason,
            Comment = input.Comment,
            Amount = input.Amount
        };

        var entity = PatientRefundReasonsEntity.Create(args);

        var createResult = await RefundReasonManager.CreateAsync(entity);

        if (createResult.IsFailed)

            return Result.Fail<PatientRefundReasonDto>(createResult.Errors).ToResultDto();

        // This line is reached only after the failure check, so ValueOrDefault holds the created
        // entity; the mapper throws on null.
        return Result.Ok(createResult.ValueOrDefault.ToRefundReasonDto()).ToResultDto();

    }


}
