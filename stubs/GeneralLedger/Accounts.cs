// Stand-in for the accounts of the maker's general ledger module (AbpEx.GeneralLedger.Account):
// accounts found or created by their identifier under a root account, each carrying the balance
// (credits minus debits) of its journals that are not voided; cash holders (receptionists, branches,
// cash and bank) carry the cash they hold (debits minus credits).
using AbpEx.GeneralLedger.Journal;
using FluentResults;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.MultiTenancy;

namespace AbpEx.GeneralLedger.Account
{
    public class AccountEntity : AuditedAggregateRoot<Guid>, IMultiTenant
    {
        public Guid? TenantId { get; set; }

        /// <summary>The key callers find the account by: an actor's id, or a root name such as "RevenueAccount".</summary>
        public string Identifier { get; set; }
        public string Code { get; set; }
        public string ArabicName { get; set; }
        public string EnglishName { get; set; }

        /// <summary>The root account this one is grouped under (patients, receptionists, branches...).</summary>
        public Guid? ParentId { get; set; }

        /// <summary>Credits minus debits of the account's journals that are not voided (debits minus credits for a cash holder).</summary>
        public decimal Balance { get; set; }

        public AccountEntity()
        {
        }

        public AccountEntity(Guid id, Guid? tenantId, string identifier, string name, string code, Guid? parentId) : base(id)
        {
            TenantId = tenantId;
            Identifier = identifier;
            Code = code;
            ArabicName = name;
            EnglishName = name;
            ParentId = parentId;
        }

        /// <summary>Fills the name and code an earlier caller did not know; returns whether anything changed.</summary>
        public bool FillMissingNames(string name, string code)
        {
            var changed = false;
            if (string.IsNullOrWhiteSpace(EnglishName) && !string.IsNullOrWhiteSpace(name))
            {
                EnglishName = name;
                changed = true;
            }
            if (string.IsNullOrWhiteSpace(ArabicName) && !string.IsNullOrWhiteSpace(name))
            {
                ArabicName = name;
                changed = true;
            }
            if (string.IsNullOrWhiteSpace(Code) && !string.IsNullOrWhiteSpace(code))
            {
                Code = code;
                changed = true;
            }
            return changed;
        }
    }

    public class AccountDto
    {
        public Guid Id { get; set; }
        public string Identifier { get; set; }
        public string Code { get; set; }
        public string ArabicName { get; set; }
        public string EnglishName { get; set; }
        public Guid? ParentId { get; set; }
        public decimal Balance { get; set; }
    }

    public static class AccountMapper
    {
        public static AccountDto ToAccountDto(this AccountEntity source) => new()
        {
            Id = source.Id,
            Identifier = source.Identifier,
            Code = source.Code,
            ArabicName = source.ArabicName,
            EnglishName = source.EnglishName,
            ParentId = source.ParentId,
            Balance = source.Balance
        };
    }

    public class AccountManager : DomainService
    {
        public const string PatientAccountsRoot = "PatientAccount";

        /// <summary>Roots whose accounts hold cash: their balance is the cash held, debits minus credits.</summary>
        public static readonly string[] CashHolderRoots = { "ReceptionistAccount", "BranchAccount", "CashBankAccount" };

        private readonly IRepository<AccountEntity, Guid> _accountRepository;
        private readonly IRepository<JournalEntity, Guid> _journalRepository;

        public AccountManager(IRepository<AccountEntity, Guid> accountRepository, IRepository<JournalEntity, Guid> journalRepository)
        {
            _accountRepository = accountRepository;
            _journalRepository = journalRepository;
        }

        /// <summary>
        /// Finds the current tenant's account with this identifier, or creates it under the root
        /// account named by usage (itself created when missing). The new account is saved at once
        /// so a later lookup in the same unit of work finds it.
        /// </summary>
        public virtual async Task<Result<AccountEntity>> GetOrCreateByIdentifierAsync(string identifier, string name, string code, string usage)
        {
            if (string.IsNullOrWhiteSpace(identifier))
            {
                return Result.Fail<AccountEntity>("An account identifier is required.");
            }

            var account = await _accountRepository.FindAsync(x => x.Identifier == identifier);
            if (account != null)
            {
                if (account.FillMissingNames(name, code))
                {
                    await _accountRepository.UpdateAsync(account, true);
                }
                return Result.Ok(account);
            }

            Guid? parentId = null;
            if (!string.IsNullOrWhiteSpace(usage) && usage != identifier)
            {
                var parent = await GetOrCreateByIdentifierAsync(usage, usage, usage, null);
                if (parent.IsFailed)
                {
                    return parent;
                }
                parentId = parent.Value.Id;
            }

            account = new AccountEntity(GuidGenerator.Create(), CurrentTenant.Id, identifier, name, code, parentId);
            await _accountRepository.InsertAsync(account, true);
            return Result.Ok(account);
        }

        /// <summary>
        /// Patient accounts holding a credit balance (money the patient may take back), optionally
        /// narrowed to one patient by id or code.
        /// </summary>
        public virtual async Task<Result<IQueryable<AccountEntity>>> CreatePatientRefundAccountFilteredQuery(Guid? patientId, string patientCode)
        {
            var query = await _accountRepository.GetQueryableAsync();
            var root = await _accountRepository.FindAsync(x => x.Identifier == PatientAccountsRoot);
            if (root == null)
            {
                return Result.Ok(query.Where(x => false));
            }

            query = query.Where(x => x.ParentId == root.Id && x.Balance > 0);
            if (patientId.HasValue && patientId.Value != Guid.Empty)
            {
                var identifier = patientId.Value.ToString();
                query = query.Where(x => x.Identifier == identifier);
            }
            if (!string.IsNullOrWhiteSpace(patientCode))
            {
                query = query.Where(x => x.Code == patientCode);
            }
            return Result.Ok<IQueryable<AccountEntity>>(query.OrderBy(x => x.Code));
        }

        /// <summary>Recomputes each account's balance from its journals that are not voided.</summary>
        public virtual async Task RefreshBalancesAsync(IEnumerable<Guid> accountIds)
        {
            var ids = accountIds.Distinct().ToList();
            if (ids.Count == 0)
            {
                return;
            }

            var journals = await _journalRepository.GetQueryableAsync();
            var totals = await journals
                .Where(x => ids.Contains(x.AccountId) && x.Status != JournalStatusEnum.Voided)
                .GroupBy(x => x.AccountId)
                .Select(g => new { AccountId = g.Key, Balance = g.Sum(x => x.Credit) - g.Sum(x => x.Debit) })
                .ToDictionaryAsync(x => x.AccountId, x => x.Balance);

            var accounts = await _accountRepository.GetListAsync(x => ids.Contains(x.Id));
            var cashHolderRootIds = (await _accountRepository.GetListAsync(x => CashHolderRoots.Contains(x.Identifier)))
                .Select(x => x.Id).ToHashSet();
            foreach (var account in accounts)
            {
                var balance = totals.TryGetValue(account.Id, out var total) ? total : 0m;
                var holdsCash = account.ParentId.HasValue && cashHolderRootIds.Contains(account.ParentId.Value)
                                || cashHolderRootIds.Contains(account.Id);
                account.Balance = holdsCash ? -balance : balance;
            }
            await _accountRepository.UpdateManyAsync(accounts, true);
        }
    }

    public interface IAccountAppService : IApplicationService
    {
        Task<Result<AccountDto>> GetOrCreateByIdentifierAsync(string identifier, string name = null, string code = null, string usage = null);

        Task<Result<AccountDto>> GetAsync(Guid id);
    }

    public class AccountAppService : ApplicationService, IAccountAppService
    {
        private readonly AccountManager _accountManager;
        private readonly IRepository<AccountEntity, Guid> _accountRepository;

        public AccountAppService(AccountManager accountManager, IRepository<AccountEntity, Guid> accountRepository)
        {
            _accountManager = accountManager;
            _accountRepository = accountRepository;
        }

        public virtual async Task<Result<AccountDto>> GetOrCreateByIdentifierAsync(string identifier, string name = null, string code = null, string usage = null)
        {
            var result = await _accountManager.GetOrCreateByIdentifierAsync(identifier, name, code, usage);
            return result.IsSuccess ? Result.Ok(result.Value.ToAccountDto()) : Result.Fail<AccountDto>(result.Errors);
        }

        public virtual async Task<Result<AccountDto>> GetAsync(Guid id)
        {
            var account = await _accountRepository.FindAsync(id);
            return account == null
                ? Result.Fail<AccountDto>($"Ledger account {id} not found.")
                : Result.Ok(account.ToAccountDto());
        }
    }
}
