/*
 * Label template shapes: a preview with its elements, a detail view adding applied location ids
 * and per-product defaults, create/update input, and list filters and rows.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;

namespace FoodLabeling.Application.Contracts.Dtos.LabelTemplate;

public class LabelTemplatePreviewDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string LabelType { get; set; } = string.Empty;
    /// <summary>
    /// Unit is a string, and Width and Height are decimals read in that unit.
    /// </summary>
    public string Unit { get; set; } = string.Empty;
    public decimal Width { get; set; }
    public decimal Height { get; set; }
    public string AppliedLocation { get; set; } = string.Empty;
    public bool ShowRuler { get; set; }
    public bool ShowGrid { get; set; }
    public List<LabelTemplateElementDto> Elements { get; set; } = new();
}

public class LabelTemplateElementDto
{
    public string Id { get; set; } = string.Empty;
    public string ElementType { get; set; } = string.Empty;
    public string? TypeAdd { get; set; }
    public string? ElementName { get; set; }
    /// <summary>
    /// Position and size are decimals, so fractional placements are allowed.
    /// </summary>
    public decimal PosX { get; set; }
    public decimal PosY { get; set; }
    public decimal Width { get; set; }
    public decimal Height { get; set; }
    /// <summary>
    /// Rotation is a string rather than a number.
    /// </summary>
    public string? Rotation { get; set; }
    public string? BorderType { get; set; }
    public string? ValueSourceType { get; set; }
    /// <summary>
    /// ZIndex and OrderNum are separate ints, so stacking order and list order can differ.
    /// </summary>
    public int ZIndex { get; set; }
    public int OrderNum { get; set; }
    public string? BindingExpr { get; set; }
    public string? AutoQueryKey { get; set; }
    public string? InputKey { get; set; }
    public bool IsRequiredInput { get; set; }
    /// <summary>
    /// Object-typed, so each element can carry any JSON configuration.
    /// </summary>
    public object? ConfigJson { get; set; }
}

public class LabelTemplateProductDefaultDto
{
    /// <summary>
    /// ProductId and LabelTypeId are nullable strings, and DefaultValues accepts any JSON shape.
    /// </summary>
    public string? ProductId { get; set; }
    public string? LabelTypeId { get; set; }
    public object? DefaultValues { get; set; }
    public int OrderNum { get; set; }
}

public class LabelTemplateGetOutputDto
{
    public string Id { get; set; } = string.Empty;
    public string TemplateCode { get; set; } = string.Empty;
    public string TemplateName { get; set; } = string.Empty;
    /// <summary>
    /// LabelType is nullable here but a non-null string in the preview DTO.
    /// </summary>
    public string? LabelType { get; set; }
    public string Unit { get; set; } = string.Empty;
    public decimal Width { get; set; }
    public decimal Height { get; set; }
    public string AppliedLocationType { get; set; } = string.Empty;
    public bool ShowRuler { get; set; }
    public bool ShowGrid { get; set; }
    /// <summary>
    /// VersionNo appears only on output; the create and update inputs have no field for it.
    /// </summary>
    public int VersionNo { get; set; }
    public bool State { get; set; }
    public List<LabelTemplateElementDto> Elements { get; set; } = new();
    public List<string> AppliedLocationIds { get; set; } = new();
    public List<LabelTemplateProductDefaultDto> TemplateProductDefaults { get; set; } = new();
}

public class LabelTemplateCreateInputVo
{
    public string? TemplateCode { get; set; }
    public string? TemplateName { get; set; }
    public string? LabelType { get; set; }
    public string? Unit { get; set; }
    public string? AppliedLocationType { get; set; }
    public decimal Width { get; set; }
    public decimal Height { get; set; }
    public bool ShowRuler { get; set; }
    public bool ShowGrid { get; set; }
    public bool State { get; set; }
    /// <summary>
    /// Elements and AppliedLocationIds are nullable on input, so a request can leave them out.
    /// </summary>
    public List<LabelTemplateElementDto>? Elements { get; set; }
    public List<string>? AppliedLocationIds { get; set; }
}

// TemplateProductDefaults: null keeps the stored defaults, an empty list deletes them all.
public class LabelTemplateUpdateInputVo : LabelTemplateCreateInputVo
{
    /// <summary>
    /// Only update has this field, so per-product defaults can be sent only with an update.
    /// </summary>
    public List<LabelTemplateProductDefaultDto>? TemplateProductDefaults { get; set; }
}

public class LabelTemplateGetListInputVo : PagedQueryInputVo
{
    public string? Keyword { get; set; }
}

public class LabelTemplateGetListOutputDto
{
    public string Id { get; set; } = string.Empty;
    public string TemplateCode { get; set; } = string.Empty;
    public string TemplateName { get; set; } = string.Empty;
    public string? LabelType { get; set; }
    public string Unit { get; set; } = string.Empty;
    public decimal Width { get; set; }
    public decimal Height { get; set; }
    public string AppliedLocationType { get; set; } = string.Empty;
    public bool State { get; set; }
    public int VersionNo { get; set; }
    public DateTime LastEdited { get; set; }
}
