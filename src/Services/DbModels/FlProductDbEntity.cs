/*
 * SqlSugar row for fl_product; the labeling join in UsAppLabelingAppService keeps only products
 * whose State is true and IsDeleted false.
 */
using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

/// <summary>
/// A product; CategoryId points to fl_product_category.
/// </summary>
[SugarTable("fl_product")]
public class FlProductDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;

    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    /// <summary>
    /// CategoryId may be null, so a product without a category still passes the labeling join,
    /// which left-joins the product category.
    /// </summary>
    public string? CategoryId { get; set; }
    public string? ProductImageUrl { get; set; }
    public bool State { get; set; }
    public bool IsDeleted { get; set; }
}
