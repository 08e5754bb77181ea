/*
 * SqlSugar mapping of fl_label_product. Each row holds its own Id plus one LabelId and ProductId
 * pair, with no audit or soft-delete columns.
 */
using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

/// <summary>标签实例 × 产品关联</summary>
[SugarTable("fl_label_product")]
public class FlLabelProductDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;

    public string LabelId { get; set; } = string.Empty;

    public string ProductId { get; set; } = string.Empty;
}
