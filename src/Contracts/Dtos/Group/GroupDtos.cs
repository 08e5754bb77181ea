/*
 * Group shapes for list filtering, list rows, detail output and create/update input, where update
 * reuses the create fields unchanged.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;

namespace FoodLabeling.Application.Contracts.Dtos.Group;

public class GroupGetListInputVo : PagedQueryInputVo
{
    public string? Keyword { get; set; }
    public string? PartnerId { get; set; }
    /// <summary>
    /// State is nullable so a list query can leave it unset.
    /// </summary>
    public bool? State { get; set; }
}

public class GroupGetListOutputDto
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// GroupName and PartnerName are nullable in list rows but default to empty strings in the
    /// detail DTO.
    /// </summary>
    public string? GroupName { get; set; }
    public string PartnerId { get; set; } = string.Empty;
    public string? PartnerName { get; set; }
    public bool State { get; set; }
    public DateTime CreationTime { get; set; }
}

public class GroupGetOutputDto
{
    public string Id { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string PartnerId { get; set; } = string.Empty;
    public string PartnerName { get; set; } = string.Empty;
    public bool State { get; set; }
    public DateTime CreationTime { get; set; }
    /// <summary>
    /// Only the detail DTO carries LastModificationTime, and it is nullable.
    /// </summary>
    public DateTime? LastModificationTime { get; set; }
}

public class GroupCreateInputVo
{
    public string? GroupName { get; set; }
    public string? PartnerId { get; set; }
    public bool State { get; set; }
}

public class GroupUpdateInputVo : GroupCreateInputVo
{
}
