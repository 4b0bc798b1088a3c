/*
 * Reports whether a verification flag is set by reading the Redis string stored under the key from
 * Consts.GetKey.
 */
using MediatR;
using StackExchange.Redis;
using System.Threading;
using System.Threading.Tasks;
using Core.RedisStorage;
using PublisherBackend.CustomerCommunications.Contracts.ChannelVerificationCache.Get;

namespace PublisherBackend.CustomerCommunications.ChannelVerificationCache.Get
{
	public class QueryHandler : IRequestHandler<Query, bool>
	{
		private readonly IDatabase _cache;

		public QueryHandler(IRedisDatabaseProvider cache)
		{
			_cache = cache.GetDatabase(2);
		}

		public async Task<bool> Handle(Query request, CancellationToken ct)
		{
			var key = Consts.GetKey(request.PublisherId, request.Key, request.ChannelType);
			var value = await _cache.StringGetAsync(key);
			// A missing key or a value that does not parse leaves boolValue false, so the query
			// answers false.
			bool.TryParse((string)value, out var boolValue);
			return boolValue;
		}
	}
}
