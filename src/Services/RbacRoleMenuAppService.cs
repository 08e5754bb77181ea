/*
 * Manages which menus a role grants: it fully replaces a role's menu links, reads them back, and
 * removes selected ones. Set and remove first require a non-deleted role and de-duplicate the
 * given menu ids. Set also keeps only the ids of existing, non-deleted menus before writing.
 */
using FoodLabeling.Application.Contracts.Dtos.RbacRoleMenu;
using FoodLabeling.Application.Contracts.IServices;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;
using Yi.Framework.Rbac.Domain.Entities;
using Yi.Framework.SqlSugarCore.Abstractions;

namespace FoodLabeling.Application.Services;

public class RbacRoleMenuAppService : ApplicationService, IRbacRoleMenuAppService
{
    private readonly ISqlSugarRepository<RoleAggregateRoot, Guid> _roleRepository;
    private readonly ISqlSugarRepository<MenuAggregateRoot, Guid> _menuRepository;
    private readonly ISqlSugarRepository<RoleMenuEntity> _roleMenuRepository;

    public RbacRoleMenuAppService(
        ISqlSugarRepository<RoleAggregateRoot, Guid> roleRepository,
        ISqlSugarRepository<MenuAggregateRoot, Guid> menuRepository,
        ISqlSugarRepository<RoleMenuEntity> roleMenuRepository)
    {
        _roleRepository = roleRepository;
        _menuRepository = menuRepository;
        _roleMenuRepository = roleMenuRepository;
    }

    [UnitOfWork]
    /// <summary>
    /// 设置角色菜单（全量覆盖）。
    /// </summary>
    public async Task SetAsync([FromBody] RbacRoleMenuSetInputVo input)
    {
        var role = await _roleRepository.GetSingleAsync(x => x.Id == input.RoleId && x.IsDeleted == false);
        if (role == null)
        {
            throw new Volo.Abp.UserFriendlyException("角色不存在");
        }

        // Duplicates collapse and null becomes empty; an empty list clears every link the role
        // has, so setting no menus revokes all of them.
        var menuIds = input.MenuIds?.Distinct().ToList() ?? [];
        if (menuIds.Count == 0)
        {
            await _roleMenuRepository.DeleteAsync(x => x.RoleId == input.RoleId);
            return;
        }

        // Unknown or deleted menu ids are dropped silently: for input [A, A, B, X] with X absent,
        // Distinct gives [A, B, X] and this query yields [A, B], so two rows are written.
        var existMenuIds = await _menuRepository._DbQueryable
            .Where(x => x.IsDeleted == false)
            .Where(x => menuIds.Contains(x.Id))
            .Select(x => x.Id)
            .ToListAsync();

        // Old links are deleted before the new set is inserted, inside the unit of work, so the
        // role ends up linked to exactly the filtered list.
        await _roleMenuRepository.DeleteAsync(x => x.RoleId == input.RoleId);

        var rows = existMenuIds.Select(menuId => new RoleMenuEntity
        {
            RoleId = input.RoleId,
            MenuId = menuId
        }).ToList();

        // If none of the given ids matched a menu, the role is left with no links at all.
        if (rows.Count > 0)
        {
            await _roleMenuRepository.InsertRangeAsync(rows);
        }
    }

    /// <summary>
    /// 获取角色已授权菜单ID集合。
    /// </summary>
    public async Task<List<Guid>> GetMenuIdsAsync([FromQuery] Guid roleId)
    {
        // There is no role check here; an unknown or deleted role id simply returns whatever link
        // rows match, often an empty list.
        return await _roleMenuRepository._DbQueryable
            .Where(x => x.RoleId == roleId)
            .Select(x => x.MenuId)
            .ToListAsync();
    }

    [UnitOfWork]
    /// <summary>
    /// 按角色移除指定菜单（menuIds 为空时不做任何操作）。
    /// </summary>
    public async Task RemoveAsync([FromBody] RbacRoleMenuRemoveInputVo input)
    {
        var role = await _roleRepository.GetSingleAsync(x => x.Id == input.RoleId && x.IsDeleted == false);
        if (role == null)
        {
            throw new Volo.Abp.UserFriendlyException("角色不存在");
        }

        var menuIds = input.MenuIds?.Distinct().ToList() ?? [];
        if (menuIds.Count == 0)
        {
            return;
        }

        // The empty case has already returned, so this filter always applies: only this role's
        // links to the listed menus are deleted, and ids with no link are ignored.
        await _roleMenuRepository._Db.Deleteable<RoleMenuEntity>()
            .Where(x => x.RoleId == input.RoleId)
            .WhereIF(menuIds.Count > 0, x => menuIds.Contains(x.MenuId))
            .ExecuteCommandAsync();
    }
}
