/*
 * Serves the signed-in user's session data: the menu tree, permission codes and role codes that go
 * with their account, plus a logout that drops the user's cached info. Menu loading picks the menu
 * rows, MapToNode turns each into a DTO, and BuildMenuTree nests them, with SortMenuTree ordering
 * every level. Both endpoints read the ambient CurrentUser, so they depend on an authenticated
 * request.
 */
using FoodLabeling.Application.Contracts.Dtos.AuthSession;
using FoodLabeling.Application.Contracts.IServices;
using FoodLabeling.Application.Services.DbModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Yi.Framework.Rbac.Domain.Entities;
using Yi.Framework.Rbac.Domain.Shared.Caches;
using Yi.Framework.SqlSugarCore.Abstractions;

namespace FoodLabeling.Application.Services;

/// <summary>
/// Every action requires an authenticated caller, yet both methods still check CurrentUser.Id.
/// </summary>
[Authorize]
public class AuthSessionAppService : ApplicationService, IAuthSessionAppService
{
    private readonly IDistributedCache<UserInfoCacheItem, UserInfoCacheKey> _userCache;
    private readonly ISqlSugarDbContext _dbContext;
    private readonly ISqlSugarRepository<UserAggregateRoot, Guid> _userRepository;

    public AuthSessionAppService(
        ISqlSugarDbContext dbContext,
        ISqlSugarRepository<UserAggregateRoot, Guid> userRepository,
        IDistributedCache<UserInfoCacheItem, UserInfoCacheKey> userCache)
    {
        _dbContext = dbContext;
        _userRepository = userRepository;
        _userCache = userCache;
    }

    /// <summary>
    /// Resolves the user from the repository, collects their visible menus, then derives the
    /// permission codes and tree from the same flat list so the two always agree.
    /// </summary>
    public virtual async Task<CurrentUserMenuPermissionsOutputDto> GetMyMenusAsync()
    {
        if (!CurrentUser.Id.HasValue)
            throw new UserFriendlyException("用户未登录");

        var userId = CurrentUser.Id.Value;
        var user = await _userRepository.GetByIdAsync(userId);
        if (user == null || user.IsDeleted)
            throw new UserFriendlyException("用户不存在");

        List<MenuDbEntity> menus;
        // The user named exactly "admin" (case-sensitive) bypasses role mapping and sees every
        // non-deleted menu.
        if ("admin".Equals(user.UserName))
        {
            menus = await _dbContext.SqlSugarClient.Queryable<MenuDbEntity>()
                .Where(x => x.IsDeleted == false)
                .ToListAsync();
        }
        else
        {
            var roleIds = await _dbContext.SqlSugarClient.Queryable<UserRoleEntity>()
                .Where(x => x.UserId == userId)
                .Select(x => x.RoleId)
                .ToListAsync();
            // Role-menu links are matched against the string form of the role ids, so they are
            // converted and deduplicated before the Contains query.
            var roleIdStrs = roleIds.Select(x => x.ToString()).Distinct().ToList();
            // A user with no roles, or whose roles grant no menus, gets empty menus and
            // permissions rather than an error; the early exits also avoid querying with an empty
            // id list.
            if (roleIdStrs.Count == 0)
            {
                menus = new List<MenuDbEntity>();
            }
            else
            {
                var menuIds = await _dbContext.SqlSugarClient.Queryable<RoleMenuDbEntity>()
                    .Where(x => roleIdStrs.Contains(x.RoleId))
                    .Select(x => x.MenuId)
                    .Distinct()
                    .ToListAsync();
                if (menuIds.Count == 0)
                    menus = new List<MenuDbEntity>();
                else
                {
                    menus = await _dbContext.SqlSugarClient.Queryable<MenuDbEntity>()
                        .Where(x => x.IsDeleted == false && menuIds.Contains(x.Id))
                        .ToListAsync();
                }
            }
        }

        // Flat order is OrderNum descending, then name; a menu with OrderNum 5 comes before one
        // with 3.
        var flat = menus.Select(MapToNode).OrderByDescending(x => x.OrderNum).ThenBy(x => x.MenuName).ToList();
        // Role codes come from the current user's claims, not from the role rows queried above;
        // blanks are dropped and the rest trimmed, deduplicated and sorted.
        var roles = CurrentUser.Roles?.ToList() ?? new List<string>();
        return new CurrentUserMenuPermissionsOutputDto
        {
            User = new CurrentUserBriefDto
            {
                Id = user.Id,
                UserName = user.UserName,
                Nick = user.Nick,
                Email = user.Email,
                Icon = user.Icon
            },
            RoleCodes = roles.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct().OrderBy(x => x).ToList(),
            PermissionCodes = flat
                .Where(x => !string.IsNullOrWhiteSpace(x.PermissionCode))
                .Select(x => x.PermissionCode!.Trim())
                .Distinct()
                .OrderBy(x => x)
                .ToList(),
            Menus = BuildMenuTree(flat)
        };
    }

    [HttpPost]
    public virtual async Task<bool> LogoutAsync()
    {
        if (!CurrentUser.Id.HasValue)
            return false;
        // Only the cached user-info entry is removed; the method returns false without touching
        // the cache when nobody is signed in.
        await _userCache.RemoveAsync(new UserInfoCacheKey(CurrentUser.Id.Value));
        return true;
    }

    private static List<CurrentUserMenuNodeDto> BuildMenuTree(List<CurrentUserMenuNodeDto> flat)
    {
        // Keeping the first node per Id prevents ToDictionary from throwing when the same menu
        // appears twice.
        var unique = flat.GroupBy(x => x.Id).Select(g => g.First()).ToList();
        var byId = unique.ToDictionary(n => n.Id, n => n);
        // Children are reset so each node starts empty before parents are linked.
        foreach (var n in unique)
            n.Children = new List<CurrentUserMenuNodeDto>();

        var roots = new List<CurrentUserMenuNodeDto>();
        foreach (var n in unique)
        {
            var pid = string.IsNullOrWhiteSpace(n.ParentId) ? "0" : n.ParentId.Trim();
            // A parent id of "0", blank, or the all-zero GUID text marks a top-level menu.
            if (pid == "0" || pid == "00000000-0000-0000-0000-000000000000")
            {
                roots.Add(n);
                continue;
            }

            // A node whose parent is not in the user's set, such as an ungranted or deleted
            // parent, is promoted to a root instead of being lost.
            if (byId.TryGetValue(pid, out var parent))
                parent.Children.Add(n);
            else
                roots.Add(n);
        }

        SortMenuTree(roots);
        return roots;
    }

    private static CurrentUserMenuNodeDto MapToNode(MenuDbEntity m)
    {
        return new CurrentUserMenuNodeDto
        {
            Id = m.Id,
            ParentId = string.IsNullOrWhiteSpace(m.ParentId) ? "0" : m.ParentId.Trim(),
            MenuName = m.MenuName ?? string.Empty,
            RouterName = m.RouterName,
            Router = m.Router,
            PermissionCode = m.PermissionCode,
            MenuType = m.MenuType,
            MenuSource = m.MenuSource,
            OrderNum = m.OrderNum,
            State = m.State,
            MenuIcon = m.MenuIcon,
            Component = m.Component,
            IsLink = m.IsLink,
            IsCache = m.IsCache,
            IsShow = m.IsShow,
            Query = m.Query,
            Remark = m.Remark
        };
    }

    private static void SortMenuTree(List<CurrentUserMenuNodeDto> level)
    {
        level.Sort((a, b) =>
        {
            // Higher OrderNum sorts first; ties fall back to an ordinal name comparison, so "A"
            // precedes "B" and uppercase precedes lowercase.
            var c = b.OrderNum.CompareTo(a.OrderNum);
            return c != 0 ? c : string.Compare(a.MenuName, b.MenuName, StringComparison.Ordinal);
        });
        foreach (var x in level)
        {
            if (x.Children.Count > 0)
                SortMenuTree(x.Children);
        }
    }
}
