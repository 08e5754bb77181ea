/*
 * SqlSugar mapping of the userlocation table, which links a UserId to a LocationId. It has soft
 * delete and audit columns, and its ConcurrencyStamp may be null, unlike the stamps on the
 * category, label and template entities.
 */
using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

[SugarTable("userlocation")]
public class UserLocationDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;

    public string UserId { get; set; } = string.Empty;
    public string LocationId { get; set; } = string.Empty;
    public bool IsDeleted { get; set; }
    public DateTime CreationTime { get; set; }
    public string? CreatorId { get; set; }
    public string? LastModifierId { get; set; }
    public DateTime? LastModificationTime { get; set; }
    public string? ConcurrencyStamp { get; set; }
}
