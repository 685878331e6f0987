// Stand-in for the ABP framework's localization (Volo.Abp.Localization): a resource type names
// the embedded JSON files ({ "culture": "en", "texts": { ... } }) that hold its texts; a missing
// text comes back as its key.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Volo.Abp.Modularity;

namespace Volo.Abp.Localization
{
    [AttributeUsage(AttributeTargets.Class)]
    public class LocalizationResourceNameAttribute : Attribute
    {
        public string Name { get; }

        public LocalizationResourceNameAttribute(string name)
        {
            Name = name;
        }
    }

    public class JsonStringLocalizerFactory : IStringLocalizerFactory
    {
        private readonly ConcurrentDictionary<Type, JsonStringLocalizer> _localizers = new();

        public IStringLocalizer Create(Type resourceSource) => _localizers.GetOrAdd(resourceSource, t => new JsonStringLocalizer(t));

        public IStringLocalizer Create(string baseName, string location) => throw new NotSupportedException("Resources are looked up by type.");
    }

    public class JsonStringLocalizer : IStringLocalizer
    {
        private readonly Dictionary<string, Dictionary<string, string>> _textsByCulture = new();

        public JsonStringLocalizer(Type resourceType)
        {
            var name = resourceType.GetCustomAttribute<LocalizationResourceNameAttribute>()?.Name ?? resourceType.Name;
            var assembly = resourceType.Assembly;
            foreach (var resource in assembly.GetManifestResourceNames().Where(r => r.Contains($".{name}.") && r.EndsWith(".json")))
            {
                using var stream = assembly.GetManifestResourceStream(resource)!;
                using var document = JsonDocument.Parse(stream);
                var culture = document.RootElement.GetProperty("culture").GetString()!;
                _textsByCulture[culture] = document.RootElement.GetProperty("texts").EnumerateObject()
                    .ToDictionary(p => p.Name, p => p.Value.GetString());
            }
        }

        private string Find(string name)
        {
            var culture = CultureInfo.CurrentUICulture;
            foreach (var candidate in new[] { culture.Name, culture.TwoLetterISOLanguageName, "en" })
            {
                if (_textsByCulture.TryGetValue(candidate, out var texts) && texts.TryGetValue(name, out var value))
                {
                    return value;
                }
            }
            return null;
        }

        public LocalizedString this[string name] => new(name, Find(name) ?? name, Find(name) == null);

        public LocalizedString this[string name, params object[] arguments] =>
            new(name, string.Format(Find(name) ?? name, arguments), Find(name) == null);

        /// <summary>
        /// Returns the English texts whatever the current culture or includeParentCultures is;
        /// ABP's localizer returns the texts of the current culture.
        /// </summary>
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) =>
            _textsByCulture.TryGetValue("en", out var texts) ? texts.Select(t => new LocalizedString(t.Key, t.Value)) : Enumerable.Empty<LocalizedString>();
    }

    public class AbpLocalizationModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddSingleton<IStringLocalizerFactory, JsonStringLocalizerFactory>();
            context.Services.AddTransient(typeof(IStringLocalizer<>), typeof(StringLocalizer<>));
        }
    }
}
