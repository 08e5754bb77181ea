/*
 * Dashboard response shapes: label counts for today and yesterday, a metric card, a daily trend
 * series, a per-category distribution and a list of recently printed labels.
 */
namespace FoodLabeling.Application.Contracts.Dtos.Dashboard;

public class DashboardOverviewOutputDto
{
    public int TodayLabelCount { get; set; }
    public int YesterdayLabelCount { get; set; }
    public DashboardMetricCardsDto Metrics { get; set; } = new();
    public List<DashboardDailyTrendPointDto> WeeklyTrend { get; set; } = new();
    public List<DashboardCategoryDistributionDto> CategoryDistribution { get; set; } = new();
    public List<DashboardRecentLabelItemDto> RecentLabels { get; set; } = new();
}

public class DashboardMetricCardsDto
{
    public DashboardMetricCardDto TotalPrintCount { get; set; } = new();
}

/// <summary>
/// Holds a metric's current and previous values next to an absolute change and a decimal rate, so a
/// client can show a trend without recomputing it.
/// </summary>
public class DashboardMetricCardDto
{
    public string Key { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public int Value { get; set; }
    public int PreviousValue { get; set; }
    public int ChangeValue { get; set; }
    public decimal ChangeRate { get; set; }
}

public class DashboardDailyTrendPointDto
{
    /// <summary>
    /// Date is a string, so the day's text format is set by whoever fills the series, not by this
    /// type.
    /// </summary>
    public string Date { get; set; } = string.Empty;
    public int Value { get; set; }
}

public class DashboardCategoryDistributionDto
{
    public string CategoryId { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public int Count { get; set; }
    public decimal Ratio { get; set; }
}

public class DashboardRecentLabelItemDto
{
    public string TaskId { get; set; } = string.Empty;
    public string LabelCode { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// PrintedByUserId is nullable while PrintedByName defaults to empty, so a row can carry a
    /// display name without a user id.
    /// </summary>
    public string? PrintedByUserId { get; set; }
    public string PrintedByName { get; set; } = string.Empty;
    public DateTime PrintedAt { get; set; }
    public string Status { get; set; } = string.Empty;
    public string LabelTypeBadge { get; set; } = string.Empty;
}
