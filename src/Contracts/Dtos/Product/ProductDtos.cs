/*
 * Product shapes: list filters and rows, a detail view with location ids, create/update input,
 * bulk update and batch import requests, and their per-row results.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;
using Microsoft.AspNetCore.Http;

namespace FoodLabeling.Application.Contracts.Dtos.Product;

public class ProductGetListInputVo : PagedQueryInputVo
{
    public string? Keyword { get; set; }
    public bool? State { get; set; }
}

public class ProductCreateInputVo
{
    public string? ProductName { get; set; }
    public string? ProductCode { get; set; }
    public string? CategoryId { get; set; }
    public string? ProductImageUrl { get; set; }
    public bool State { get; set; }
    public List<string>? LocationIds { get; set; }
}

// LocationIds: null keeps the existing store links.
public class ProductUpdateInputVo : ProductCreateInputVo
{
}

/// <summary>
/// Each bulk item is a full update shape plus the id to update, so the null rule for LocationIds
/// holds per item.
/// </summary>
public class ProductBulkUpdateItemVo : ProductUpdateInputVo
{
    /// <summary>
    /// A string here, while location bulk items use a Guid.
    /// </summary>
    public string? Id { get; set; }
}

public class ProductBulkUpdateInputVo
{
    /// <summary>
    /// Entries may be null, as may the list itself.
    /// </summary>
    public List<ProductBulkUpdateItemVo?>? Items { get; set; }
}

public class ProductBatchImportInputVo
{
    public IFormFile? File { get; set; }
}

public class ProductGetListOutputDto
{
    public string Id { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string? CategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public string? ProductImageUrl { get; set; }
    public bool State { get; set; }
    /// <summary>
    /// NoOfLabels is a long and appears only on list rows.
    /// </summary>
    public long NoOfLabels { get; set; }
}

public class ProductGetOutputDto
{
    public string Id { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string? CategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public string? ProductImageUrl { get; set; }
    public bool State { get; set; }
    /// <summary>
    /// Defaults to an empty list, so a product with no linked stores returns an empty array.
    /// </summary>
    public List<string> LocationIds { get; set; } = new();
}

public class ProductBatchImportResultDto
{
    public int SuccessCount { get; set; }
    public int FailCount { get; set; }
    public List<ProductBatchImportErrorDto> Errors { get; set; } = new();
}

public class ProductBatchImportErrorDto
{
    public int RowNumber { get; set; }
    /// <summary>
    /// Import errors identify the row by ProductName rather than by an id.
    /// </summary>
    public string? ProductName { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class ProductBulkUpdateResultDto
{
    public int SuccessCount { get; set; }
    public int FailCount { get; set; }
    public List<ProductBulkUpdateErrorDto> Errors { get; set; } = new();
}

public class ProductBulkUpdateErrorDto
{
    public int RowNumber { get; set; }
    /// <summary>
    /// Bulk update errors carry the item's Id as a non-null string defaulting to empty.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
