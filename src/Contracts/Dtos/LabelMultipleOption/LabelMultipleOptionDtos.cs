/*
 * Label multiple-option shapes for list filters, list rows, detail output and create/update input,
 * where update reuses the create fields.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;

namespace FoodLabeling.Application.Contracts.Dtos.LabelMultipleOption;

public class LabelMultipleOptionGetListInputVo : PagedQueryInputVo
{
    public string? Keyword { get; set; }
    public bool? State { get; set; }
}

public class LabelMultipleOptionGetListOutputDto
{
    public string Id { get; set; } = string.Empty;
    public string OptionCode { get; set; } = string.Empty;
    public string OptionName { get; set; } = string.Empty;
    /// <summary>
    /// A raw string, unlike the object-typed JSON fields on labels and templates, so clients send
    /// JSON as text here rather than as a nested object.
    /// </summary>
    public string? OptionValuesJson { get; set; }
    public bool State { get; set; }
    public int OrderNum { get; set; }
    /// <summary>
    /// LastEdited appears only on list rows.
    /// </summary>
    public DateTime LastEdited { get; set; }
}

public class LabelMultipleOptionGetOutputDto
{
    public string Id { get; set; } = string.Empty;
    public string OptionCode { get; set; } = string.Empty;
    public string OptionName { get; set; } = string.Empty;
    public string? OptionValuesJson { get; set; }
    public bool State { get; set; }
    public int OrderNum { get; set; }
}

public class LabelMultipleOptionCreateInputVo
{
    public string? OptionCode { get; set; }
    public string? OptionName { get; set; }
    public string? OptionValuesJson { get; set; }
    public bool State { get; set; }
    public int OrderNum { get; set; }
}

/// <summary>
/// Adds no fields, so OptionCode can be sent on update as well as on create.
/// </summary>
public class LabelMultipleOptionUpdateInputVo : LabelMultipleOptionCreateInputVo
{
}
