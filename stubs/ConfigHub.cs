// Stand-in for the config hub service and its client: answers from a JSON document the host passes in.
using Newtonsoft.Json.Linq;

namespace PublisherBackend.ConfigHub.Client
{
    public interface IConfigHubClient
    {
        /// <summary>The value under key for the publisher, or default when there is none.</summary>
        Task<T?> GetValue<T>(string key, Guid publisherId);

        Task<string?> GetString(string key, Guid publisherId);
    }

    /// <summary>
    /// The document holds one object of entries per publisher id; a key the publisher's entries lack is
    /// read from the "default" entry.
    /// </summary>
    public class JsonConfigHubClient(JObject document) : IConfigHubClient
    {
        public const string DefaultEntry = "default";

        public Task<T?> GetValue<T>(string key, Guid publisherId)
            => Task.FromResult(Find(key, publisherId) is { } token ? token.ToObject<T>() : default);

        public Task<string?> GetString(string key, Guid publisherId)
            => Task.FromResult(Find(key, publisherId)?.ToString());

        private JToken? Find(string key, Guid publisherId)
            => document[publisherId.ToString()]?[key] ?? document[DefaultEntry]?[key];
    }
}
