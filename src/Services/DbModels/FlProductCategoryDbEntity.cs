/*
 * SqlSugar mapping of fl_product_category. It has the same columns as fl_label_category: code,
 * name, display text, button appearance, photo, State, order, availability, concurrency stamp and
 * audit fields.
 */
using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

[SugarTable("fl_product_category")]
public class FlProductCategoryDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;

    public string ConcurrencyStamp { get; set; } = string.Empty;

    public string CategoryCode { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string? DisplayText { get; set; }
    /// <summary>
    /// The default is the bare legacy TEXT, which the storage helper would turn into ["TEXT"].
    /// </summary>
    public string ButtonAppearance { get; set; } = "TEXT";
    public string? CategoryPhotoUrl { get; set; }
    public bool State { get; set; }
    public int OrderNum { get; set; }
    public string AvailabilityType { get; set; } = "ALL";
    public bool IsDeleted { get; set; }
    public DateTime CreationTime { get; set; }
    public string? CreatorId { get; set; }
    public string? LastModifierId { get; set; }
    public DateTime? LastModificationTime { get; set; }
}
