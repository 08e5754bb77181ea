using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

/// <summary>
/// The RBAC role-menu link table, read here with text ids.
/// </summary>
[SugarTable("RoleMenu")]
public class RoleMenuDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;

    public string RoleId { get; set; } = string.Empty;
    public string MenuId { get; set; } = string.Empty;
}
