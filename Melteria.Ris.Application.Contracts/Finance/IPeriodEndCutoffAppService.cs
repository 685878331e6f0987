/*
 * Preview, export and run all take the same RevenueCutoffInput, so the cutoff date is the only
 * input to every step. Preview reports whether a cutoff applies and why, with a line count and
 * total; export streams the candidate lines as a file; run returns how many lines and how much
 * were deferred.
 */
using Melteria.Shared.Common;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;

namespace Melteria.Ris.Finance;

/// <summary>
/// Defers, at a period's end, the revenue recognized for services not yet performed, and
/// reinstates it the next day.
/// </summary>
public interface IPeriodEndCutoffAppService : IApplicationService
{
    Task<ResultDto<RevenueCutoffPreviewDto>> PreviewAsync(RevenueCutoffInput input);

    Task<IRemoteStreamContent> ExportCandidatesAsync(RevenueCutoffInput input);

    Task<ResultDto<RevenueCutoffResultDto>> RunAsync(RevenueCutoffInput input);
}

public class RevenueCutoffInput
{
    /// <summary>
    /// DateTime carries a time part as well; the contract does not strip it.
    /// </summary>
    public DateTime CutoffDate { get; set; }
}

public class RevenueCutoffPreviewDto
{
    public DateTime CutoffDate { get; set; }
    public DateTime ReinstateDate { get; set; }
    public bool Applicable { get; set; }
    public string Reason { get; set; }
    public int LineCount { get; set; }
    public decimal TotalToDefer { get; set; }
}

public class RevenueCutoffResultDto
{
    public DateTime CutoffDate { get; set; }
    public DateTime ReinstateDate { get; set; }
    public int LinesDeferred { get; set; }
    public decimal TotalDeferred { get; set; }
}

public class RevenueCutoffLineDto
{
    public string ReferenceId { get; set; }
    public string OrderCode { get; set; }
    public string ServiceName { get; set; }
    public decimal Amount { get; set; }
}
