using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

/// <summary>
/// Link row between a location and a product; links are hard-deleted.
/// </summary>
[SugarTable("fl_location_product")]
public class FlLocationProductDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;

    public string LocationId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
}
