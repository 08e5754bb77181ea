/*
 * SqlSugar mapping of fl_partner: a partner with its name, optional contact email and phone, a
 * State flag, soft delete and audit columns.
 */
using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

[SugarTable("fl_partner")]
public class FlPartnerDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;

    public string PartnerName { get; set; } = string.Empty;

    /// <summary>合作方联系账号（邮箱形态）</summary>
    public string? ContactEmail { get; set; }

    /// <summary>
    /// Both contact fields may be null; only PartnerName defaults to an empty string.
    /// </summary>
    public string? PhoneNumber { get; set; }
    public bool State { get; set; }

    public bool IsDeleted { get; set; }
    public DateTime CreationTime { get; set; }
    public string? CreatorId { get; set; }
    public string? LastModifierId { get; set; }
    public DateTime? LastModificationTime { get; set; }
}
