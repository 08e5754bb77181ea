/*
 * Shapes for the app's labeling flow: a tree query, preview, print and reprint requests, and the
 * print-log list. The tree output nests four levels, from label category to product category to
 * product to label type, and three of those levels carry an OrderNum. A preview is addressed by
 * location, label code and product. A print adds quantity and printer details, and a reprint
 * points at an earlier task instead. Print results return one TaskId plus a TaskIds list and an
 * optional BatchId.
 */
using System.Text.Json;
using FoodLabeling.Application.Contracts.Dtos.LabelTemplate;

namespace FoodLabeling.Application.Contracts.Dtos.UsAppLabeling;

public class UsAppLabelingTreeInputVo
{
    public string? LocationId { get; set; }
    public string? Keyword { get; set; }
    public string? LabelCategoryId { get; set; }
}

public class UsAppLabelCategoryTreeNodeDto
{
    public string Id { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public string? CategoryPhotoUrl { get; set; }
    public string ButtonAppearance { get; set; } = string.Empty;
    public int OrderNum { get; set; }
    public List<UsAppProductCategoryNodeDto> ProductCategories { get; set; } = new();
}

public class UsAppProductCategoryNodeDto
{
    public string? CategoryId { get; set; }
    public string? CategoryPhotoUrl { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? DisplayText { get; set; }
    public string ButtonAppearance { get; set; } = string.Empty;
    public string AvailabilityType { get; set; } = string.Empty;
    public int OrderNum { get; set; }
    /// <summary>
    /// ItemCount is its own stored field, not computed from Products.
    /// </summary>
    public int ItemCount { get; set; }
    public List<UsAppLabelingProductNodeDto> Products { get; set; } = new();
}

public class UsAppLabelingProductNodeDto
{
    public string ProductId { get; set; } = string.Empty;
    public string TemplateId { get; set; } = string.Empty;
    public string? TemplateCode { get; set; }
    public string TemplateLabelSizeText { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string? ProductImageUrl { get; set; }
    public string Subtitle { get; set; } = string.Empty;
    /// <summary>
    /// Likewise, LabelTypeCount is stored and not derived from LabelTypes.
    /// </summary>
    public int LabelTypeCount { get; set; }
    public List<UsAppLabelTypeNodeDto> LabelTypes { get; set; } = new();
}

public class UsAppLabelTypeNodeDto
{
    public string LabelTypeId { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    public int OrderNum { get; set; }
    public string LabelCode { get; set; } = string.Empty;
    public string? TemplateCode { get; set; }
    public string LabelSizeText { get; set; } = string.Empty;
}

public class UsAppLabelPreviewInputVo
{
    public string? LocationId { get; set; }
    public string? LabelCode { get; set; }
    public string? ProductId { get; set; }
    public DateTime? BaseTime { get; set; }
    /// <summary>
    /// When bound by System.Text.Json, this dictionary's values arrive as boxed JsonElement, while
    /// the print request keeps the whole input as one JsonElement.
    /// </summary>
    public Dictionary<string, object?>? PrintInputJson { get; set; }
}

public class UsAppLabelPreviewDto
{
    public string LabelId { get; set; } = string.Empty;
    public string LocationId { get; set; } = string.Empty;
    public string LabelCode { get; set; } = string.Empty;
    public string TemplateCode { get; set; } = string.Empty;
    public string LabelSizeText { get; set; } = string.Empty;
    public string? TypeName { get; set; }
    public string? ProductName { get; set; }
    public string ProductCategoryName { get; set; } = string.Empty;
    public string LabelCategoryName { get; set; } = string.Empty;
    public DateTime LabelLastEdited { get; set; }
    public string? PreviewImageBase64Png { get; set; }
    public LabelTemplatePreviewDto Template { get; set; } = new();
    /// <summary>
    /// The defaults dictionary is null as a whole when absent, and its values are non-nullable
    /// objects, unlike the preview input's dictionary.
    /// </summary>
    public Dictionary<string, object>? TemplateProductDefaultValues { get; set; }
}

public class UsAppLabelPrintInputVo
{
    public string? LocationId { get; set; }
    public string? LabelCode { get; set; }
    public int PrintQuantity { get; set; }
    public string? ClientRequestId { get; set; }
    public string? ProductId { get; set; }
    public DateTime? BaseTime { get; set; }
    public JsonElement? PrintInputJson { get; set; }
    public string? PrinterId { get; set; }
    public string? PrinterMac { get; set; }
    public string? PrinterAddress { get; set; }
}

public class UsAppLabelReprintInputVo
{
    public string? LocationId { get; set; }
    /// <summary>
    /// A reprint names an earlier TaskId instead of a label code and product, and carries the same
    /// quantity and printer fields as a print.
    /// </summary>
    public string? TaskId { get; set; }
    public int PrintQuantity { get; set; }
    public string? ClientRequestId { get; set; }
    public string? PrinterId { get; set; }
    public string? PrinterMac { get; set; }
    public string? PrinterAddress { get; set; }
}

public class UsAppLabelPrintOutputDto
{
    public string TaskId { get; set; } = string.Empty;
    public int PrintQuantity { get; set; }
    public string? BatchId { get; set; }
    public List<string> TaskIds { get; set; } = new();
}

// PageIndex is a 1-based page number; both paging fields are echoed back.
public class PrintLogGetListInputVo
{
    public string? LocationId { get; set; }
    public DateTime? BeginTime { get; set; }
    public DateTime? EndTime { get; set; }
    public string? LabelCode { get; set; }
    /// <summary>
    /// Neither paging field has a default, so an omitted value arrives as 0.
    /// </summary>
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
}

public class PrintLogItemDto
{
    public string TaskId { get; set; } = string.Empty;
    public string? BatchId { get; set; }
    public int CopyIndex { get; set; }
    public string LabelId { get; set; } = string.Empty;
    public string LabelCode { get; set; } = string.Empty;
    public string? ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string TypeName { get; set; } = string.Empty;
    public string LabelSizeText { get; set; } = string.Empty;
    /// <summary>
    /// Unlike the request types, the logged print input is kept as a raw JSON string.
    /// </summary>
    public string? PrintInputJson { get; set; }
    public DateTime PrintedAt { get; set; }
    public string OperatorName { get; set; } = string.Empty;
    public string LocationName { get; set; } = string.Empty;
}
