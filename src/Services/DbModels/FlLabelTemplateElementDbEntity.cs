/*
 * SqlSugar mapping of fl_label_template_element: one element of the template given by TemplateId.
 * It stores the element's position, size, z-order, rotation, border and order, and its value
 * source: ValueSourceType, which defaults to FIXED, plus binding, auto-query and input keys.
 */
using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

[SugarTable("fl_label_template_element")]
public class FlLabelTemplateElementDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;

    public string TemplateId { get; set; } = string.Empty;
    public string ElementKey { get; set; } = string.Empty;
    public string ElementType { get; set; } = string.Empty;
    /// <summary>
    /// The column name is pinned to ElementName, and TypeAdd below is pinned the same way.
    /// </summary>
    [SugarColumn(ColumnName = "ElementName")]
    public string ElementName { get; set; } = string.Empty;
    [SugarColumn(ColumnName = "TypeAdd")]
    public string? TypeAdd { get; set; }
    public decimal PosX { get; set; }
    public decimal PosY { get; set; }
    public decimal Width { get; set; }
    public decimal Height { get; set; }
    public int ZIndex { get; set; }
    public string Rotation { get; set; } = "horizontal";
    public string BorderType { get; set; } = "none";
    public int OrderNum { get; set; }
    public string ValueSourceType { get; set; } = "FIXED";
    public string? BindingExpr { get; set; }
    public string? AutoQueryKey { get; set; }
    public string? InputKey { get; set; }
    public bool IsRequiredInput { get; set; }
    /// <summary>
    /// ConfigJson is raw JSON text that this entity stores as is.
    /// </summary>
    public string? ConfigJson { get; set; }
}
