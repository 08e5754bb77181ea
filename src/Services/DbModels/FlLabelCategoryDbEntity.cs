/*
 * SqlSugar mapping of fl_label_category: a label category with its code, name, optional display
 * text, button appearance, optional photo, sort order and availability scope. It also carries a
 * concurrency stamp, a State flag, soft delete and audit columns.
 */
using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

[SugarTable("fl_label_category")]
public class FlLabelCategoryDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;

    /// <summary>并发 Token</summary>
    public string ConcurrencyStamp { get; set; } = string.Empty;

    public string CategoryCode { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string? DisplayText { get; set; }
    /// <summary>
    /// The default is the bare legacy value TEXT. The storage helper would rewrite that value as
    /// the JSON array ["TEXT"].
    /// </summary>
    public string ButtonAppearance { get; set; } = "TEXT";
    public string? CategoryPhotoUrl { get; set; }
    public int OrderNum { get; set; }
    public string AvailabilityType { get; set; } = "ALL";
    public bool State { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreationTime { get; set; }
    public string? CreatorId { get; set; }
    public string? LastModifierId { get; set; }
    public DateTime? LastModificationTime { get; set; }
}
