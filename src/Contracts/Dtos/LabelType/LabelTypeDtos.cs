/*
 * Label type shapes for list filters, list rows, detail output and create/update input, where
 * update reuses the create fields.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;

namespace FoodLabeling.Application.Contracts.Dtos.LabelType;

public class LabelTypeGetListInputVo : PagedQueryInputVo
{
    /// <summary>
    /// One combined string is the only filter besides the paging fields.
    /// </summary>
    public string? TypeCodeOrTypeName { get; set; }
}

public class LabelTypeGetListOutputDto
{
    public string Id { get; set; } = string.Empty;
    public string TypeCode { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    public bool State { get; set; }
    public int OrderNum { get; set; }
    /// <summary>
    /// NoOfLabels is a long and appears only on list rows.
    /// </summary>
    public long NoOfLabels { get; set; }
    public DateTime LastEdited { get; set; }
}

public class LabelTypeGetOutputDto
{
    public string Id { get; set; } = string.Empty;
    public string TypeCode { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    public bool State { get; set; }
    public int OrderNum { get; set; }
}

public class LabelTypeCreateInputVo
{
    public string? TypeCode { get; set; }
    public string? TypeName { get; set; }
    public bool State { get; set; }
    public int OrderNum { get; set; }
}

/// <summary>
/// Adds no fields, so TypeCode can be sent on update as well as on create.
/// </summary>
public class LabelTypeUpdateInputVo : LabelTypeCreateInputVo
{
}
