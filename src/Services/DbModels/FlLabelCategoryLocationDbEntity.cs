/*
 * SqlSugar mapping of fl_label_category_location: a link row that pairs one category Id with one
 * location Id, with creation audit fields only.
 */
using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

[SugarTable("fl_label_category_location")]
public class FlLabelCategoryLocationDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;

    public string CategoryId { get; set; } = string.Empty;
    public string LocationId { get; set; } = string.Empty;
    public DateTime CreationTime { get; set; }
    public string? CreatorId { get; set; }
}
