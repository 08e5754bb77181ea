// Stand-in for Yi.Framework.Rbac.Domain: the account and user managers.
using System.Security.Cryptography;
using Yi.Framework.Rbac.Domain.Entities;
using Yi.Framework.SqlSugarCore.Abstractions;

namespace Yi.Framework.Rbac.Domain.Managers;

public interface IAccountManager
{
    string CreateRefreshToken(Guid userId);
}

public class AccountManager : IAccountManager
{
    public string CreateRefreshToken(Guid userId) => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}

public class UserManager(ISqlSugarRepository<UserRoleEntity> userRoleRepository)
{
    // Replaces each user's roles with the given set (an empty set clears them).
    public async Task GiveUserSetRoleAsync(List<Guid> userIds, List<Guid> roleIds)
    {
        foreach (var userId in userIds)
        {
            await userRoleRepository.DeleteAsync(x => x.UserId == userId);
            if (roleIds.Count > 0)
            {
                await userRoleRepository.InsertRangeAsync(roleIds.Select(roleId => new UserRoleEntity { UserId = userId, RoleId = roleId }).ToList());
            }
        }
    }
}
