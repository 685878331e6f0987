// Stand-in for the ABP framework's ambient services: data filters (Volo.Abp.Data), the current
// tenant (Volo.Abp.MultiTenancy), the current user (Volo.Abp.Users), the clock (Volo.Abp.Timing)
// and the GUID generator (Volo.Abp.Guids). Each keeps its state in an async-local slot so a
// change holds for the calling flow only.
using System.Collections.Concurrent;
using System.Security.Claims;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Data
{
    public interface IDataFilter
    {
        IDisposable Disable<TFilter>() where TFilter : class;

        bool IsEnabled<TFilter>() where TFilter : class;
    }

    public class DataFilter : IDataFilter, ISingletonDependency
    {
        private readonly ConcurrentDictionary<Type, AsyncLocal<bool?>> _states = new();

        public IDisposable Disable<TFilter>() where TFilter : class => Set(typeof(TFilter), false);

        // Every filter is on unless the calling flow turned it off.
        public bool IsEnabled<TFilter>() where TFilter : class => State(typeof(TFilter)).Value ?? true;

        private AsyncLocal<bool?> State(Type type) => _states.GetOrAdd(type, _ => new AsyncLocal<bool?>());

        private IDisposable Set(Type type, bool enabled)
        {
            var state = State(type);
            var previous = state.Value;
            state.Value = enabled;
            return new DisposeAction(() => state.Value = previous);
        }
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface ICurrentTenant
    {
        Guid? Id { get; }

        string Name { get; }

        IDisposable Change(Guid? id, string name = null);
    }

    public class CurrentTenant : ICurrentTenant, ISingletonDependency
    {
        private static readonly AsyncLocal<(Guid? Id, string Name)?> Current = new();

        public Guid? Id => Current.Value?.Id;

        public string Name => Current.Value?.Name;

        public IDisposable Change(Guid? id, string name = null)
        {
            var previous = Current.Value;
            Current.Value = (id, name);
            return new DisposeAction(() => Current.Value = previous);
        }
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        Guid? Id { get; }

        string UserName { get; }

        string Name { get; }

        string SurName { get; }

        Guid? TenantId { get; }

        Claim FindClaim(string claimType);
    }

    /// <summary>
    /// The signed-in principal of the calling flow; the host sets it from the request headers.
    /// </summary>
    public class CurrentUser : ICurrentUser, ISingletonDependency
    {
        private static readonly AsyncLocal<ClaimsPrincipal> Principal = new();

        public Guid? Id => Guid.TryParse(FindClaim(ClaimTypes.NameIdentifier)?.Value, out var id) ? id : null;

        public string UserName => FindClaim(ClaimTypes.Name)?.Value;

        public string Name => FindClaim(ClaimTypes.GivenName)?.Value;

        public string SurName => FindClaim(ClaimTypes.Surname)?.Value;

        public Guid? TenantId => Guid.TryParse(FindClaim("tenantid")?.Value, out var id) ? id : null;

        public Claim FindClaim(string claimType) => Principal.Value?.FindFirst(claimType);

        public static IDisposable Change(ClaimsPrincipal principal)
        {
            var previous = Principal.Value;
            Principal.Value = principal;
            return new DisposeAction(() => Principal.Value = previous);
        }
    }
}

namespace Volo.Abp.Timing
{
    public interface IClock
    {
        DateTime Now { get; }

        DateTime Normalize(DateTime dateTime);
    }

    public class Clock : IClock, ISingletonDependency
    {
        /// <summary>
        /// This stub always works like ABP's default unspecified clock kind. Unlike ABP, it cannot
        /// be configured for UTC, so Now is always local time and Normalize never converts.
        /// </summary>
        public DateTime Now => DateTime.Now;

        public DateTime Normalize(DateTime dateTime) => dateTime;
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    public class SequentialGuidGenerator : IGuidGenerator, ISingletonDependency
    {
        /// <summary>
        /// Returns a version 7 time-ordered GUID whatever the database. ABP's sequential generator
        /// instead places the timestamp according to the configured sequential GUID type.
        /// </summary>
        public Guid Create() => Guid.CreateVersion7();
    }
}
