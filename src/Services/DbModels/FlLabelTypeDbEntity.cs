/*
 * SqlSugar row for fl_label_type with a text key, a code and name, state, sort order, a
 * soft-delete flag and audit columns. The labeling join in UsAppLabelingAppService keeps only
 * types whose State is true and IsDeleted false.
 */
using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

[SugarTable("fl_label_type")]
public class FlLabelTypeDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;

    public string TypeCode { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    public bool State { get; set; }
    public int OrderNum { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreationTime { get; set; }
    public string? LastModifierId { get; set; }
    public DateTime? LastModificationTime { get; set; }
}
