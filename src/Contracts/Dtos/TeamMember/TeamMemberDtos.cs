/*
 * Shapes for listing, reading, creating and updating team members, and for bulk updates and file
 * import. A bulk update reuses the single-update input with an added Id. Bulk and import results
 * both report success and failure counts plus per-row errors keyed by RowNumber. List and detail
 * outputs carry the member's role id and assigned locations, and the detail also has a plain
 * location-id list.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;
using Microsoft.AspNetCore.Http;

namespace FoodLabeling.Application.Contracts.Dtos.TeamMember;

public class TeamMemberGetListInputVo : PagedQueryInputVo
{
    public string? Keyword { get; set; }
    public bool? State { get; set; }
    public Guid? RoleId { get; set; }
    public string? LocationId { get; set; }
}

public class TeamMemberGetListOutputDto
{
    public Guid Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string? Email { get; set; }
    /// <summary>
    /// A long holds digits only, so leading zeros, a plus sign or separators in a phone number
    /// cannot be carried.
    /// </summary>
    public long? Phone { get; set; }
    public bool State { get; set; }
    public Guid? RoleId { get; set; }
    public string? RoleName { get; set; }
    public List<TeamMemberAssignedLocationDto> AssignedLocations { get; set; } = new();
}

public class TeamMemberGetOutputDto
{
    public Guid Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public long? Phone { get; set; }
    public bool State { get; set; }
    public Guid? RoleId { get; set; }
    /// <summary>
    /// Locations appear twice here: as bare ids in this list and as code-and-name entries in
    /// AssignedLocations.
    /// </summary>
    public List<string> LocationIds { get; set; } = new();
    public List<TeamMemberAssignedLocationDto> AssignedLocations { get; set; } = new();
}

public class TeamMemberAssignedLocationDto
{
    public string Id { get; set; } = string.Empty;
    public string LocationCode { get; set; } = string.Empty;
    public string LocationName { get; set; } = string.Empty;
}

public class TeamMemberCreateInputVo
{
    public string FullName { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string? Email { get; set; }
    /// <summary>
    /// Unlike the update input, Password here is non-nullable and defaults to an empty string.
    /// </summary>
    public string Password { get; set; } = string.Empty;
    public long? Phone { get; set; }
    public bool State { get; set; }
    public Guid? RoleId { get; set; }
    public List<string>? LocationIds { get; set; }
}

// A blank Password keeps the current one.
public class TeamMemberUpdateInputVo
{
    public string FullName { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? Password { get; set; }
    public long? Phone { get; set; }
    public bool State { get; set; }
    public Guid? RoleId { get; set; }
    public List<string>? LocationIds { get; set; }
}

/// <summary>
/// A bulk row is a whole update input plus the Id of the member it targets.
/// </summary>
public class TeamMemberBulkUpdateItemVo : TeamMemberUpdateInputVo
{
    public Guid Id { get; set; }
}

public class TeamMemberBulkUpdateInputVo
{
    /// <summary>
    /// Both the list and each entry may be null, so a consumer has to handle a missing list as well
    /// as null rows.
    /// </summary>
    public List<TeamMemberBulkUpdateItemVo?>? Items { get; set; }
}

public class TeamMemberBulkUpdateResultDto
{
    public int SuccessCount { get; set; }
    public int FailCount { get; set; }
    public List<TeamMemberBulkUpdateErrorDto> Errors { get; set; } = new();
}

public class TeamMemberBulkUpdateErrorDto
{
    public int RowNumber { get; set; }
    /// <summary>
    /// Errors echo both the row position and the member Id, so a failed row can be traced either
    /// way.
    /// </summary>
    public Guid Id { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class TeamMemberBatchImportInputVo
{
    public IFormFile? File { get; set; }
}

public class TeamMemberBatchImportResultDto
{
    public int SuccessCount { get; set; }
    public int FailCount { get; set; }
    public List<TeamMemberBatchImportErrorDto> Errors { get; set; } = new();
}

public class TeamMemberBatchImportErrorDto
{
    public int RowNumber { get; set; }
    public string? UserName { get; set; }
    public string Message { get; set; } = string.Empty;
}
