/*
 * RBAC role shapes: list filters, list rows, a detail view that adds assigned menu ids, and
 * create/update input.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;

namespace FoodLabeling.Application.Contracts.Dtos.RbacRole;

// PageNum and PageSize are not used for paging; they are echoed back to the client.
public class RbacRoleGetListInputVo : PagedQueryInputVo
{
    public string? RoleName { get; set; }
    public string? RoleCode { get; set; }
    public bool? State { get; set; }
    public int PageNum { get; set; }
    public int PageSize { get; set; }
}

public class RbacRoleGetListOutputDto
{
    public Guid Id { get; set; }
    public string RoleName { get; set; } = string.Empty;
    public string RoleCode { get; set; } = string.Empty;
    public string? Remark { get; set; }
    /// <summary>
    /// DataScope is a plain int; no enum limits it in these types.
    /// </summary>
    public int DataScope { get; set; }
    public bool State { get; set; }
    public int OrderNum { get; set; }
}

/// <summary>
/// Extends the list row with MenuIds as strings, while the role Id itself is a Guid.
/// </summary>
public class RbacRoleGetOutputDto : RbacRoleGetListOutputDto
{
    public List<string> MenuIds { get; set; } = new();
}

public class RbacRoleCreateInputVo
{
    public string? RoleName { get; set; }
    public string? RoleCode { get; set; }
    public string? Remark { get; set; }
    public int DataScope { get; set; }
    public bool State { get; set; }
    public int OrderNum { get; set; }
}

/// <summary>
/// Adds no fields, so RoleCode can be sent on update as well as on create.
/// </summary>
public class RbacRoleUpdateInputVo : RbacRoleCreateInputVo
{
}
