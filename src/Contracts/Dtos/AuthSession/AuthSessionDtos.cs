/*
 * Shapes the current-user payload: the signed-in user's brief profile, role and permission codes,
 * and menus as nodes that each hold their own child nodes.
 */
namespace FoodLabeling.Application.Contracts.Dtos.AuthSession;

public class CurrentUserMenuPermissionsOutputDto
{
    public CurrentUserBriefDto User { get; set; } = new();
    public List<string> RoleCodes { get; set; } = new();
    public List<string> PermissionCodes { get; set; } = new();
    /// <summary>
    /// Each node carries its own Children list, so this list can hold the top level of a menu tree.
    /// </summary>
    public List<CurrentUserMenuNodeDto> Menus { get; set; } = new();
}

public class CurrentUserBriefDto
{
    public Guid Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string? Nick { get; set; }
    public string? Email { get; set; }
    public string? Icon { get; set; }
}

public class CurrentUserMenuNodeDto
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// ParentId is a non-null string defaulting to empty, unlike the nullable ParentId in
    /// RbacMenuTreeDto.
    /// </summary>
    public string ParentId { get; set; } = string.Empty;
    public string MenuName { get; set; } = string.Empty;
    public string? RouterName { get; set; }
    public string? Router { get; set; }
    public string? PermissionCode { get; set; }
    public string? MenuIcon { get; set; }
    public string? Component { get; set; }
    public string? Query { get; set; }
    public string? Remark { get; set; }
    public int MenuType { get; set; }
    public int MenuSource { get; set; }
    public int OrderNum { get; set; }
    public bool State { get; set; }
    public bool IsLink { get; set; }
    public bool IsCache { get; set; }
    public bool IsShow { get; set; }
    /// <summary>
    /// Initialized to an empty list, so a leaf node serializes with an empty array rather than
    /// null.
    /// </summary>
    public List<CurrentUserMenuNodeDto> Children { get; set; } = new();
}
