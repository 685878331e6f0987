// Part of the stand-ins for the maker's remote services: the in-memory store they answer from,
// loaded once from the JSON seed file that configuration names (Stubs:SeedFile). What a stand-in
// writes changes the store for the rest of the process.
using System.Text.Json;
using FluentResults;
using Melteria.Shared.Common;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

namespace Melteria.Stubs
{
    public class SeedStore : ISingletonDependency
    {
        public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        private readonly Dictionary<string, object> _sections = new();
        private readonly JsonObject _root;

        public SeedStore(IConfiguration configuration)
        {
            var path = configuration["Stubs:SeedFile"];
            if (!string.IsNullOrEmpty(path) && !Path.IsPathRooted(path))
            {
                path = Path.Combine(AppContext.BaseDirectory, path);
            }
            _root = !string.IsNullOrEmpty(path) && File.Exists(path)
                ? JsonNode.Parse(File.ReadAllText(path))!.AsObject()
                : new JsonObject();
        }

        /// <summary>
        /// The item found as a service answers it: failed with the given message when missing.
        /// </summary>
        public static Task<ResultDto<T>> Found<T>(T item, string notFoundMessage) where T : class =>
            Task.FromResult(item == null ? Result.Fail<T>(notFoundMessage).ToResultDto() : Result.Ok(item).ToResultDto());

        /// <summary>
        /// The list stored under the given top-level key, read from the seed on first use and kept
        /// as the live copy from then on.
        /// </summary>
        public List<T> List<T>(string key)
        {
            lock (_sections)
            {
                if (!_sections.TryGetValue(key, out var section))
                {
                    section = _root[key]?.Deserialize<List<T>>(JsonOptions) ?? new List<T>();
                    _sections[key] = section;
                }
                return (List<T>)section;
            }
        }
    }
}
