/*
 * SqlSugar mapping of the fl_group table: a group name with a PartnerId, a State flag, a
 * soft-delete flag and the creation and modification audit columns.
 */
using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

[SugarTable("fl_group")]
public class FlGroupDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;

    public string GroupName { get; set; } = string.Empty;
    public string PartnerId { get; set; } = string.Empty;
    public bool State { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreationTime { get; set; }
    public string? CreatorId { get; set; }
    public string? LastModifierId { get; set; }
    public DateTime? LastModificationTime { get; set; }
}
