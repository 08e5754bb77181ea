/*
 * Request shapes for linking menus to a role or unlinking them: a role id plus an optional menu-id
 * list.
 */
namespace FoodLabeling.Application.Contracts.Dtos.RbacRoleMenu;

public class RbacRoleMenuSetInputVo
{
    public Guid RoleId { get; set; }
    public List<Guid>? MenuIds { get; set; }
}

public class RbacRoleMenuRemoveInputVo
{
    public Guid RoleId { get; set; }
    public List<Guid>? MenuIds { get; set; }
}
