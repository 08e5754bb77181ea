/*
 * SqlSugar mapping of fl_label_print_data: the rendered value of one template element within one
 * print task, keyed by PrintTaskId and ElementId.
 */
using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

[SugarTable("fl_label_print_data")]
public class FlLabelPrintDataDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;

    public string PrintTaskId { get; set; } = string.Empty;
    public string ElementId { get; set; } = string.Empty;
    public string? ElementName { get; set; }
    /// <summary>
    /// RenderValue may be null, so an element can be recorded without a rendered value.
    /// </summary>
    public string? RenderValue { get; set; }
    /// <summary>二维码等：纠错/mask/logo 等，JSON</summary>
    public string? RenderConfigJson { get; set; }
}
