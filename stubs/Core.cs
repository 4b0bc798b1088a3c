// Stand-in for Core, the back end's shared library: only the members this library calls, with working code.
using StackExchange.Redis;

namespace Core.Storage.EntityFrameworkCore
{
    public interface ISoftDeletable
    {
        DateTime? DeletedAt { get; }
    }

    public static class QueryableExtensions
    {
        /// <summary>Keeps the rows whose DeletedAt is null.</summary>
        public static IQueryable<T> NotDeleted<T>(this IQueryable<T> query) where T : ISoftDeletable
            => query.Where(x => x.DeletedAt == null);
    }
}

namespace Core.Exceptions
{
    public class NotFoundException : Exception
    {
        public NotFoundException() : base("Not found.")
        {
        }

        public NotFoundException(string message) : base(message)
        {
        }
    }
}

namespace Core.Extensions
{
    public static class EnumerableExtensions
    {
        public static bool Empty<T>(this IEnumerable<T> source) => !source.Any();
    }
}

namespace Core.Contracts
{
    public static class ObjectExtensions
    {
        public static T As<T>(this object value) => (T)value;
    }

    /// <summary>A request for one page: Page is zero-based.</summary>
    public interface IPageableRequest
    {
        int? Page { get; }
        int? Size { get; }
    }

    public static class PageableRequestExtensions
    {
        public const int DefaultSize = 20;

        /// <summary>A missing or negative page is the first; a missing or non-positive size is the default.</summary>
        public static (int Page, int Size) GetNormalizedValues(this IPageableRequest request)
            => (Math.Max(request.Page ?? 0, 0), request.Size is > 0 ? request.Size.Value : DefaultSize);
    }

    /// <summary>One page of items, with Total counting all items before paging.</summary>
    public class PageableReadOnlyCollection<T>(long total, IList<T> items) : System.Collections.ObjectModel.ReadOnlyCollection<T>(items)
    {
        public long Total { get; } = total;
    }
}

namespace Core.RedisStorage
{
    public interface IRedisDatabaseProvider
    {
        IDatabase GetDatabase(int db = -1);
    }

    public class RedisDatabaseProvider(IConnectionMultiplexer connection) : IRedisDatabaseProvider
    {
        public IDatabase GetDatabase(int db = -1) => connection.GetDatabase(db);
    }
}

namespace Core.Locking
{
    using Core.RedisStorage;

    public interface ILockManager
    {
        Task<bool> IsLocked(string id);

        /// <summary>
        /// Takes the lock for ttl, or gives null when it is held. Disposing the handle does not release
        /// the lock: it lasts until the ttl runs out.
        /// </summary>
        Task<IDisposable?> TryAcquireNonDisposable(string id, TimeSpan ttl);
    }

    /// <summary>The lock is the Redis key id itself, in the default database.</summary>
    public class RedisLockManager(IRedisDatabaseProvider redis) : ILockManager
    {
        public Task<bool> IsLocked(string id) => redis.GetDatabase().KeyExistsAsync(id);

        public async Task<IDisposable?> TryAcquireNonDisposable(string id, TimeSpan ttl)
        {
            var acquired = await redis.GetDatabase().StringSetAsync(id, Guid.NewGuid().ToString("N"), ttl, When.NotExists);
            return acquired ? new Handle() : null;
        }

        private sealed class Handle : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
