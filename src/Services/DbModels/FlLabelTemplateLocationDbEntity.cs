using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

/// <summary>
/// Link row between a label template and a location it applies to.
/// </summary>
[SugarTable("fl_label_template_location")]
public class FlLabelTemplateLocationDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;

    public string TemplateId { get; set; } = string.Empty;
    public string LocationId { get; set; } = string.Empty;
}
