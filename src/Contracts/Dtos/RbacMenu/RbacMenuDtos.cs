/*
 * RBAC menu shapes: list rows, create/update input, and a recursive tree node that carries the
 * menu fields together with audit and concurrency data.
 */
namespace FoodLabeling.Application.Contracts.Dtos.RbacMenu;

/// <summary>
/// Has no filter properties.
/// </summary>
public class RbacMenuGetListInputVo
{
}

public class RbacMenuGetListOutputDto
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a menu may have no parent id.
    /// </summary>
    public string? ParentId { get; set; }
    public string MenuName { get; set; } = string.Empty;
    public string? RouterName { get; set; }
    public string? Router { get; set; }
    public string? PermissionCode { get; set; }
    /// <summary>
    /// MenuType and MenuSource are plain ints; these types fix no meaning for their values.
    /// </summary>
    public int MenuType { get; set; }
    public int MenuSource { get; set; }
    public int OrderNum { get; set; }
    public bool State { get; set; }
}

public class RbacMenuCreateInputVo
{
    public string? MenuName { get; set; }
    public string? ParentId { get; set; }
    public int MenuType { get; set; }
    public int MenuSource { get; set; }
    public string? PermissionCode { get; set; }
    public string? Router { get; set; }
    public string? Component { get; set; }
    public int OrderNum { get; set; }
    public bool State { get; set; }
}

public class RbacMenuUpdateInputVo : RbacMenuCreateInputVo
{
}

public class RbacMenuTreeDto
{
    /// <summary>
    /// Nullable here, unlike the non-null Id of list rows.
    /// </summary>
    public string? Id { get; set; }
    /// <summary>
    /// Deletion flag, creator, modifier and timestamps appear on tree nodes only.
    /// </summary>
    public bool IsDeleted { get; set; }
    public DateTime CreationTime { get; set; }
    public string? CreatorId { get; set; }
    public string? LastModifierId { get; set; }
    public DateTime? LastModificationTime { get; set; }
    public int OrderNum { get; set; }
    public bool State { get; set; }
    public bool IsLink { get; set; }
    public bool IsCache { get; set; }
    public bool IsShow { get; set; }
    public string MenuName { get; set; } = string.Empty;
    public string? RouterName { get; set; }
    public string? PermissionCode { get; set; }
    public string? ParentId { get; set; }
    public string? MenuIcon { get; set; }
    public string? Router { get; set; }
    public string? Remark { get; set; }
    public string? Component { get; set; }
    public string? Query { get; set; }
    /// <summary>
    /// ConcurrencyStamp is included only in the tree form.
    /// </summary>
    public string? ConcurrencyStamp { get; set; }
    public int MenuType { get; set; }
    public int MenuSource { get; set; }
    /// <summary>
    /// Nullable, unlike the always-initialized Children of CurrentUserMenuNodeDto, so a leaf may
    /// serialize with null children.
    /// </summary>
    public List<RbacMenuTreeDto>? Children { get; set; }
}
