/*
 * Decides whether the current user counts as an administrator by checking, in order, the user
 * name, a wildcard permission claim, a comma-separated role claim and the Roles collection. The
 * first check that matches returns true.
 */
using System;
using System.Linq;
using Volo.Abp.Users;

namespace FoodLabeling.Application.Helpers;

public static class ReportsRoleHelper
{
    public static bool IsAdminRole(ICurrentUser currentUser)
    {
        // An unauthenticated user is rejected here, even if it carries an admin role or wildcard
        // permission claim.
        if (currentUser.Id == null)
        {
            return false;
        }

        // 先看用户名（最稳定）
        var userName = currentUser.UserName?.Trim();
        if (!string.IsNullOrWhiteSpace(userName) &&
            string.Equals(userName, "admin", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // 再看权限claim里是否有超级管理员标识
        var permissionClaims = currentUser.FindClaims("Permission");
        // Only an exact ordinal match of the trimmed value counts, so a partial wildcard such as
        // one with a different middle segment does not grant admin.
        if (permissionClaims.Any(claim =>
                !string.IsNullOrWhiteSpace(claim.Value) &&
                string.Equals(claim.Value.Trim(), "*:*:*", StringComparison.Ordinal)))
        {
            return true;
        }

        // 再看角色claim是否包含admin
        var roleClaim = currentUser.FindClaims("Roles").Select(x => x.Value).FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(roleClaim))
        {
            var roles = roleClaim.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (roles.Any(r => string.Equals(r, "admin", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        // 最后兜底看 Roles 集合
        if (currentUser.Roles != null)
        {
            foreach (var role in currentUser.Roles)
            {
                if (!string.IsNullOrWhiteSpace(role) &&
                    string.Equals(role.Trim(), "admin", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
