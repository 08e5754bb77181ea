/*
 * SqlSugar mapping of fl_label: a label record with a required TemplateId and optional code,
 * location, category and label type ids. It also has a concurrency stamp, a State flag, soft
 * delete and audit columns.
 */
using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

[SugarTable("fl_label")]
public class FlLabelDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;

    public string ConcurrencyStamp { get; set; } = string.Empty;

    public string? LabelCode { get; set; }
    public string LabelName { get; set; } = string.Empty;
    public string? LocationId { get; set; }
    public string? LabelCategoryId { get; set; }
    public string? LabelTypeId { get; set; }
    /// <summary>冗余：标签类型编码（如 door-tag）</summary>
    public string? LabelType { get; set; }
    public string TemplateId { get; set; } = string.Empty;
    public bool State { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreationTime { get; set; }
    public string? CreatorId { get; set; }
    public string? LastModifierId { get; set; }
    public DateTime? LastModificationTime { get; set; }
    /// <summary>
    /// LabelInfoJson is free JSON text that this entity neither parses nor checks.
    /// </summary>
    public string? LabelInfoJson { get; set; }
}
