/*
 * Serves list, detail, create, update, batch soft-delete and tree queries over menu (permission)
 * rows through a SqlSugar client. Every read skips rows whose IsDeleted flag is set, and delete
 * only sets that flag. Create and update trim the input and turn a blank parent into "0". Both
 * then re-read the saved row through GetAsync, so callers get the same DTO as the detail query.
 * GetTreeAsync loads all live rows, attaches each one to its parent by Id, and returns the
 * top-level nodes with every level sorted by OrderNum, highest first.
 */
using FoodLabeling.Application.Contracts.Dtos.RbacMenu;
using FoodLabeling.Application.Contracts.IServices;
using FoodLabeling.Application.Services.DbModels;
using Microsoft.AspNetCore.Mvc;
using SqlSugar;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Yi.Framework.SqlSugarCore.Abstractions;
namespace FoodLabeling.Application.Services;
/// <summary>
/// 权限（菜单）表 应用服务
/// </summary>
public class RbacMenuAppService : ApplicationService, IRbacMenuAppService
{
    /// <summary>
    /// Every query and command in this service goes through this context's SqlSugarClient.
    /// </summary>
    private readonly ISqlSugarDbContext _dbContext;
    public RbacMenuAppService(ISqlSugarDbContext dbContext)
    {
        _dbContext = dbContext;
    }
    /// <summary>
    /// 权限（菜单）表查询列表
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<List<RbacMenuGetListOutputDto>> GetListAsync([FromQuery] RbacMenuGetListInputVo input)
    {
        // The database sorts these rows by OrderNum in ascending order.
        var menus = await _dbContext.SqlSugarClient.Queryable<MenuDbEntity>()
            .Where(x => x.IsDeleted == false)
            .OrderBy(x => x.OrderNum)
            .ToListAsync();
        // Each row is mapped with a null MenuName replaced by an empty string.
        return menus
            .Select(x => new RbacMenuGetListOutputDto
            {
                Id = x.Id,
                ParentId = x.ParentId,
                MenuName = x.MenuName ?? string.Empty,
                RouterName = x.RouterName,
                Router = x.Router,
                PermissionCode = x.PermissionCode,
                MenuType = x.MenuType,
                MenuSource = x.MenuSource,
                OrderNum = x.OrderNum,
                State = x.State
            })
            .ToList();
    }

    /// <summary>
    /// 权限（菜单）表详情
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public async Task<RbacMenuGetListOutputDto> GetAsync(string id)
    {
        // An id that is missing or soft-deleted matches no row here, and the check below turns
        // that into a user-facing exception.
        var entity = await _dbContext.SqlSugarClient.Queryable<MenuDbEntity>()
            .Where(x => x.Id == id && x.IsDeleted == false)
            .SingleAsync();
        if (entity == null)
        {
            throw new UserFriendlyException("权限不存在");
        }
        return new RbacMenuGetListOutputDto
        {
            Id = entity.Id,
            ParentId = entity.ParentId,
            MenuName = entity.MenuName ?? string.Empty,
            RouterName = entity.RouterName,
            Router = entity.Router,
            PermissionCode = entity.PermissionCode,
            MenuType = entity.MenuType,
            MenuSource = entity.MenuSource,
            OrderNum = entity.OrderNum,
            State = entity.State
        };
    }

    /// <summary>
    /// 权限（菜单）表创建
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<RbacMenuGetListOutputDto> CreateAsync([FromBody] RbacMenuCreateInputVo input)
    {
        // The name is trimmed before the blank check, so "  " is rejected and " Foo " is stored as
        // "Foo".
        var menuName = input.MenuName?.Trim();
        if (string.IsNullOrWhiteSpace(menuName))
        {
            throw new UserFriendlyException("权限名称不能为空");
        }
        // This is local server time from DateTime.Now, not UTC.
        var now = DateTime.Now;
        // The new row gets a fresh GUID string as its Id. A blank ParentId is stored as "0", which
        // GetTreeAsync treats as a top-level marker.
        var entity = new MenuDbEntity
        {
            Id = GuidGenerator.Create().ToString(),
            MenuName = menuName,
            ParentId = string.IsNullOrWhiteSpace(input.ParentId) ? "0" : input.ParentId.Trim(),
            MenuType = input.MenuType,
            MenuSource = input.MenuSource,
            PermissionCode = input.PermissionCode?.Trim(),
            Router = input.Router?.Trim(),
            Component = input.Component?.Trim(),
            OrderNum = input.OrderNum,
            State = input.State,
            IsDeleted = false,
            CreationTime = now,
            IsCache = false,
            IsLink = false,
            IsShow = true,
            ConcurrencyStamp = string.Empty
        };
        // The inserted row is read back through GetAsync so the returned DTO shows what the
        // database now holds.
        await _dbContext.SqlSugarClient.Insertable(entity).ExecuteCommandAsync();
        return await GetAsync(entity.Id);
    }

    /// <summary>
    /// 权限（菜单）表更新
    /// </summary>
    /// <param name="id"></param>
    /// <param name="input"></param>
    /// <returns></returns>
    public async Task<RbacMenuGetListOutputDto> UpdateAsync(string id, [FromBody] RbacMenuUpdateInputVo input)
    {
        // Only an existing row that is not soft-deleted can be updated.
        var entity = await _dbContext.SqlSugarClient.Queryable<MenuDbEntity>()
            .Where(x => x.Id == id && x.IsDeleted == false)
            .SingleAsync();
        if (entity == null)
        {
            throw new UserFriendlyException("权限不存在");
        }

        var menuName = input.MenuName?.Trim();
        if (string.IsNullOrWhiteSpace(menuName))
        {
            throw new UserFriendlyException("权限名称不能为空");
        }

        entity.MenuName = menuName;
        // A blank parent is turned into "0" here, the same as in CreateAsync.
        entity.ParentId = string.IsNullOrWhiteSpace(input.ParentId) ? "0" : input.ParentId.Trim();
        entity.MenuType = input.MenuType;
        entity.MenuSource = input.MenuSource;
        entity.PermissionCode = input.PermissionCode?.Trim();
        entity.Router = input.Router?.Trim();
        entity.Component = input.Component?.Trim();
        entity.OrderNum = input.OrderNum;
        entity.State = input.State;
        // CreationTime is left as loaded. Columns that the input does not carry, such as IsShow or
        // IsLink, keep their stored values because the loaded entity is written back whole.
        entity.LastModificationTime = DateTime.Now;

        // The full entity is written, limited by Id to this one row.
        await _dbContext.SqlSugarClient.Updateable(entity)
            .Where(x => x.Id == entity.Id)
            .ExecuteCommandAsync();
        return await GetAsync(entity.Id);
    }

    /// <summary>
    /// 权限（菜单）表批量删除
    /// </summary>
    /// <param name="ids"></param>
    /// <returns></returns>
    public async Task DeleteAsync([FromBody] List<string> ids)
    {
        // A null list becomes empty, blank ids are dropped, and the rest are trimmed and then
        // de-duplicated. For example, [" a", "a", "", null] becomes ["a"].
        var idList = ids
            ?.Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct()
            .ToList() ?? new List<string>();
        // An empty list returns without touching the database.
        if (idList.Count == 0)
        {
            return;
        }

        // This is a soft delete that sets only the IsDeleted column. Children of a deleted row are
        // not changed.
        await _dbContext.SqlSugarClient.Updateable<MenuDbEntity>()
            .SetColumns(x => new MenuDbEntity
            {
                IsDeleted = true
            })
            .Where(x => idList.Contains(x.Id))
            .ExecuteCommandAsync();
    }

    public async Task<List<RbacMenuTreeDto>> GetTreeAsync()
    {
        // Rows arrive with the highest OrderNum first. SortTree sorts each level again after
        // linking.
        var list = await _dbContext.SqlSugarClient.Queryable<MenuDbEntity>()
            .Where(x => x.IsDeleted == false)
            .OrderBy(x => x.OrderNum, OrderByType.Desc)
            .ToListAsync();
        // Each node starts with its own empty Children list, so linking below can append to it.
        var nodes = list.Select(m => new RbacMenuTreeDto
        {
            Id = m.Id,
            IsDeleted = m.IsDeleted,
            CreationTime = m.CreationTime,
            CreatorId = m.CreatorId,
            LastModifierId = m.LastModifierId,
            LastModificationTime = m.LastModificationTime,
            OrderNum = m.OrderNum,
            State = m.State,
            MenuName = m.MenuName ?? string.Empty,
            RouterName = m.RouterName,
            MenuType = m.MenuType,
            PermissionCode = m.PermissionCode,
            ParentId = m.ParentId,
            MenuIcon = m.MenuIcon,
            Router = m.Router,
            IsLink = m.IsLink,
            IsCache = m.IsCache,
            IsShow = m.IsShow,
            Remark = m.Remark,
            Component = m.Component,
            MenuSource = m.MenuSource,
            Query = m.Query,
            ConcurrencyStamp = m.ConcurrencyStamp,
            Children = new List<RbacMenuTreeDto>()
        }).ToList();
        
        // Nodes are indexed by Id. When Ids repeat, the first node wins, and nodes with a blank Id
        // can never be found as a parent.
        var nodeById = nodes
            .Where(x => !string.IsNullOrWhiteSpace(x.Id))
            .GroupBy(x => x.Id!)
            .ToDictionary(g => g.Key, g => g.First());
        
        foreach (var node in nodes)
        {
            node.Children ??= new List<RbacMenuTreeDto>();
            // A parent of "0" or the all-zero GUID marks a top-level node, which is not attached
            // to anything.
            var parentId = string.IsNullOrWhiteSpace(node.ParentId) ? "0" : node.ParentId.Trim();
            if (parentId == "0" || parentId == "00000000-0000-0000-0000-000000000000")
            {
                continue;
            }
            // A node whose parent is not among the loaded rows is not attached here. The root
            // filter below picks it up instead.
            if (nodeById.TryGetValue(parentId, out var parent))
            {
                parent.Children ??= new List<RbacMenuTreeDto>();
                parent.Children.Add(node);
            }
        }
        
        // The roots are the nodes with a top-level marker plus orphans. For example, if parent P
        // is soft-deleted, its child C whose ParentId is P shows up at the top level.
        var roots = nodes
            .Where(n =>
            {
                var pid = string.IsNullOrWhiteSpace(n.ParentId) ? "0" : n.ParentId.Trim();
                return pid == "0" || pid == "00000000-0000-0000-0000-000000000000" || !nodeById.ContainsKey(pid);
            })
            .ToList();
        SortTree(roots);
        return roots;
    }

    private static void SortTree(List<RbacMenuTreeDto> nodes)
    {
        // Siblings are sorted by OrderNum, highest first. List.Sort is not stable, so siblings
        // with equal OrderNum may come out in any order.
        nodes.Sort((a, b) => b.OrderNum.CompareTo(a.OrderNum));
        foreach (var node in nodes)
        {
            // The sort recurses only into nodes that have children.
            if (node.Children is { Count: > 0 })
            {
                SortTree(node.Children);
            }
        }
    }
}
