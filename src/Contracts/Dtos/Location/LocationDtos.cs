/*
 * Location shapes: list filters and rows, create/update input, a bulk update request with per-row
 * results, and a batch import from an uploaded file with per-row results.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;
using Microsoft.AspNetCore.Http;

namespace FoodLabeling.Application.Contracts.Dtos.Location;

public class LocationGetListInputVo : PagedQueryInputVo
{
    public string? Keyword { get; set; }
    public string? Partner { get; set; }
    public string? GroupName { get; set; }
    public bool? State { get; set; }
}

/// <summary>
/// Create extends update with LocationCode, so an update request has no field for the code.
/// </summary>
public class LocationCreateInputVo : LocationUpdateInputVo
{
    public string? LocationCode { get; set; }
}

public class LocationUpdateInputVo
{
    public string? Partner { get; set; }
    public string? GroupName { get; set; }
    public string? LocationName { get; set; }
    public string? Street { get; set; }
    public string? City { get; set; }
    public string? StateCode { get; set; }
    public string? Country { get; set; }
    public string? ZipCode { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    /// <summary>
    /// Coordinates are optional decimals.
    /// </summary>
    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
    public bool State { get; set; }
}

public class LocationBulkUpdateItemVo : LocationUpdateInputVo
{
    /// <summary>
    /// Id is a Guid here, while product bulk items use a string id.
    /// </summary>
    public Guid Id { get; set; }
}

public class LocationBulkUpdateInputVo
{
    /// <summary>
    /// Both the list and its entries are nullable, so a request may mix null rows with real ones.
    /// </summary>
    public List<LocationBulkUpdateItemVo?>? Items { get; set; }
}

public class LocationBulkUpdateResultDto
{
    /// <summary>
    /// SuccessCount and FailCount count rows, and Errors lists failures by row.
    /// </summary>
    public int SuccessCount { get; set; }
    public int FailCount { get; set; }
    public List<LocationBulkUpdateErrorDto> Errors { get; set; } = new();
}

public class LocationBulkUpdateErrorDto
{
    public int RowNumber { get; set; }
    public Guid Id { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class LocationBatchImportInputVo
{
    /// <summary>
    /// Nullable, so the request binds even when no file part is sent.
    /// </summary>
    public IFormFile? File { get; set; }
}

public class LocationBatchImportResultDto
{
    public int SuccessCount { get; set; }
    public int FailCount { get; set; }
    public List<LocationBatchImportErrorDto> Errors { get; set; } = new();
}

public class LocationBatchImportErrorDto
{
    public int RowNumber { get; set; }
    /// <summary>
    /// Nullable, so an error can be reported for a row that has no code.
    /// </summary>
    public string? LocationCode { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class LocationGetListOutputDto
{
    /// <summary>
    /// A Guid, unlike the string ids used by most other list rows in these DTOs.
    /// </summary>
    public Guid Id { get; set; }
    public string? Partner { get; set; }
    public string? GroupName { get; set; }
    public string? LocationCode { get; set; }
    public string? LocationName { get; set; }
    public string? Street { get; set; }
    public string? City { get; set; }
    public string? StateCode { get; set; }
    public string? Country { get; set; }
    public string? ZipCode { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
    public bool State { get; set; }
}
