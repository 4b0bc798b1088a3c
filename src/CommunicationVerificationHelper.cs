/*
 * Produces salted SHA-256 verification codes, turns them into confirmation links and, for email
 * channels only, posts a "CommunicationChannelValidationRequested" event carrying that link to the
 * publisher's event API. It also keeps a flag in Redis database 2, keyed by publisher, customer,
 * channel type and value. The flag expires after a per-publisher timeout, or after one hour. The
 * code is deterministic, so the same customer, type, value and salt always yield the same
 * 64-character hex string. The cache methods are independent of sending; callers choose when to
 * set, read or clear the flag.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Core.RedisStorage;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.Model.Enums;
using PublisherBackend.Scenarios.Events;
using StackExchange.Redis;

namespace PublisherBackend.CustomerCommunications;

public class CommunicationVerificationHelper : ICommunicationVerificationHelper
{
    /// <summary>
    /// Supplies the salt appended to every code source; changing it changes every code generated
    /// afterwards.
    /// </summary>
    private readonly VerificationOptions _verificationOptions;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfigHubClient _configHub;
    private readonly IDatabase _cache;

    private const string KeyTemplate = "communication-channel-verification-link.{0}.{1}.{2}.{3}";
    private const int DefaultCacheTimeOutInHours = 1;

    public CommunicationVerificationHelper(
        IOptions<VerificationOptions> verificationOptions,
        IHttpClientFactory httpClientFactory,
        IConfigHubClient configHub,
        IRedisDatabaseProvider cache)
    {
        _verificationOptions = verificationOptions.Value;
        _httpClientFactory = httpClientFactory;
        _configHub = configHub;
        _cache = cache.GetDatabase(2);
    }

    public string GenerateVerificationCode(string customerId, string communicationValue, CustomerCommunicationType type)
    {
        var source = string.Join(':', [customerId, ((int)type).ToString(), communicationValue.Replace("\r\n", "").Replace("\n", ""), _verificationOptions.Salt]);

        using var hash = SHA256.Create();
        
        hash.Initialize();

        var stringBytes = Encoding.UTF8.GetBytes(source);
        var tokenHashBytes = hash.ComputeHash(stringBytes);

        // Each of the 32 hash bytes becomes two lowercase hex digits.
        return string.Join(string.Empty, tokenHashBytes.Select(x => x.ToString("x2")));
    }

    public async Task SendVerificationEventAsync(CustomerCommunication channel, CancellationToken ct)
    {
        if (channel.Type != CustomerCommunicationType.Email)
            return;

        // Email channels must carry a DefEmail value object; any other object makes the cast null,
        // and the property access then throws.
        var customerEmail = (channel.ValueObject as DefEmail)!.Email;
        var code = GenerateVerificationCode(channel.CustomerId, customerEmail, channel.Type);
        var link = await GetVerificationLinkAsync(channel.PublisherId, channel.Id, code);

        var eventObject = new Event
        {
            Id = Guid.NewGuid().ToString("N"),
            CustomerId = channel.CustomerId,
            PublisherId = channel.PublisherId,
            Type = "CommunicationChannelValidationRequested",
            Definition = Newtonsoft.Json.Linq.JObject.FromObject(new
            {
                CustomerId = channel.CustomerId,
                Link = link,
                Email = customerEmail
            })
        };

        var content = new StringContent(JsonConvert.SerializeObject(eventObject), Encoding.UTF8, "application/json");
        var client = await _httpClientFactory.CreateEventHttpClient(_configHub, channel.PublisherId);

        await client.PostAsync("/v4/events", content, ct);
    }

    public async Task AddToCacheAsync(Guid publisherId, string customerId, CustomerCommunicationType type, string value)
    {
        var timeout = await _configHub.GetValue<CommunicationChannelsVerificationConfig>("customerManagement.communicationChannelsVerification", publisherId);

        // Falls back to one hour when the publisher has no config or no link timeout.
        var cacheTimeout = timeout?.VerificationLinkTimeOut?.ToTtl()
            ?? TimeSpan.FromHours(DefaultCacheTimeOutInHours);
        
        await _cache.StringSetAsync(GetCacheKey(publisherId, customerId, type, value), "true", cacheTimeout);
    }

    public async Task<bool> GetFromCacheAsync(Guid publisherId, string customerId, CustomerCommunicationType type, string value)
    {
        // A missing key reads as null, which fails to parse and yields false; only a stored
        // boolean string yields true.
        _ = bool.TryParse((string?)await _cache.StringGetAsync(GetCacheKey(publisherId, customerId, type, value)), out var isCached);
        return isCached;
    }

    public async Task RemoveFromCacheAsync(Guid publisherId, string customerId, CustomerCommunicationType type, string value)
    {
        await _cache.KeyDeleteAsync(GetCacheKey(publisherId, customerId, type, value));
    }

    private async Task<string> GetVerificationLinkAsync(Guid publisherId, Guid channelId, string code)
    {
        var domain = await _configHub.GetString("mainDomain", publisherId);
        return $"https://{domain}/api/communication-channels/{channelId}/confirm?code={code}";
    }

    private string GetCacheKey(Guid publisherId, string customerId, CustomerCommunicationType type, string value)
    {
        return string.Format(KeyTemplate, publisherId, customerId, type, value);
    }
}
