/*
 * Computes and posts a period-end revenue cutoff. It nets revenue-account journal lines per
 * order/service reference up to a cutoff date and keeps the positive balances whose order service
 * is not in one of five excluded cancelled, not-done or performed states. Preview and export only
 * read that candidate set. Run posts four legs that move the total to unearned revenue on the
 * cutoff date and move it back the next day. Every path first passes the same settings gate and
 * rebuilds the candidates with the same query, so the three paths agree given the same settings
 * and ledger data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AbpEx.GeneralLedger;
using AbpEx.GeneralLedger.Account;
using AbpEx.GeneralLedger.Journal;
using FluentResults;
using Melteria.Ris.Enums;
using Melteria.Ris.OrderService;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using NPOI.XSSF.UserModel;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Settings;

namespace Melteria.Ris.Finance;

/// <summary>
/// The permission applies to every public method of the class, including the read-only preview and
/// export.
/// </summary>
[Authorize("GeneralLedger.PeriodManagement.RunRevenueCutoff")]
public class PeriodEndCutoffAppService : ApplicationService, IPeriodEndCutoffAppService
{
    private readonly IJournalAppService _journalAppService;
    private readonly IAccountAppService _accountAppService;
    private readonly ISettingProvider _settingProvider;
    private readonly IRepository<JournalEntity, Guid> _journalRepository;
    private readonly IRepository<OrderServiceEntity, Guid> _orderServiceRepository;

    public PeriodEndCutoffAppService(
        IJournalAppService journalAppService,
        IAccountAppService accountAppService,
        ISettingProvider settingProvider,
        IRepository<JournalEntity, Guid> journalRepository,
        IRepository<OrderServiceEntity, Guid> orderServiceRepository)
    {
        _journalAppService = journalAppService;
        _accountAppService = accountAppService;
        _settingProvider = settingProvider;
        _journalRepository = journalRepository;
        _orderServiceRepository = orderServiceRepository;
    }

    /// <summary>
    /// Read-only and never posts anything. A blocked gate still returns a successful result
    /// carrying Applicable false and the reason, with the count and total left at their defaults.
    /// </summary>
    public async Task<ResultDto<RevenueCutoffPreviewDto>> PreviewAsync(RevenueCutoffInput input)
    {
        try
        {
            // Any time of day is dropped. The candidate query takes RequestDate values up to the
            // end of the cutoff date.
            var cutoffEnd = input.CutoffDate.Date;
            var preview = new RevenueCutoffPreviewDto
            {
                CutoffDate = cutoffEnd,
                ReinstateDate = cutoffEnd.AddDays(1)
            };

            var (applicable, reason) = await CheckApplicableAsync();
            preview.Applicable = applicable;
            preview.Reason = reason;

            if (!applicable)
                return Result.Ok(preview).ToResultDto();

            var lines = await BuildCandidatesAsync(cutoffEnd);
            preview.LineCount = lines.Count;
            // Each candidate amount is already positive, so two lines of 120 and 80 give a
            // TotalToDefer of 200.
            preview.TotalToDefer = lines.Sum(l => l.Amount);

            return Result.Ok(preview).ToResultDto();
        }
        catch (Exception ex)
        {
            // Any exception, including a ledger root account that cannot be resolved, becomes a
            // failed result carrying only the exception message.
            return Result.Fail<RevenueCutoffPreviewDto>(ex.Message).ToResultDto();
        }
    }

    /// <summary>
    /// Server-side export of the cutoff candidate set. Always rebuilds from the candidate query
    /// rather than echoing client-supplied data.
    /// </summary>
    public async Task<IRemoteStreamContent> ExportCandidatesAsync(RevenueCutoffInput input)
    {
        // Unlike the preview and run paths, nothing here is caught, so settings, account or query
        // exceptions propagate to the caller.
        var cutoffEnd = input.CutoffDate.Date;
        var (applicable, _) = await CheckApplicableAsync();
        // When the gate blocks, the workbook still gets written with only its header row.
        var lines = applicable ? await BuildCandidatesAsync(cutoffEnd) : new List<RevenueCutoffLineDto>();

        using var workbook = new XSSFWorkbook();
        var sheet = workbook.CreateSheet("RevenueCutoff");
        var header = sheet.CreateRow(0);
        header.CreateCell(0).SetCellValue("Order");
        header.CreateCell(1).SetCellValue("Service");
        header.CreateCell(2).SetCellValue("Amount");

        for (var i = 0; i < lines.Count; i++)
        {
            // Row 0 holds the header, so candidate i goes to row i+1.
            var row = sheet.CreateRow(i + 1);
            row.CreateCell(0).SetCellValue(lines[i].OrderCode);
            row.CreateCell(1).SetCellValue(lines[i].ServiceName);
            // NPOI numeric cells take double, so the decimal amount is converted for display.
            row.CreateCell(2).SetCellValue((double)lines[i].Amount);
        }

        // The stream is not disposed here because RemoteStreamContent hands it on to the response.
        // Passing true to Write leaves it open after the workbook is disposed.
        var ms = new MemoryStream();
        workbook.Write(ms, true);
        // Writing leaves the position at the end, so it is rewound for the reader.
        ms.Position = 0;

        return new RemoteStreamContent(ms,
            $"revenue-cutoff-{cutoffEnd:yyyyMMdd}.xlsx",
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    /// <summary>
    /// The steps run in order: settings gate, duplicate check, candidate rebuild, then posting.
    /// When the total is zero nothing is posted and no marker is written, so a later run for the
    /// same date can still post.
    /// </summary>
    public async Task<ResultDto<RevenueCutoffResultDto>> RunAsync(RevenueCutoffInput input)
    {
        try
        {
            var cutoffEnd = input.CutoffDate.Date;
            var reinstate = cutoffEnd.AddDays(1);

            var (applicable, reason) = await CheckApplicableAsync();
            if (!applicable)
                return Result.Fail<RevenueCutoffResultDto>(reason ?? "Cutoff not applicable.").ToResultDto();

            // Idempotency guard: no cutoff marker on the cutoff date at all (regardless of
            // total). Matching on ReferenceId keeps unrelated manual entries posted that
            // date from blocking the cutoff.
            var stamp = cutoffEnd.ToString("yyyyMMdd");
            // All four legs share this reference, and the duplicate check below matches on it
            // together with the PeriodEndCutoff entry type.
            var cutoffRef = "revenue_cutoff_" + stamp;
            var existingQ = await _journalRepository.GetQueryableAsync();
            var alreadyPosted = await existingQ.AnyAsync(j =>
                j.EntryType == EntryTypeEnum.PeriodEndCutoff && j.ReferenceId == cutoffRef);

            if (alreadyPosted)
                return Result.Fail<RevenueCutoffResultDto>(
                    $"A period-end cutoff has already been posted for {cutoffEnd:yyyy-MM-dd}.").ToResultDto();

            var lines = await BuildCandidatesAsync(cutoffEnd);
            var total = lines.Sum(l => l.Amount);

            // Every candidate amount is above zero, so the total is positive exactly when at least
            // one line exists.
            if (total > 0)
            {
                // Resolving may create the root accounts if they do not exist yet, and throws if
                // that fails.
                var revenueId = await ResolveRootAsync("RevenueAccount");
                var unearnedId = await ResolveRootAsync("UnearnedRevenue");

                var notes = $"Period-end cutoff {cutoffEnd:yyyy-MM-dd} — defer unperformed revenue ({lines.Count} lines)";
                // With a total of 200, revenue is debited 200 and unearned credited 200 on the
                // cutoff date, then unearned is debited 200 and revenue credited 200 on the
                // reinstate date, so the two days net to zero.
                var legs = new List<CreateJournalDto>
                {
                    NewLeg(revenueId,  debit: total, credit: null,  date: cutoffEnd, referenceId: cutoffRef, notes: notes),
                    NewLeg(unearnedId, debit: null,  credit: total, date: cutoffEnd, referenceId: cutoffRef, notes: notes),
                    NewLeg(unearnedId, debit: total, credit: null,  date: reinstate, referenceId: cutoffRef, notes: $"Period-end cutoff {cutoffEnd:yyyy-MM-dd} — reinstate next period"),
                    NewLeg(revenueId,  debit: null,  credit: total, date: reinstate, referenceId: cutoffRef, notes: $"Period-end cutoff {cutoffEnd:yyyy-MM-dd} — reinstate next period")
                };

                var post = await _journalAppService.CreateAsync(legs);
                // The first error message is reported if one exists, otherwise a generic message.
                if (!post.IsSuccess)
                    return Result.Fail<RevenueCutoffResultDto>(
                        post.Errors?.FirstOrDefault()?.Message ?? "Failed to post cutoff journals.").ToResultDto();
            }

            return Result.Ok(new RevenueCutoffResultDto
            {
                CutoffDate = cutoffEnd,
                ReinstateDate = reinstate,
                LinesDeferred = lines.Count,
                TotalDeferred = total
            }).ToResultDto();
        }
        catch (Exception ex)
        {
            return Result.Fail<RevenueCutoffResultDto>(ex.Message).ToResultDto();
        }
    }

    /// <summary>
    /// Eligibility gate shared by Preview and Run: mode must not be Deferral, and the on/off toggle must allow it.
    /// </summary>
    private async Task<(bool Applicable, string? Reason)> CheckApplicableAsync()
    {
        // A missing mode setting returns null, which does not equal Deferral, so the gate
        // continues.
        var mode = await _settingProvider.GetOrNullAsync("GeneralLedger.RevenueRecognitionMode");
        if (string.Equals(mode, "Deferral", StringComparison.OrdinalIgnoreCase))
            return (false, "Revenue recognition is in Deferral mode — per-order deferral already applies, so the period-end cutoff is not needed.");

        var enabledRaw = await _settingProvider.GetOrNullAsync("GeneralLedger.PeriodEndCutoffEnabled");
        // Only a case-insensitive "false" disables the cutoff. Null or any other value, such as
        // "0", leaves it enabled.
        if (string.Equals(enabledRaw, "false", StringComparison.OrdinalIgnoreCase))
            return (false, "Period-end cutoff is disabled (GeneralLedger.PeriodEndCutoffEnabled = false).");

        return (true, null);
    }

    /// <summary>
    /// Candidate set = net revenue-account balance (credit minus debit) per order/service reference,
    /// up to the cutoff date and excluding earlier cutoff entries, kept only where the net is &gt; 0
    /// and an automated credit exists, then joined to the live OrderService for order code and
    /// service name.
    /// </summary>
    private async Task<List<RevenueCutoffLineDto>> BuildCandidatesAsync(DateTime cutoffEnd)
    {
        // 1+2. Resolve the revenue account and pull all cutoff-eligible journals, then net them per reference.
        var revenueId = await ResolveRootAsync("RevenueAccount");
        // Candidate journals end before midnight after the cutoff date, so every time of day on
        // that date is included. Earlier cutoff legs are left out so their deferrals and
        // reinstatements do not distort the nets.
        var journalQueryable = await _journalRepository.GetQueryableAsync();
        var netRows = await journalQueryable
            .Where(j => j.AccountId == revenueId
                && j.RequestDate < cutoffEnd.AddDays(1)
                && j.EntryType != EntryTypeEnum.PeriodEndCutoff)
            .Select(j => new { j.ReferenceId, j.OrderId, j.Debit, j.Credit, j.EntryType })
            .ToListAsync();

        // Grouping runs in memory. A reference with an automated credit of 150 and a debit of 50
        // nets 100 and is kept. A reference with only manual credits, or with a null reference, is
        // dropped. GroupBy keys are distinct, so ToDictionary cannot meet a duplicate key.
        var netByRef = netRows.GroupBy(x => x.ReferenceId)
            .Where(g => g.Key != null
                && g.Sum(x => x.Credit) - g.Sum(x => x.Debit) > 0
                && g.Any(x => x.EntryType == EntryTypeEnum.Automated && x.Credit > 0))
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Credit) - g.Sum(x => x.Debit));

        if (netByRef.Count == 0)
            return new List<RevenueCutoffLineDto>();

        // Only orders behind a kept reference are looked up, and each order id appears once.
        var orderIds = netRows.Where(x => x.OrderId != null && x.ReferenceId != null && netByRef.ContainsKey(x.ReferenceId))
            .Select(x => x.OrderId!.Value).Distinct().ToList();

        // 3. Join to OrderService for order code, service name, and to exclude terminal and
        // performed states (their revenue is earned, not deferred).
        //
        // Batch into chunks of 1000 to stay well under SQL Server's 2100 parameter limit
        // while still using the translatable Contains filter.
        var orderServiceQueryable = await _orderServiceRepository.GetQueryableAsync();
        var candidates = new List<RevenueCutoffLineDto>();

        foreach (var batch in orderIds.Chunk(1000).Select(c => c.ToList()))
        {
            // The status exclusions run in the database, so excluded services never reach the
            // matching step below.
            var services = await orderServiceQueryable.Where(os => batch.Contains(os.Order.OrderId)
                    && os.OrderServiceStatus != OrderServiceStatusEnum.BUDGET_CANCELLED
                    && os.OrderServiceStatus != OrderServiceStatusEnum.ServiceCancelled
                    && os.OrderServiceStatus != OrderServiceStatusEnum.NOT_DONE
                    && os.OrderServiceStatus != OrderServiceStatusEnum.Performed
                    && os.OrderServiceStatus != OrderServiceStatusEnum.Reported)
                .Select(os => new
                {
                    os.Order.OrderId,
                    os.ServiceId,
                    os.Order.OrderCode,
                    os.ServiceName
                })
                .ToListAsync();

            foreach (var s in services)
            {
                // This key must match the journal ReferenceId format. A service without a kept net
                // is skipped, and a kept net whose service was filtered out or is missing gives no
                // line.
                var refId = $"{s.OrderId}_{s.ServiceId}";
                if (!netByRef.TryGetValue(refId, out var net))
                    continue;

                candidates.Add(new RevenueCutoffLineDto
                {
                    ReferenceId = refId,
                    OrderCode = s.OrderCode,
                    ServiceName = s.ServiceName,
                    Amount = net
                });
            }
        }

        // Lines come in batch and query order with no sorting, and the export writes them in this
        // order.
        return candidates;
    }

    /// <summary>
    /// The same identifier is passed for all three arguments. A failed result or null value throws
    /// EntityNotFoundException, which the preview and run paths turn into a failed result.
    /// </summary>
    private async Task<Guid> ResolveRootAsync(string identifier)
    {
        var result = await _accountAppService.GetOrCreateByIdentifierAsync(identifier, identifier, identifier);
        if (!result.IsSuccess || result.Value == null)
            throw new EntityNotFoundException($"Ledger root account not found: {identifier}");
        return result.Value.Id;
    }

    /// <summary>
    /// Every leg is tagged PeriodEndCutoff and Posted, with a fixed TransactionType and
    /// ExchangeRate. The tag is what the duplicate check and the candidate exclusion both rely on.
    /// </summary>
    private static CreateJournalDto NewLeg(Guid accountId, decimal? debit, decimal? credit, DateTime date,
        string referenceId, string notes) =>
        new()
        {
            AccountId = accountId,
            RequestDate = date,
            Debit = debit,
            Credit = credit,
            Notes = notes,
            ReferenceId = referenceId,
            ExchangeRate = 0,
            TransactionType = TransactionTypeEnum.Debit,
            EntryType = EntryTypeEnum.PeriodEndCutoff,
            Status = JournalStatusEnum.Posted
        };
}
