// Stand-in for Yi.Framework.Rbac.Domain.Shared: the user-info cache entry and its key.
namespace Yi.Framework.Rbac.Domain.Shared.Caches;

public class UserInfoCacheItem
{
}

public record UserInfoCacheKey(Guid UserId);
