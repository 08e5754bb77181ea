/*
 * Product-location link shapes: list filters by location or product, a create input linking
 * several products to one location, an update input of product ids, and outputs that group
 * products by location.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;

namespace FoodLabeling.Application.Contracts.Dtos.ProductLocation;

public class ProductLocationGetListInputVo : PagedQueryInputVo
{
    public string? LocationId { get; set; }
    public string? ProductId { get; set; }
}

public class ProductLocationCreateInputVo
{
    public string? LocationId { get; set; }
    public List<string>? ProductIds { get; set; }
}

public class ProductLocationUpdateInputVo
{
    /// <summary>
    /// Update holds only product ids, with no location id field.
    /// </summary>
    public List<string>? ProductIds { get; set; }
}

public class ProductLocationGetListOutputDto
{
    /// <summary>
    /// Each row is one link with its own Id besides the location and product ids.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string LocationId { get; set; } = string.Empty;
    public string? LocationCode { get; set; }
    public string? LocationName { get; set; }
    public string ProductId { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string? ProductImageUrl { get; set; }
}

public class ProductLocationGetOutputDto
{
    public string LocationId { get; set; } = string.Empty;
    public List<ProductLocationGetListOutputDto> Products { get; set; } = new();
}
