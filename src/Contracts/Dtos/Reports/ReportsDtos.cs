/*
 * Request and response shapes for the print-log list and the label report. The print-log query
 * adds date, partner, group, location and keyword filters to the shared paging input. The label
 * report query takes the same filters except keyword, with no paging. A report output bundles one
 * summary with per-category counts, a daily volume trend and a top-product table, each starting as
 * an empty instance rather than null.
 */
using FoodLabeling.Application.Contracts.Dtos.Common;

namespace FoodLabeling.Application.Contracts.Dtos.Reports;

public class ReportsPrintLogGetListInputVo : PagedQueryInputVo
{
    /// <summary>
    /// Both dates are optional, and the type itself does not order them or require them as a pair.
    /// </summary>
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? PartnerId { get; set; }
    public string? GroupId { get; set; }
    public string? LocationId { get; set; }
    public string? Keyword { get; set; }
}

public class ReportsPrintLogListItemDto
{
    public string TaskId { get; set; } = string.Empty;
    public string? LabelCode { get; set; }
    public string? ProductName { get; set; }
    public string? CategoryName { get; set; }
    public string? TemplateText { get; set; }
    public DateTime PrintedAt { get; set; }
    public string? PrintedByName { get; set; }
    public string? LocationText { get; set; }
    public string? LocationId { get; set; }
    public string? ExpiryDateText { get; set; }
}

public class ReportsLabelReportQueryInputVo
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string? PartnerId { get; set; }
    public string? GroupId { get; set; }
    public string? LocationId { get; set; }
}

public class ReportsLabelReportOutputDto
{
    /// <summary>
    /// A fresh output carries a zeroed summary and empty lists, so serializing it unfilled gives
    /// zeros and empty arrays instead of nulls.
    /// </summary>
    public ReportsLabelReportSummaryDto Summary { get; set; } = new();
    public List<ReportsCategoryCountDto> LabelsByCategory { get; set; } = new();
    public List<ReportsDailyCountDto> PrintVolumeTrend { get; set; } = new();
    public List<ReportsTopProductRowDto> MostUsedProducts { get; set; } = new();
}

public class ReportsLabelReportSummaryDto
{
    public int TotalLabelsPrinted { get; set; }
    /// <summary>
    /// Count-type figures are whole ints, while averages and change rates are decimals so fractions
    /// survive.
    /// </summary>
    public int TotalLabelsPrintedPrevPeriod { get; set; }
    public decimal TotalLabelsPrintedChangeRate { get; set; }
    public int DistinctDesigns { get; set; }
    public int DistinctDesignsPrevPeriod { get; set; }
    public decimal DistinctDesignsChangeRate { get; set; }
    public string? MostPrintedCategoryId { get; set; }
    public string? MostPrintedCategoryName { get; set; }
    public int MostPrintedCategoryCount { get; set; }
    /// <summary>
    /// TopProductId is a nullable Guid, whereas ReportsTopProductRowDto.ProductId is text, so
    /// filling one from the other needs a parse or a ToString.
    /// </summary>
    public Guid? TopProductId { get; set; }
    public string? TopProductName { get; set; }
    public int TopProductCount { get; set; }
    public int ResidentDesignsCount { get; set; }
    public decimal AvgDailyPrints { get; set; }
    public decimal AvgDailyPrintsPrevPeriod { get; set; }
    public decimal AvgDailyPrintsChangeRate { get; set; }
}

public class ReportsCategoryCountDto
{
    public string? CategoryId { get; set; }
    public string? CategoryName { get; set; }
    public int Count { get; set; }
}

public class ReportsDailyCountDto
{
    /// <summary>
    /// Date is text rather than DateTime, so its format is whatever the filler writes.
    /// </summary>
    public string Date { get; set; } = string.Empty;
    public int Count { get; set; }
}

public class ReportsTopProductRowDto
{
    public string? ProductId { get; set; }
    public string? ProductName { get; set; }
    public string? CategoryName { get; set; }
    public int TotalPrinted { get; set; }
    public decimal UsagePercent { get; set; }
}
