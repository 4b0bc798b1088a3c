/*
 * Records in Redis that a communication channel was verified by writing the string "true" under a
 * key built from publisher id, request key and channel type. The entry's expiry is taken from the
 * publisher's verification config.
 */
using MediatR;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerCommunications.Contracts.ChannelVerificationCache.Add;
using Core.RedisStorage;
using StackExchange.Redis;

namespace PublisherBackend.CustomerCommunications.ChannelVerificationCache.Add;

public class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly IDatabase _cache;
    private readonly IConfigHubClient _configHub;
    private const int DefaultCacheTimeOutInHours = 1;

    public CommandHandler(IRedisDatabaseProvider cache, IConfigHubClient configHub)
    {
        _cache = cache.GetDatabase(2);
        _configHub = configHub;
    }

    protected override async Task Handle(Command request, CancellationToken ct)
    {
        var config = await _configHub.GetValue<CommunicationChannelsVerificationConfig>(
            "customerManagement.communicationChannelsVerification", request.PublisherId);
        // A missing config or a missing timeout both fall back to the one-hour default.
        var ttl = config?.ActionVerificationTimeOut?.ToTtl() ?? TimeSpan.FromHours(DefaultCacheTimeOutInHours);
        var key = Consts.GetKey(request.PublisherId, request.Key, request.ChannelType);
        // Writing to an existing key overwrites its value and resets its expiry.
        await _cache.StringSetAsync(key, "true", ttl);
    }
}
