// Stand-in for Volo.Abp.Caching: a typed cache. Nothing in this tree stores an item, so removing one
// has nothing to remove.
namespace Volo.Abp.Caching;

public interface IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
{
    Task RemoveAsync(TCacheKey key);
}

public class MemoryDistributedCache<TCacheItem, TCacheKey> : IDistributedCache<TCacheItem, TCacheKey>
    where TCacheItem : class where TCacheKey : notnull
{
    public Task RemoveAsync(TCacheKey key) => Task.CompletedTask;
}
