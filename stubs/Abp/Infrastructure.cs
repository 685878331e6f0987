// Stand-in for ABP framework infrastructure modules: background workers (Volo.Abp.BackgroundWorkers,
// Volo.Abp.Threading timers), the AutoMapper object mapper (Volo.Abp.AutoMapper), the distributed
// cache over Microsoft.Extensions.Caching (Volo.Abp.Caching), the string encryption service the S3
// client factory takes (Volo.Abp.Security) and the property injection that ABP gets from its
// Autofac integration.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using AutoMapper;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Threading;

namespace Volo.Abp.Threading
{
    /// <summary>
    /// Calls Elapsed every Period milliseconds, the first time one period after Start.
    /// </summary>
    public class AbpAsyncTimer : ITransientDependency
    {
        public Func<AbpAsyncTimer, Task> Elapsed { get; set; } = _ => Task.CompletedTask;

        public int Period { get; set; }

        public bool RunOnStart { get; set; }

        private Timer _timer;
        private readonly ILogger<AbpAsyncTimer> _logger;

        public AbpAsyncTimer(ILogger<AbpAsyncTimer> logger)
        {
            _logger = logger;
        }

        public void Start()
        {
            // The timer fires every Period whether or not the last Elapsed call has finished, so
            // runs can overlap; ABP's AbpAsyncTimer pauses its timer while Elapsed runs and
            // restarts it afterwards.
            _timer = new Timer(async _ =>
            {
                try
                {
                    await Elapsed(this);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "A timed job failed");
                }
            }, null, RunOnStart ? 0 : Period, Period);
        }

        public void Stop() => _timer?.Dispose();
    }
}

namespace Volo.Abp.BackgroundWorkers
{
    public interface IBackgroundWorker
    {
        Task StartAsync(CancellationToken cancellationToken = default);

        Task StopAsync(CancellationToken cancellationToken = default);
    }

    public class PeriodicBackgroundWorkerContext
    {
        public IServiceProvider ServiceProvider { get; }

        public PeriodicBackgroundWorkerContext(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }
    }

    public abstract class AsyncPeriodicBackgroundWorkerBase : IBackgroundWorker, ISingletonDependency
    {
        protected AbpAsyncTimer Timer { get; }
        protected IServiceScopeFactory ServiceScopeFactory { get; }

        protected AsyncPeriodicBackgroundWorkerBase(AbpAsyncTimer timer, IServiceScopeFactory serviceScopeFactory)
        {
            Timer = timer;
            ServiceScopeFactory = serviceScopeFactory;
            Timer.Elapsed = _ => DoWorkAsync();
        }

        public virtual Task StartAsync(CancellationToken cancellationToken = default)
        {
            Timer.Start();
            return Task.CompletedTask;
        }

        public virtual Task StopAsync(CancellationToken cancellationToken = default)
        {
            Timer.Stop();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs one pass of the job in a scope of its own.
        /// </summary>
        public async Task DoWorkAsync()
        {
            using var scope = ServiceScopeFactory.CreateScope();
            await DoWorkAsync(new PeriodicBackgroundWorkerContext(scope.ServiceProvider));
        }

        protected abstract Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext);
    }

    public class AbpBackgroundWorkerOptions
    {
        /// <summary>
        /// Runs each worker once as soon as it is added (configuration: BackgroundWorkers:RunOnStart).
        /// </summary>
        public bool RunOnStart { get; set; }
    }

    public interface IBackgroundWorkerManager
    {
        Task AddAsync(IBackgroundWorker worker, CancellationToken cancellationToken = default);
    }

    public class BackgroundWorkerManager : IBackgroundWorkerManager, ISingletonDependency, IDisposable
    {
        private readonly List<IBackgroundWorker> _workers = new();
        private readonly AbpBackgroundWorkerOptions _options;
        private readonly ILogger<BackgroundWorkerManager> _logger;

        public BackgroundWorkerManager(IOptions<AbpBackgroundWorkerOptions> options, ILogger<BackgroundWorkerManager> logger)
        {
            _options = options.Value;
            _logger = logger;
        }

        public async Task AddAsync(IBackgroundWorker worker, CancellationToken cancellationToken = default)
        {
            _workers.Add(worker);
            // This start run is not part of ABP, whose AbpBackgroundWorkerOptions has IsEnabled
            // instead; if it throws, AddAsync fails after the worker is listed and the worker is
            // never started.
            if (_options.RunOnStart && worker is AsyncPeriodicBackgroundWorkerBase periodic)
            {
                _logger.LogInformation("Running background worker {Worker} once at start", worker.GetType().Name);
                await periodic.DoWorkAsync();
                _logger.LogInformation("Background worker {Worker} finished its start run", worker.GetType().Name);
            }
            await worker.StartAsync(cancellationToken);
        }

        public void Dispose() => _workers.ForEach(w => w.StopAsync().GetAwaiter().GetResult());
    }

    public class AbpBackgroundWorkersModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var configuration = context.Services.GetConfiguration();
            Configure<AbpBackgroundWorkerOptions>(o => o.RunOnStart = configuration.GetValue<bool>("BackgroundWorkers:RunOnStart"));
        }
    }
}

namespace Volo.Abp
{
    using Volo.Abp.BackgroundWorkers;

    public static class BackgroundWorkersApplicationInitializationContextExtensions
    {
        public static Task AddBackgroundWorkerAsync<TWorker>(this ApplicationInitializationContext context, CancellationToken cancellationToken = default)
            where TWorker : IBackgroundWorker =>
            context.ServiceProvider.GetRequiredService<IBackgroundWorkerManager>()
                .AddAsync(context.ServiceProvider.GetRequiredService<TWorker>(), cancellationToken);
    }

    /// <summary>
    /// Builds the service provider so that services get their LazyServiceProvider property set,
    /// as ABP's Autofac integration does by property injection.
    /// </summary>
    public class AbpPropertyInjectionServiceProviderFactory : IServiceProviderFactory<IServiceCollection>
    {
        public IServiceCollection CreateBuilder(IServiceCollection services) => services;

        public IServiceProvider CreateServiceProvider(IServiceCollection containerBuilder)
        {
            for (var i = 0; i < containerBuilder.Count; i++)
            {
                var descriptor = containerBuilder[i];
                var implementationType = descriptor.IsKeyedService ? null : descriptor.ImplementationType;
                if (implementationType == null || implementationType.IsGenericTypeDefinition)
                {
                    continue;
                }

                // Only this one property is set, and open generic or keyed registrations never get
                // it; ABP's Autofac integration injects every public settable property whose type
                // is registered.
                var property = implementationType.GetProperty("LazyServiceProvider", BindingFlags.Public | BindingFlags.Instance);
                if (property?.PropertyType != typeof(IAbpLazyServiceProvider) || !property.CanWrite)
                {
                    continue;
                }

                containerBuilder[i] = ServiceDescriptor.Describe(descriptor.ServiceType, sp =>
                {
                    var instance = ActivatorUtilities.CreateInstance(sp, implementationType);
                    property.SetValue(instance, sp.GetRequiredService<IAbpLazyServiceProvider>());
                    return instance;
                }, descriptor.Lifetime);
            }
            return containerBuilder.BuildServiceProvider();
        }
    }

    public static class AbpPropertyInjectionExtensions
    {
        public static void UsePropertyInjection(this AbpApplicationCreationOptions options) =>
            options.Services.AddSingleton<IServiceProviderFactory<IServiceCollection>>(new AbpPropertyInjectionServiceProviderFactory());
    }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperOptions
    {
        public List<Assembly> Assemblies { get; } = new();

        public void AddMaps<TModule>(bool validate = false)
        {
            if (!Assemblies.Contains(typeof(TModule).Assembly))
            {
                Assemblies.Add(typeof(TModule).Assembly);
            }
            // The assembly is marked for validation whatever validate is, and the check in
            // AbpAutoMapperModule then covers the maps of every added assembly; ABP validates only
            // assemblies added with validate set to true.
            ValidatedAssemblies.Add(typeof(TModule).Assembly);
        }

        internal HashSet<Assembly> ValidatedAssemblies { get; } = new();
    }

    public class AutoMapperObjectMapper : IObjectMapper
    {
        private readonly IMapper _mapper;

        public AutoMapperObjectMapper(IMapper mapper)
        {
            _mapper = mapper;
        }

        public TDestination Map<TSource, TDestination>(TSource source) => _mapper.Map<TSource, TDestination>(source);
    }

    public class AbpAutoMapperModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddSingleton<IMapper>(sp =>
            {
                var options = sp.GetRequiredService<IOptions<AbpAutoMapperOptions>>().Value;
                var configuration = new MapperConfiguration(cfg => cfg.AddMaps(options.Assemblies));
                // Profiles of an assembly added with validate stop startup on an unmapped member.
                if (options.ValidatedAssemblies.Count > 0)
                {
                    configuration.AssertConfigurationIsValid();
                }
                return configuration.CreateMapper();
            });
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    using Volo.Abp.AutoMapper;

    public static class AbpAutoMapperServiceCollectionExtensions
    {
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services)
        {
            // TContext is ignored and the general IObjectMapper is replaced; ABP registers
            // IObjectMapper<TContext> with AutoMapperObjectMapper<TContext>.
            services.Replace(ServiceDescriptor.Transient<IObjectMapper, AutoMapperObjectMapper>());
            return services;
        }
    }
}

namespace Volo.Abp.Caching
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CacheNameAttribute : Attribute
    {
        public string Name { get; }

        public CacheNameAttribute(string name)
        {
            Name = name;
        }

        public static string GetCacheName(Type cacheItemType) =>
            cacheItemType.GetCustomAttribute<CacheNameAttribute>()?.Name ?? cacheItemType.FullName;
    }

    public interface IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
    {
        Task<TCacheItem> GetOrAddAsync(TCacheKey key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions> optionsFactory = null,
            bool? hideErrors = null, bool considerUow = false, CancellationToken token = default);

        Task RemoveAsync(TCacheKey key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default);
    }

    public interface IDistributedCache<TCacheItem> : IDistributedCache<TCacheItem, string> where TCacheItem : class
    {
    }

    /// <summary>
    /// Items are kept as JSON in the registered IDistributedCache under "cache name, key".
    /// </summary>
    public class DistributedCache<TCacheItem, TCacheKey> : IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
    {
        private readonly IDistributedCache _cache;
        private readonly string _cacheName = CacheNameAttribute.GetCacheName(typeof(TCacheItem));

        public DistributedCache(IDistributedCache cache)
        {
            _cache = cache;
        }

        private string NormalizeKey(TCacheKey key) => $"c:{_cacheName},k:{key}";

        public async Task<TCacheItem> GetOrAddAsync(TCacheKey key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions> optionsFactory = null,
            bool? hideErrors = null, bool considerUow = false, CancellationToken token = default)
        {
            // hideErrors and considerUow are ignored, so a cache failure reaches the caller,
            // concurrent misses on one key each run factory, and entries get no expiry by default;
            // ABP hides errors by default, locks around the factory and applies a 20-minute
            // sliding expiration.
            var bytes = await _cache.GetAsync(NormalizeKey(key), token);
            if (bytes != null)
            {
                return JsonSerializer.Deserialize<TCacheItem>(bytes);
            }

            var value = await factory();
            if (value != null)
            {
                await _cache.SetAsync(NormalizeKey(key), JsonSerializer.SerializeToUtf8Bytes(value), optionsFactory?.Invoke() ?? new DistributedCacheEntryOptions(), token);
            }
            return value;
        }

        public Task RemoveAsync(TCacheKey key, bool? hideErrors = null, bool considerUow = false, CancellationToken token = default) =>
            _cache.RemoveAsync(NormalizeKey(key), token);
    }

    public class DistributedCache<TCacheItem> : DistributedCache<TCacheItem, string>, IDistributedCache<TCacheItem> where TCacheItem : class
    {
        public DistributedCache(IDistributedCache cache) : base(cache)
        {
        }
    }

    public class AbpCachingModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddDistributedMemoryCache();
            context.Services.AddSingleton(typeof(IDistributedCache<>), typeof(DistributedCache<>));
            context.Services.AddSingleton(typeof(IDistributedCache<,>), typeof(DistributedCache<,>));
        }
    }
}

namespace Volo.Abp.Security.Encryption
{
    public interface IStringEncryptionService
    {
    }

    /// <summary>
    /// Has no members, unlike ABP's service, which encrypts and decrypts strings.
    /// </summary>
    public class StringEncryptionService : IStringEncryptionService, ITransientDependency
    {
    }
}
