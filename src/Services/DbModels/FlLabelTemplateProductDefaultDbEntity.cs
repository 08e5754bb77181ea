/*
 * SqlSugar mapping of fl_label_template_product_default: the default-values JSON for one template,
 * product and label type combination, with an OrderNum for sorting.
 */
using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

[SugarTable("fl_label_template_product_default")]
public class FlLabelTemplateProductDefaultDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;
    public string TemplateId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    /// <summary>标签类型 ID</summary>
    public string LabelTypeId { get; set; } = string.Empty;
    public string? DefaultValuesJson { get; set; }
    public int OrderNum { get; set; }
}
