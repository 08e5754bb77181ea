/*
 * Product category shapes for list filters, create/update input, list rows and detail; create and
 * update share fields, and only the detail view carries location ids.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;

namespace FoodLabeling.Application.Contracts.Dtos.ProductCategory;

public class ProductCategoryGetListInputVo : PagedQueryInputVo
{
    public string? Keyword { get; set; }
    public bool? State { get; set; }
}

public class ProductCategoryCreateInputVo
{
    public string? CategoryCode { get; set; }
    public string? CategoryName { get; set; }
    public string? DisplayText { get; set; }
    public string? ButtonAppearance { get; set; }
    public string? CategoryPhotoUrl { get; set; }
    public string? AvailabilityType { get; set; }
    /// <summary>
    /// Nullable on input, while the detail output's LocationIds defaults to an empty list.
    /// </summary>
    public List<string>? LocationIds { get; set; }
    public bool State { get; set; }
    public int OrderNum { get; set; }
}

/// <summary>
/// Adds no fields, so CategoryCode can be sent on update as well as on create.
/// </summary>
public class ProductCategoryUpdateInputVo : ProductCategoryCreateInputVo
{
}

/// <summary>
/// List rows carry no label count, unlike label category rows.
/// </summary>
public class ProductCategoryGetListOutputDto
{
    public string Id { get; set; } = string.Empty;
    public string CategoryCode { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string? DisplayText { get; set; }
    public string? CategoryPhotoUrl { get; set; }
    public string ButtonAppearance { get; set; } = string.Empty;
    public bool State { get; set; }
    public string AvailabilityType { get; set; } = string.Empty;
    public int OrderNum { get; set; }
    /// <summary>
    /// LastEdited appears on list rows only.
    /// </summary>
    public DateTime LastEdited { get; set; }
}

public class ProductCategoryGetOutputDto
{
    public string Id { get; set; } = string.Empty;
    public string CategoryCode { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string? DisplayText { get; set; }
    public string? CategoryPhotoUrl { get; set; }
    public string ButtonAppearance { get; set; } = string.Empty;
    public bool State { get; set; }
    public string AvailabilityType { get; set; } = string.Empty;
    public int OrderNum { get; set; }
    public List<string> LocationIds { get; set; } = new();
}
