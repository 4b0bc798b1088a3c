/*
 * Reports how many seconds remain before the email lock for a publisher and customer expires,
 * reading that lock key's time-to-live from Redis. Other communication types get no lock id and
 * yield null, as does an email whose lock is not held.
 */
using MediatR;
using PublisherBackend.CustomerCommunications.Verify;
using PublisherBackend.Model.Enums;
using StackExchange.Redis;
using Core.Locking;
using Core.RedisStorage;

namespace PublisherBackend.CustomerCommunications.TimeoutRetriever;

public class QueryHandler(ILockManager lockManager, IRedisDatabaseProvider cache) : IRequestHandler<Query, double?>
{
    private readonly ILockManager _lockManager = lockManager;
    private readonly IDatabase _cache = cache.GetDatabase();

    public async Task<double?> Handle(Query request, CancellationToken ct)
    {
        var lockId = request.Type is CustomerCommunicationType.Email
            ? CacheKeyBuilder.GetEmailLockId(request.PublisherId, request.CustomerId)
            : string.Empty;
        
        double? timeoutInSeconds = default;

        if (!string.IsNullOrEmpty(lockId) && await _lockManager.IsLocked(lockId))
        {
            // A key with no expiry, or one removed after the lock check, gives a null TTL and so a
            // null result.
            var lastAttemptKeyTimeToLive = _cache.KeyTimeToLive(lockId);

            timeoutInSeconds = lastAttemptKeyTimeToLive?.TotalSeconds;
        }

        return timeoutInSeconds;
    }
}
