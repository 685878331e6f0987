// Stand-in for the journals of the maker's general ledger module (AbpEx.GeneralLedger.Journal):
// double-entry legs posted together as one balanced entry, listed by filter, and changed in
// status entry by entry; every change recomputes the balances of the accounts it touches.
using System.Linq.Dynamic.Core;
using AbpEx.GeneralLedger.Account;
using FluentResults;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;

namespace AbpEx.GeneralLedger.Journal
{
    public class JournalEntity : CreationAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public Guid? TenantId { get; set; }

        /// <summary>The legs posted together in one call share this id and balance among themselves.</summary>
        public Guid EntryId { get; set; }
        public Guid AccountId { get; set; }
        public DateTime RequestDate { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public decimal ExchangeRate { get; set; }
        public string ReferenceId { get; set; }
        public Guid? OrderId { get; set; }
        public Guid? UserShiftId { get; set; }
        public EntryTypeEnum EntryType { get; set; }
        public TransactionTypeEnum TransactionType { get; set; }
        public JournalStatusEnum Status { get; set; }
        public string Notes { get; set; }

        public JournalEntity()
        {
        }

        public JournalEntity(Guid id, Guid? tenantId, Guid entryId, CreateJournalDto leg) : base(id)
        {
            TenantId = tenantId;
            EntryId = entryId;
            AccountId = leg.AccountId;
            RequestDate = leg.RequestDate;
            Debit = leg.Debit ?? 0m;
            Credit = leg.Credit ?? 0m;
            ExchangeRate = leg.ExchangeRate;
            ReferenceId = leg.ReferenceId;
            OrderId = leg.OrderId;
            UserShiftId = leg.UserShiftId;
            EntryType = leg.EntryType;
            TransactionType = leg.TransactionType;
            Status = leg.Status;
            Notes = leg.Notes;
        }
    }

    public class CreateJournalDto
    {
        public Guid AccountId { get; set; }
        public DateTime RequestDate { get; set; }
        public decimal? Debit { get; set; }
        public decimal? Credit { get; set; }
        public decimal ExchangeRate { get; set; }
        public string ReferenceId { get; set; }
        public Guid? OrderId { get; set; }
        public Guid? UserShiftId { get; set; }
        public EntryTypeEnum EntryType { get; set; }
        public TransactionTypeEnum TransactionType { get; set; }
        public JournalStatusEnum Status { get; set; }
        public string Notes { get; set; }
    }

    public class JournalDto
    {
        public Guid Id { get; set; }
        public Guid EntryId { get; set; }
        public Guid AccountId { get; set; }
        public DateTime RequestDate { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public decimal ExchangeRate { get; set; }
        public string ReferenceId { get; set; }
        public Guid? OrderId { get; set; }
        public Guid? UserShiftId { get; set; }
        public EntryTypeEnum EntryType { get; set; }
        public TransactionTypeEnum TransactionType { get; set; }
        public JournalStatusEnum Status { get; set; }
        public string Notes { get; set; }
        public DateTime CreationTime { get; set; }
        public Guid? CreatorId { get; set; }
    }

    public class JournalFilterDto
    {
        /// <summary>Journals on the account whose identifier is this patient's id.</summary>
        public Guid? PatientId { get; set; }
        public Guid? AccountId { get; set; }
        /// <summary>Journals whose reference contains this text.</summary>
        public string ReferenceId { get; set; }
        /// <summary>Bounds of the leg's amount (its debit or its credit).</summary>
        public decimal? AmountMin { get; set; }
        public decimal? AmountMax { get; set; }
        public Guid? CreateById { get; set; }
        public Guid? OrderId { get; set; }
        public JournalStatusEnum? Status { get; set; }
        public TransactionTypeEnum? TransactionType { get; set; }
        public EntryTypeEnum? EntryType { get; set; }
    }

    public static class JournalMapper
    {
        public static JournalDto ToJournalDto(this JournalEntity source) => new()
        {
            Id = source.Id,
            EntryId = source.EntryId,
            AccountId = source.AccountId,
            RequestDate = source.RequestDate,
            Debit = source.Debit,
            Credit = source.Credit,
            ExchangeRate = source.ExchangeRate,
            ReferenceId = source.ReferenceId,
            OrderId = source.OrderId,
            UserShiftId = source.UserShiftId,
            EntryType = source.EntryType,
            TransactionType = source.TransactionType,
            Status = source.Status,
            Notes = source.Notes,
            CreationTime = source.CreationTime,
            CreatorId = source.CreatorId
        };
    }

    public interface IJournalAppService : IApplicationService
    {
        Task<Result<List<JournalDto>>> CreateAsync(List<CreateJournalDto> input);

        Task<Result<List<JournalDto>>> ChangeStatusAsync(List<Guid> ids, JournalStatusEnum status);

        Task<Result<PagedResultDto<JournalDto>>> GetListAsync(JournalFilterDto filter, PagedAndSortedResultRequestDto input);
    }

    public class JournalAppService : ApplicationService, IJournalAppService
    {
        private readonly IRepository<JournalEntity, Guid> _journalRepository;
        private readonly IRepository<AccountEntity, Guid> _accountRepository;
        private readonly AccountManager _accountManager;

        public JournalAppService(IRepository<JournalEntity, Guid> journalRepository,
            IRepository<AccountEntity, Guid> accountRepository,
            AccountManager accountManager)
        {
            _journalRepository = journalRepository;
            _accountRepository = accountRepository;
            _accountManager = accountManager;
        }

        /// <summary>
        /// Posts the legs as one entry. The set is refused when a leg names no account or an
        /// unknown one, or when its debits and credits differ by a cent or more.
        /// </summary>
        public virtual async Task<Result<List<JournalDto>>> CreateAsync(List<CreateJournalDto> input)
        {
            if (input == null || input.Count == 0)
            {
                return Result.Ok(new List<JournalDto>());
            }
            if (input.Any(x => x.AccountId == Guid.Empty))
            {
                return Result.Fail<List<JournalDto>>("Every journal leg needs an account.");
            }

            var debits = input.Sum(x => x.Debit ?? 0m);
            var credits = input.Sum(x => x.Credit ?? 0m);
            if (Math.Round(debits - credits, 2) != 0m)
            {
                return Result.Fail<List<JournalDto>>($"Unbalanced journal entry: debits {debits} and credits {credits} differ.");
            }

            var accountIds = input.Select(x => x.AccountId).Distinct().ToList();
            var known = (await _accountRepository.GetListAsync(x => accountIds.Contains(x.Id))).Select(x => x.Id).ToHashSet();
            var missing = accountIds.Where(x => !known.Contains(x)).ToList();
            if (missing.Count > 0)
            {
                return Result.Fail<List<JournalDto>>($"Ledger account(s) not found: {string.Join(", ", missing)}.");
            }

            var entryId = GuidGenerator.Create();
            var journals = input.Select(x => new JournalEntity(GuidGenerator.Create(), CurrentTenant.Id, entryId, x)).ToList();
            await _journalRepository.InsertManyAsync(journals, true);
            await _accountManager.RefreshBalancesAsync(accountIds);

            return Result.Ok(journals.Select(x => x.ToJournalDto()).ToList());
        }

        /// <summary>
        /// Gives the entries holding these journals the new status, all legs of an entry together so
        /// the books stay balanced. A voided entry cannot take another status.
        /// </summary>
        public virtual async Task<Result<List<JournalDto>>> ChangeStatusAsync(List<Guid> ids, JournalStatusEnum status)
        {
            var wanted = (ids ?? new List<Guid>()).Distinct().ToList();
            if (wanted.Count == 0)
            {
                return Result.Ok(new List<JournalDto>());
            }

            var journals = await _journalRepository.GetListAsync(x => wanted.Contains(x.Id));
            if (journals.Count != wanted.Count)
            {
                var missing = wanted.Except(journals.Select(x => x.Id));
                return Result.Fail<List<JournalDto>>($"Journal(s) not found: {string.Join(", ", missing)}.");
            }

            var entryIds = journals.Select(x => x.EntryId).Distinct().ToList();
            var legs = await _journalRepository.GetListAsync(x => entryIds.Contains(x.EntryId));
            if (status != JournalStatusEnum.Voided && legs.Any(x => x.Status == JournalStatusEnum.Voided))
            {
                return Result.Fail<List<JournalDto>>("A voided journal entry cannot change status.");
            }

            foreach (var leg in legs)
            {
                leg.Status = status;
            }
            await _journalRepository.UpdateManyAsync(legs, true);
            await _accountManager.RefreshBalancesAsync(legs.Select(x => x.AccountId));

            return Result.Ok(legs.Select(x => x.ToJournalDto()).ToList());
        }

        public virtual async Task<Result<PagedResultDto<JournalDto>>> GetListAsync(JournalFilterDto filter, PagedAndSortedResultRequestDto input)
        {
            filter ??= new JournalFilterDto();
            input ??= PagedAndSortedResultRequestDto.Empty;
            var query = await _journalRepository.GetQueryableAsync();

            if (filter.PatientId.HasValue)
            {
                var identifier = filter.PatientId.Value.ToString();
                var account = await _accountRepository.FindAsync(x => x.Identifier == identifier);
                if (account == null)
                {
                    return Result.Ok(new PagedResultDto<JournalDto>(0, new List<JournalDto>()));
                }
                query = query.Where(x => x.AccountId == account.Id);
            }
            if (filter.AccountId.HasValue)
            {
                query = query.Where(x => x.AccountId == filter.AccountId.Value);
            }
            if (!string.IsNullOrWhiteSpace(filter.ReferenceId))
            {
                query = query.Where(x => x.ReferenceId.Contains(filter.ReferenceId));
            }
            if (filter.AmountMin.HasValue)
            {
                query = query.Where(x => x.Debit + x.Credit >= filter.AmountMin.Value);
            }
            if (filter.AmountMax.HasValue)
            {
                query = query.Where(x => x.Debit + x.Credit <= filter.AmountMax.Value);
            }
            if (filter.CreateById.HasValue)
            {
                query = query.Where(x => x.CreatorId == filter.CreateById.Value);
            }
            if (filter.OrderId.HasValue)
            {
                query = query.Where(x => x.OrderId == filter.OrderId.Value);
            }
            if (filter.Status.HasValue)
            {
                query = query.Where(x => x.Status == filter.Status.Value);
            }
            if (filter.TransactionType.HasValue)
            {
                query = query.Where(x => x.TransactionType == filter.TransactionType.Value);
            }
            if (filter.EntryType.HasValue)
            {
                query = query.Where(x => x.EntryType == filter.EntryType.Value);
            }

            var totalCount = await query.CountAsync();
            query = string.IsNullOrWhiteSpace(input.Sorting)
                ? query.OrderByDescending(x => x.RequestDate).ThenBy(x => x.CreationTime)
                : query.OrderBy(input.Sorting);
            var items = await query.Skip(input.SkipCount).Take(input.MaxResultCount).ToListAsync();

            return Result.Ok(new PagedResultDto<JournalDto>(totalCount, items.Select(x => x.ToJournalDto()).ToList()));
        }
    }
}
