/*
 * Provides paged listing, detail lookup, creation, update and bulk deletion of roles over SqlSugar
 * repositories. Lookups and duplicate checks in update skip rows with IsDeleted set. Create and
 * update trim and validate the name and code before writing, and both return the saved role by
 * calling GetAsync. The detail lookup adds the role's menu ids, read through the shared db
 * context. Deletion clears a role's menu, dept and user link rows before removing the roles
 * themselves.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;
using FoodLabeling.Application.Contracts.Dtos.RbacRole;
using FoodLabeling.Application.Contracts.IServices;
using FoodLabeling.Application.Services.DbModels;
using Microsoft.AspNetCore.Mvc;
using SqlSugar;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;
using Yi.Framework.SqlSugarCore.Abstractions;

namespace FoodLabeling.Application.Services;

public class RbacRoleAppService : ApplicationService, IRbacRoleAppService
{
    /// <summary>
    /// Used only by GetAsync, which queries the role-menu table through the raw SqlSugar client
    /// rather than a repository.
    /// </summary>
    private readonly ISqlSugarDbContext _dbContext;
    private readonly ISqlSugarRepository<Yi.Framework.Rbac.Domain.Entities.RoleAggregateRoot, Guid> _roleRepository;
    /// <summary>
    /// The menu, dept and user link repositories are used only by DeleteAsync, to clear rows tied
    /// to the removed roles.
    /// </summary>
    private readonly ISqlSugarRepository<Yi.Framework.Rbac.Domain.Entities.RoleMenuEntity> _roleMenuRepository;
    private readonly ISqlSugarRepository<Yi.Framework.Rbac.Domain.Entities.RoleDeptEntity> _roleDeptRepository;
    private readonly ISqlSugarRepository<Yi.Framework.Rbac.Domain.Entities.UserRoleEntity> _userRoleRepository;

    public RbacRoleAppService(
        ISqlSugarDbContext dbContext,
        ISqlSugarRepository<Yi.Framework.Rbac.Domain.Entities.RoleAggregateRoot, Guid> roleRepository,
        ISqlSugarRepository<Yi.Framework.Rbac.Domain.Entities.RoleMenuEntity> roleMenuRepository,
        ISqlSugarRepository<Yi.Framework.Rbac.Domain.Entities.RoleDeptEntity> roleDeptRepository,
        ISqlSugarRepository<Yi.Framework.Rbac.Domain.Entities.UserRoleEntity> userRoleRepository)
    {
        _dbContext = dbContext;
        _roleRepository = roleRepository;
        _roleMenuRepository = roleMenuRepository;
        _roleDeptRepository = roleDeptRepository;
        _userRoleRepository = userRoleRepository;
    }

    /// <summary>
    /// 分页获取角色列表。
    /// </summary>
    public async Task<PagedResultWithPageDto<RbacRoleGetListOutputDto>> GetListAsync([FromQuery] RbacRoleGetListInputVo input)
    {
        // RefAsync lets ToPageListAsync fill in the count of all matching rows before paging,
        // while the query itself returns only one page.
        RefAsync<int> totalCount = 0;
        var entities = await _roleRepository._DbQueryable
            .Where(x => x.IsDeleted == false)
            .WhereIF(!string.IsNullOrWhiteSpace(input.RoleName), x => x.RoleName!.Contains(input.RoleName!))
            .WhereIF(!string.IsNullOrWhiteSpace(input.RoleCode), x => x.RoleCode!.Contains(input.RoleCode!))
            .WhereIF(input.State.HasValue, x => x.State == input.State!.Value)
            .OrderBy(x => x.OrderNum)
            .OrderByDescending(x => x.CreationTime)
            .ToPageListAsync(input.SkipCount, input.MaxResultCount, totalCount);

        return new PagedResultWithPageDto<RbacRoleGetListOutputDto>(
            totalCount,
            entities.Select(x => new RbacRoleGetListOutputDto
            {
                Id = x.Id,
                RoleName = x.RoleName ?? string.Empty,
                RoleCode = x.RoleCode ?? string.Empty,
                Remark = x.Remark,
                DataScope = (int)x.DataScope,
                State = x.State,
                OrderNum = x.OrderNum
            }).ToList())
        {
            // The page is cut by SkipCount and MaxResultCount; PageNum and PageSize are only
            // echoed back into the result as given.
            PageIndex = input.PageNum,
            PageSize = input.PageSize
        };
    }



    /// <summary>
    /// 获取角色详情（包含菜单ID集合）。
    /// </summary>
    public async Task<RbacRoleGetOutputDto> GetAsync(Guid id)
    {
        var entity = await _roleRepository.GetSingleAsync(x => x.Id == id && x.IsDeleted == false);
        if (entity == null)
        {
            throw new Volo.Abp.UserFriendlyException("角色不存在");
        }

        // This table model holds RoleId as a string, so the Guid is converted before comparing; a
        // role with no links gets an empty list.
        var menuIds = await _dbContext.SqlSugarClient.Queryable<RoleMenuDbEntity>()
            .Where(x => x.RoleId == id.ToString())
            .Select(x => x.MenuId)
            .ToListAsync();

        return new RbacRoleGetOutputDto
        {
            Id = entity.Id,
            RoleName = entity.RoleName ?? string.Empty,
            RoleCode = entity.RoleCode ?? string.Empty,
            Remark = entity.Remark,
            DataScope = (int)entity.DataScope,
            State = entity.State,
            OrderNum = entity.OrderNum,
            MenuIds = menuIds
        };
    }

    /// <summary>
    /// 创建角色。
    /// </summary>
    public async Task<RbacRoleGetOutputDto> CreateAsync([FromBody] RbacRoleCreateInputVo input)
    {
        // Input is trimmed before the checks, so a name of only spaces fails as empty and the
        // stored values carry no leading or trailing spaces.
        var roleName = input.RoleName?.Trim();
        var roleCode = input.RoleCode?.Trim();
        if (string.IsNullOrWhiteSpace(roleName))
        {
            throw new Volo.Abp.UserFriendlyException("角色名称不能为空");
        }

        if (string.IsNullOrWhiteSpace(roleCode))
        {
            throw new Volo.Abp.UserFriendlyException("角色编码不能为空");
        }

        // A match on either field blocks creation: an existing role named "Admin" rejects a new
        // "Admin" whatever its code.
        var exists = await _roleRepository.IsAnyAsync(x => x.RoleCode == roleCode || x.RoleName == roleName);
        if (exists)
        {
            throw new Volo.Abp.UserFriendlyException("角色名称或编码已存在");
        }

        var entity = new Yi.Framework.Rbac.Domain.Entities.RoleAggregateRoot
        {
            RoleName = roleName,
            RoleCode = roleCode,
            Remark = input.Remark?.Trim(),
            DataScope = (Yi.Framework.Rbac.Domain.Shared.Enums.DataScopeEnum)input.DataScope,
            State = input.State,
            OrderNum = input.OrderNum
        };

        // With checkForDefault false, the Id is always assigned a fresh Guid from the ABP
        // generator before insert.
        Volo.Abp.Domain.Entities.EntityHelper.TrySetId(entity, () => GuidGenerator.Create(), false);
        await _roleRepository.InsertAsync(entity);
        // Re-reading through GetAsync returns the same shape as a detail lookup, menu ids
        // included.
        return await GetAsync(entity.Id);
    }

    /// <summary>
    /// 更新角色基本信息。
    /// </summary>
    public async Task<RbacRoleGetOutputDto> UpdateAsync(Guid id, [FromBody] RbacRoleUpdateInputVo input)
    {
        // Existence is checked before input validation, so an unknown id reports the missing role
        // even when the input is also invalid.
        var entity = await _roleRepository.GetSingleAsync(x => x.Id == id && x.IsDeleted == false);
        if (entity == null)
        {
            throw new Volo.Abp.UserFriendlyException("角色不存在");
        }

        var roleName = input.RoleName?.Trim();
        var roleCode = input.RoleCode?.Trim();
        if (string.IsNullOrWhiteSpace(roleName))
        {
            throw new Volo.Abp.UserFriendlyException("角色名称不能为空");
        }

        if (string.IsNullOrWhiteSpace(roleCode))
        {
            throw new Volo.Abp.UserFriendlyException("角色编码不能为空");
        }

        // Excluding the role itself lets an update keep its own name and code; only other
        // non-deleted roles count as clashes.
        var exists = await _roleRepository._DbQueryable
            .Where(x => x.Id != entity.Id && x.IsDeleted == false)
            .AnyAsync(x => x.RoleCode == roleCode || x.RoleName == roleName);
        if (exists)
        {
            throw new Volo.Abp.UserFriendlyException("角色名称或编码已存在");
        }

        entity.RoleName = roleName;
        entity.RoleCode = roleCode;
        entity.Remark = input.Remark?.Trim();
        entity.DataScope = (Yi.Framework.Rbac.Domain.Shared.Enums.DataScopeEnum)input.DataScope;
        entity.State = input.State;
        entity.OrderNum = input.OrderNum;

        await _roleRepository.UpdateAsync(entity);
        return await GetAsync(entity.Id);
    }

    [UnitOfWork]
    /// <summary>
    /// 批量删除角色（同时删除角色菜单/数据范围/用户角色关联数据）。
    /// </summary>
    public async Task DeleteAsync([FromBody] List<Guid> ids)
    {
        // Null becomes an empty list and duplicate ids collapse, so a null or empty request
        // returns without touching the database.
        var idList = ids?.Distinct().ToList() ?? [];
        if (idList.Count == 0)
        {
            return;
        }

        // Link rows for the roles are removed first, then the roles themselves, all within the
        // method's unit of work.
        await _roleMenuRepository.DeleteAsync(x => idList.Contains(x.RoleId));
        await _roleDeptRepository.DeleteAsync(x => idList.Contains(x.RoleId));
        await _userRoleRepository.DeleteAsync(x => idList.Contains(x.RoleId));
        await _roleRepository.DeleteAsync(x => idList.Contains(x.Id));
    }
}
