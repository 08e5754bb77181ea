/*
 * SqlSugar mapping of fl_label_print_task: one print job that ties a label and a template to an
 * optional batch, product, location and printer. It stores the render template JSON and the input
 * JSON, and tracks status, error text and print time.
 */
using SqlSugar;

namespace FoodLabeling.Application.Services.DbModels;

[SugarTable("fl_label_print_task")]
public class FlLabelPrintTaskDbEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public string Id { get; set; } = string.Empty;

    public string? BatchId { get; set; }
    /// <summary>客户端唯一 ID，用于幂等去重（防止断网重试产生重复任务）；NULL 表示不使用幂等</summary>
    public string? ClientRequestId { get; set; }
    public string LabelId { get; set; } = string.Empty;
    public string TemplateId { get; set; } = string.Empty;
    public string? LabelTypeId { get; set; }
    public string? ProductId { get; set; }
    public string? LocationId { get; set; }
    public DateTime? BaseTime { get; set; }
    public string RenderTemplateJson { get; set; } = string.Empty;
    /// <summary>
    /// Copies are numbered from 1 by default, so the first copy has CopyIndex 1, not 0.
    /// </summary>
    public int CopyIndex { get; set; } = 1;
    /// <summary>
    /// A new instance starts with the status string CREATED, while PrintedAt and ErrorMessage start
    /// as null.
    /// </summary>
    public string Status { get; set; } = "CREATED";
    public string? ErrorMessage { get; set; }
    /// <summary>前端工作台上送的原始打印参数 JSON（未替换表达式前）</summary>
    public string? PrintInputJson { get; set; }
    /// <summary>按模板+产品+标签类型刷新后的默认值 JSON</summary>
    public string? TemplateProductDefaultValuesJson { get; set; }
    public string? PrinterId { get; set; }
    public string? PrinterMac { get; set; }
    public string? PrinterAddress { get; set; }
    public DateTime? PrintedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreationTime { get; set; }
}
