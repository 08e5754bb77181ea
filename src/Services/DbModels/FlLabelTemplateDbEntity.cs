/*
 * SqlSugar mapping of fl_label_template: a template header with its code, name, label type, size
 * and canvas display options, applicable location scope, version number, concurrency stamp and
 * audit columns.
 */
using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

[SugarTable("fl_label_template")]
public class FlLabelTemplateDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;

    public string ConcurrencyStamp { get; set; } = string.Empty;
    public string TemplateCode { get; set; } = string.Empty;
    public string TemplateName { get; set; } = string.Empty;
    public string? LabelType { get; set; }
    /// <summary>
    /// Width and Height are decimals measured in the Unit column, which defaults to inch.
    /// </summary>
    public decimal Width { get; set; }
    public decimal Height { get; set; }
    public string Unit { get; set; } = "inch";
    public bool ShowRuler { get; set; }
    public bool ShowGrid { get; set; }
    public string AppliedLocationType { get; set; } = "ALL";
    /// <summary>
    /// A new instance starts at VersionNo 0.
    /// </summary>
    public int VersionNo { get; set; }
    public bool State { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreationTime { get; set; }
    public string? CreatorId { get; set; }
    public string? LastModifierId { get; set; }
    public DateTime? LastModificationTime { get; set; }
}
