/*
 * Label shapes: list filters and rows, a detail view with linked product ids, create/update input,
 * and the input for resolving a label preview.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;

namespace FoodLabeling.Application.Contracts.Dtos.Label;

public class LabelGetListInputVo : PagedQueryInputVo
{
    public string? ProductId { get; set; }
    public string? LocationId { get; set; }
    public string? Keyword { get; set; }
    public string? LabelCategoryId { get; set; }
    public string? LabelTypeId { get; set; }
    public string? TemplateCode { get; set; }
    public bool? State { get; set; }
}

public class LabelGetListOutputDto
{
    public string Id { get; set; } = string.Empty;
    public string LabelName { get; set; } = string.Empty;
    public string LocationName { get; set; } = string.Empty;
    public string LabelCategoryName { get; set; } = string.Empty;
    public string ProductCategoryName { get; set; } = string.Empty;
    public string Products { get; set; } = string.Empty;
    public string TemplateName { get; set; } = string.Empty;
    public string TemplateCode { get; set; } = string.Empty;
    public string LabelTypeName { get; set; } = string.Empty;
    public bool State { get; set; }
    public DateTime LastEdited { get; set; }
    /// <summary>
    /// HasError appears only on list rows; the detail DTO has no such flag.
    /// </summary>
    public bool HasError { get; set; }
}

public class LabelGetOutputDto
{
    public string Id { get; set; } = string.Empty;
    public string LabelName { get; set; } = string.Empty;
    public string LocationId { get; set; } = string.Empty;
    public string LocationName { get; set; } = string.Empty;
    public string LabelCategoryId { get; set; } = string.Empty;
    public string LabelCategoryName { get; set; } = string.Empty;
    public string LabelTypeId { get; set; } = string.Empty;
    public string LabelTypeName { get; set; } = string.Empty;
    public string TemplateCode { get; set; } = string.Empty;
    public string TemplateName { get; set; } = string.Empty;
    public bool State { get; set; }
    /// <summary>
    /// Typed object, so the field accepts any JSON shape instead of binding to a fixed class.
    /// </summary>
    public object? LabelInfoJson { get; set; }
    public List<string> ProductIds { get; set; } = new();
}

/// <summary>
/// Inheritance runs the other way from the other DTO files here: create extends update by adding
/// LabelCode, so an update request has no field for a label's code.
/// </summary>
public class LabelCreateInputVo : LabelUpdateInputVo
{
    public string? LabelCode { get; set; }
}

public class LabelUpdateInputVo
{
    public string? LabelName { get; set; }
    /// <summary>
    /// Nullable, so a request can omit ProductIds altogether, which differs from sending an empty
    /// list.
    /// </summary>
    public List<string>? ProductIds { get; set; }
    public string? TemplateCode { get; set; }
    public string? LocationId { get; set; }
    public string? LabelCategoryId { get; set; }
    public string? LabelTypeId { get; set; }
    public bool State { get; set; }
    public object? LabelInfoJson { get; set; }
}

public class LabelPreviewResolveInputVo
{
    public string? LabelCode { get; set; }
    public string? ProductId { get; set; }
    public DateTime? BaseTime { get; set; }
    /// <summary>
    /// Maps string keys to arbitrary values, any of which may be null; the whole dictionary may
    /// also be absent.
    /// </summary>
    public Dictionary<string, object?>? PrintInputJson { get; set; }
}
