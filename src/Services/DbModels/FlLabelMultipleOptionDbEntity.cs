/*
 * SqlSugar row for fl_label_multiple_option: a text key, an option code and name, and values held
 * as JSON text, plus state, order, soft-delete and audit columns.
 */
using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

[SugarTable("fl_label_multiple_option")]
public class FlLabelMultipleOptionDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;

    public string OptionCode { get; set; } = string.Empty;
    public string OptionName { get; set; } = string.Empty;
    /// <summary>
    /// The values stay a raw string, and nothing in this class parses or validates the JSON.
    /// </summary>
    public string? OptionValuesJson { get; set; }
    public bool State { get; set; }
    public int OrderNum { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreationTime { get; set; }
    public string? LastModifierId { get; set; }
    public DateTime? LastModificationTime { get; set; }
}
