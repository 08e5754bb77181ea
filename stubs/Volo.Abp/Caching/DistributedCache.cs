// Stand-in for Volo.Abp.Caching: a typed cache, kept in memory.
using System.Collections.Concurrent;

namespace Volo.Abp.Caching;

public interface IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
{
    Task RemoveAsync(TCacheKey key);
}

public class MemoryDistributedCache<TCacheItem, TCacheKey> : IDistributedCache<TCacheItem, TCacheKey>
    where TCacheItem : class where TCacheKey : notnull
{
    private readonly ConcurrentDictionary<TCacheKey, TCacheItem> _items = new();

    public Task RemoveAsync(TCacheKey key)
    {
        _items.TryRemove(key, out _);
        return Task.CompletedTask;
    }
}
