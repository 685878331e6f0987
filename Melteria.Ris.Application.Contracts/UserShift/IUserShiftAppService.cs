/*
 * Shift contract: list shifts, end one with an optional counted amount, settle its variance, list
 * unsettled variances and read a user's balance, all wrapped in ResultDto.
 */
using Melteria.Ris.Enums;
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Melteria.Ris.UserShift;

public interface IUserShiftAppService : IApplicationService
{
    Task<ResultDto<PagedResultDto<UserShiftDto>>> GetListAsync(UserShiftGetListDto input);

    Task<ResultDto<UserShiftDto>> EndShiftAsync(Guid userShiftId, decimal? countedAmount = null);

    Task<ResultDto<UserShiftDto>> SettleShiftVarianceAsync(Guid userShiftId);

    /// <summary>
    /// Reuses the shift list filter but returns variance rows that name the user.
    /// </summary>
    Task<ResultDto<PagedResultDto<ShiftVarianceDto>>> GetUnsettledVariancesAsync(UserShiftGetListDto input);

    Task<ResultDto<decimal>> GetUserBalanceAsync(Guid userId, string userName = null);
}

/// <summary>
/// EndTime and the three amounts are nullable; Status tells Open from Closed.
/// </summary>
public record UserShiftDto(Guid Id, DateTime StartTime, DateTime? EndTime, ShiftStatusEnum Status,
    decimal? TotalAmount, decimal? CountedAmount, decimal? VarianceAmount);

public record ShiftVarianceDto(Guid Id, Guid UserId, string UserName, DateTime? EndTime,
    decimal? TotalAmount, decimal? CountedAmount, decimal? VarianceAmount);

public class UserShiftGetListDto : PagedAndSortedResultRequestDto
{
    public Guid? UserId { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
}
