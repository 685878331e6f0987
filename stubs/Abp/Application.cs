// Stand-in for the ABP framework's application layer (Volo.Abp.Ddd.Application and
// .Application.Contracts): the ApplicationService and DomainService bases, the list DTOs, the
// queryable executer, settings read from configuration, features, and permission checks that
// grant the permissions configuration lists.
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Features;
using Volo.Abp.Guids;
using Volo.Abp.Linq;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Settings;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.Application.Dtos
{
    public interface IEntityDto
    {
    }

    public class EntityDto<TKey> : IEntityDto
    {
        public TKey Id { get; set; }
    }

    public class ListResultDto<T>
    {
        public IReadOnlyList<T> Items { get; set; } = new List<T>();

        public ListResultDto()
        {
        }

        public ListResultDto(IReadOnlyList<T> items)
        {
            Items = items;
        }
    }

    public class PagedResultDto<T> : ListResultDto<T>
    {
        public long TotalCount { get; set; }

        public PagedResultDto()
        {
        }

        public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items)
        {
            TotalCount = totalCount;
        }
    }

    public class LimitedResultRequestDto
    {
        public static int DefaultMaxResultCount { get; set; } = 10;

        /// <summary>
        /// The largest page a request may ask for.
        /// </summary>
        public static int MaxMaxResultCount { get; set; } = 1000;

        private int _maxResultCount = DefaultMaxResultCount;

        public virtual int MaxResultCount
        {
            get => _maxResultCount;
            // Values above MaxMaxResultCount are clamped silently here, e.g. 5000 becomes 1000.
            // ABP keeps the value and reports a validation error instead. Zero or negative values
            // also pass unchecked, where ABP requires at least 1.
            set => _maxResultCount = Math.Min(value, MaxMaxResultCount);
        }
    }

    public class PagedResultRequestDto : LimitedResultRequestDto
    {
        public virtual int SkipCount { get; set; }
    }

    public class PagedAndSortedResultRequestDto : PagedResultRequestDto
    {
        /// <summary>
        /// A request for the first and largest page, unsorted.
        /// </summary>
        public static PagedAndSortedResultRequestDto Empty => new() { MaxResultCount = MaxMaxResultCount };

        public virtual string Sorting { get; set; }
    }
}

namespace Volo.Abp.Linq
{
    public interface IAsyncQueryableExecuter
    {
        Task<List<T>> ToListAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);

        Task<int> CountAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);

        Task<T> FirstOrDefaultAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Runs EF Core queries asynchronously and in-memory ones synchronously.
    /// </summary>
    public class AsyncQueryableExecuter : IAsyncQueryableExecuter, ISingletonDependency
    {
        private static bool IsAsync<T>(IQueryable<T> queryable) => queryable.Provider is Microsoft.EntityFrameworkCore.Query.IAsyncQueryProvider;

        public Task<List<T>> ToListAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default) =>
            IsAsync(queryable) ? EntityFrameworkQueryableExtensions.ToListAsync(queryable, cancellationToken) : Task.FromResult(queryable.ToList());

        public Task<int> CountAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default) =>
            IsAsync(queryable) ? EntityFrameworkQueryableExtensions.CountAsync(queryable, cancellationToken) : Task.FromResult(queryable.Count());

        public Task<T> FirstOrDefaultAsync<T>(IQueryable<T> queryable, CancellationToken cancellationToken = default) =>
            IsAsync(queryable) ? EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(queryable, cancellationToken) : Task.FromResult(queryable.FirstOrDefault());
    }
}

namespace Volo.Abp.Settings
{
    public interface ISettingProvider
    {
        Task<string> GetOrNullAsync(string name);
    }

    /// <summary>
    /// Reads each setting from the "Settings" section of configuration.
    /// </summary>
    public class ConfigurationSettingProvider : ISettingProvider, ITransientDependency
    {
        private readonly IConfiguration _configuration;

        public ConfigurationSettingProvider(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Only configuration is consulted. Tenant, user and global values and definition defaults
        /// are never seen. An undefined name gives null, whereas ABP throws for a setting without a
        /// definition.
        /// </summary>
        public Task<string> GetOrNullAsync(string name) => Task.FromResult(_configuration.GetSection("Settings")[name]);
    }

    public static class SettingProviderExtensions
    {
        public static async Task<bool> IsTrueAsync(this ISettingProvider settingProvider, string name) =>
            string.Equals(await settingProvider.GetOrNullAsync(name), "true", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The setting converted to T; a missing or blank value gives the default.
        /// </summary>
        public static async Task<T> GetAsync<T>(this ISettingProvider settingProvider, string name, T defaultValue = default) where T : struct
        {
            var value = await settingProvider.GetOrNullAsync(name);
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return type.IsEnum
                ? (T)Enum.Parse(type, value, true)
                : (T)Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace Volo.Abp.Features
{
    public interface IFeatureChecker
    {
        Task<bool> IsEnabledAsync(string name);
    }

    /// <summary>
    /// Reads each feature from the "Features" section of configuration; a missing one is off.
    /// </summary>
    public class ConfigurationFeatureChecker : IFeatureChecker, ITransientDependency
    {
        private readonly IConfiguration _configuration;

        public ConfigurationFeatureChecker(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Only configuration is read, and an undefined feature is simply off. ABP throws for a
        /// feature without a definition.
        /// </summary>
        public Task<bool> IsEnabledAsync(string name) =>
            Task.FromResult(string.Equals(_configuration.GetSection("Features")[name], "true", StringComparison.OrdinalIgnoreCase));
    }
}

namespace Volo.Abp.Authorization
{
    /// <summary>
    /// Grants a policy (a permission name) when the "Permissions" list of configuration holds it.
    /// </summary>
    public class ConfiguredPermissionAuthorizationService : IAuthorizationService
    {
        private readonly IConfiguration _configuration;

        public ConfiguredPermissionAuthorizationService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Always fails, unlike ASP.NET Core's service, which evaluates the requirements through
        /// the registered handlers.
        /// </summary>
        public Task<AuthorizationResult> AuthorizeAsync(System.Security.Claims.ClaimsPrincipal user, object resource, IEnumerable<IAuthorizationRequirement> requirements) =>
            Task.FromResult(AuthorizationResult.Failed());

        public Task<AuthorizationResult> AuthorizeAsync(System.Security.Claims.ClaimsPrincipal user, object resource, string policyName)
        {
            // Ignores the user and the resource, and an unknown policy name just fails. ASP.NET
            // Core's service looks the policy up and throws when no policy has that name.
            var granted = _configuration.GetSection("Permissions").Get<string[]>() ?? Array.Empty<string>();
            return Task.FromResult(granted.Contains(policyName) ? AuthorizationResult.Success() : AuthorizationResult.Failed());
        }
    }
}

namespace Microsoft.AspNetCore.Authorization
{
    public static class AbpAuthorizationServiceExtensions
    {
        public static async Task<bool> IsGrantedAsync(this IAuthorizationService authorizationService, string policyName) =>
            (await authorizationService.AuthorizeAsync(new System.Security.Claims.ClaimsPrincipal(), null, policyName)).Succeeded;
    }
}

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
    }
}

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService : IRemoteService
    {
    }

    public abstract class ApplicationService : IApplicationService, ITransientDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

        protected IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>();
        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();
        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();
        protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();
        protected ISettingProvider SettingProvider => LazyServiceProvider.LazyGetRequiredService<ISettingProvider>();
        protected IFeatureChecker FeatureChecker => LazyServiceProvider.LazyGetRequiredService<IFeatureChecker>();
        protected IAuthorizationService AuthorizationService => LazyServiceProvider.LazyGetRequiredService<IAuthorizationService>();
        protected IObjectMapper ObjectMapper => LazyServiceProvider.LazyGetRequiredService<IObjectMapper>();
        protected ILoggerFactory LoggerFactory => LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>();
        protected ILogger Logger => LazyServiceProvider.LazyGetService<ILogger>(_ => LoggerFactory?.CreateLogger(GetType().FullName) ?? NullLogger.Instance);
    }
}

namespace Volo.Abp.Domain.Services
{
    public interface IDomainService : ITransientDependency
    {
    }

    public abstract class DomainService : IDomainService
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }

        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
        protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();
        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();
        protected ILoggerFactory LoggerFactory => LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>();
        protected ILogger Logger => LazyServiceProvider.LazyGetService<ILogger>(_ => LoggerFactory?.CreateLogger(GetType().FullName) ?? NullLogger.Instance);
    }
}

namespace Volo.Abp.Domain
{
    using Volo.Abp.Data;
    using Volo.Abp.EventBus;

    [DependsOn(typeof(AbpEventBusModule))]
    public class AbpDddDomainModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddLogging();
            context.Services.AddAuthorizationCore();
            // Replaces the default authorization service for the whole host. Every
            // IAuthorizationService then grants exactly the permissions listed in configuration,
            // something ABP's domain module does not do.
            context.Services.Replace(ServiceDescriptor.Transient<IAuthorizationService, Volo.Abp.Authorization.ConfiguredPermissionAuthorizationService>());
        }
    }
}

namespace Volo.Abp.Application
{
    using Volo.Abp.Domain;

    [DependsOn(typeof(AbpDddDomainModule))]
    public class AbpDddApplicationModule : AbpModule
    {
    }

    [DependsOn(typeof(AbpDddDomainModule))]
    public class AbpDddApplicationContractsModule : AbpModule
    {
    }
}
