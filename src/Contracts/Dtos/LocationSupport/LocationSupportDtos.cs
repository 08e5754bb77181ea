/*
 * Support contact shapes: phone and email input, with update identical to create, and an output
 * that adds an id.
 */
namespace FoodLabeling.Application.Contracts.Dtos.LocationSupport;

public class LocationSupportCreateInputVo
{
    public string? SupportPhone { get; set; }
    public string? SupportEmail { get; set; }
}

public class LocationSupportUpdateInputVo : LocationSupportCreateInputVo
{
}

public class LocationSupportGetOutputDto
{
    public string Id { get; set; } = string.Empty;
    public string SupportPhone { get; set; } = string.Empty;
    public string SupportEmail { get; set; } = string.Empty;
}
