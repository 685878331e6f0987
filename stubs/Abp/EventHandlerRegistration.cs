// Part of the stand-in for the ABP event buses: fills AbpEventBusOptions.Handlers with every
// registered handler class. ABP collects them through OnRegistered, which only the Autofac
// integration runs; without Autofac the list would stay empty and no handler would be called.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.EventBus
{
    [ExposeServices(typeof(IConfigureOptions<AbpEventBusOptions>))]
    public class RegisteredEventHandlersOptionsSetup : IConfigureOptions<AbpEventBusOptions>, ITransientDependency
    {
        private readonly IServiceProviderIsService _isService;

        public RegisteredEventHandlersOptionsSetup(IServiceProviderIsService isService)
        {
            _isService = isService;
        }

        public void Configure(AbpEventBusOptions options)
        {
            var handlers = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(a =>
                {
                    try { return a.GetTypes(); }
                    catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
                })
                .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && typeof(IEventHandler).IsAssignableFrom(t))
                .Where(t => _isService.IsService(t) && !options.Handlers.Contains(t));
            options.Handlers.AddRange(handlers);
        }
    }
}
