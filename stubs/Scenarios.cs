// Stand-in for the scenarios service (events and operations API) and its client extensions. The service
// itself is ScenariosApiHandler, an in-process HttpMessageHandler that the host registers as the primary
// handler of the named client ScenariosHttpClient.Name.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;

namespace PublisherBackend.Scenarios.Events
{
    /// <summary>What events and operations share: who they concern and their definition.</summary>
    public abstract class ScenarioMessage
    {
        public string Id { get; set; } = null!;
        public string Type { get; set; } = null!;
        public Guid PublisherId { get; set; }
        public string CustomerId { get; set; } = null!;
        public JObject Definition { get; set; } = null!;
    }

    public class Event : ScenarioMessage;

    public class Operation : ScenarioMessage;

    public static class ScenariosHttpClient
    {
        public const string Name = "PublisherBackend.Scenarios";

        /// <summary>Config hub key of the scenarios API's base address.</summary>
        public const string AddressKey = "scenarios.apiUrl";

        public static Task<HttpClient> CreateEventHttpClient(this IHttpClientFactory factory, IConfigHubClient configHub, Guid publisherId)
            => Create(factory, configHub, publisherId);

        public static Task<HttpClient> CreateOperationHttpClient(this IHttpClientFactory factory, IConfigHubClient configHub, Guid publisherId)
            => Create(factory, configHub, publisherId);

        private static async Task<HttpClient> Create(IHttpClientFactory factory, IConfigHubClient configHub, Guid publisherId)
        {
            var address = await configHub.GetString(AddressKey, publisherId)
                ?? throw new InvalidOperationException($"The config hub has no '{AddressKey}'.");
            var client = factory.CreateClient(Name);
            client.BaseAddress = new Uri(address);
            return client;
        }
    }

    /// <summary>A channel the publisher's external API holds for a customer; Type is Email, Phone or Telegram.</summary>
    public class ExternalChannel
    {
        public string Type { get; set; } = null!;
        public string Value { get; set; } = null!;
        public bool IsVerified { get; set; }
    }

    /// <summary>
    /// POST /v4/events keeps each event in Events, in order. POST /v4/operations answers the
    /// Get{Type}FromExternalApi operations from the external channels of the operation's customer.
    /// Any other request gets 404.
    /// </summary>
    public class ScenariosApiHandler(IDictionary<string, List<ExternalChannel>> externalChannels) : HttpMessageHandler
    {
        private const string OperationPrefix = "Get";
        private const string OperationSuffix = "FromExternalApi";

        public ConcurrentQueue<Event> Events { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request.Method != HttpMethod.Post || request.Content is null)
                return new HttpResponseMessage(HttpStatusCode.NotFound);

            var body = await request.Content.ReadAsStringAsync(ct);
            switch (request.RequestUri?.AbsolutePath)
            {
                case "/v4/events":
                    Events.Enqueue(JsonConvert.DeserializeObject<Event>(body)!);
                    return new HttpResponseMessage(HttpStatusCode.OK);
                case "/v4/operations":
                    var operation = JsonConvert.DeserializeObject<Operation>(body)!;
                    return new HttpResponseMessage(HttpStatusCode.OK)
                    {
                        Content = new StringContent(Answer(operation).ToString(), Encoding.UTF8, "application/json")
                    };
                default:
                    return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
        }

        private JObject Answer(Operation operation)
        {
            var type = operation.Type.StartsWith(OperationPrefix) && operation.Type.EndsWith(OperationSuffix)
                ? operation.Type[OperationPrefix.Length..^OperationSuffix.Length]
                : null;
            var channel = type is null || !externalChannels.TryGetValue(operation.CustomerId, out var channels)
                ? null
                : channels.FirstOrDefault(x => x.Type == type);

            return channel is null
                ? new JObject
                {
                    ["type"] = type,
                    ["isVerified"] = null,
                    ["communicationValue"] = null,
                    ["errors"] = new JArray($"No {type ?? operation.Type} channel for customer '{operation.CustomerId}'.")
                }
                : new JObject
                {
                    ["type"] = type,
                    ["isVerified"] = channel.IsVerified,
                    ["communicationValue"] = channel.Value,
                    ["errors"] = new JArray()
                };
        }
    }
}
