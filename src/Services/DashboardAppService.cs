/*
 * Builds the dashboard overview in one call by running several SqlSugar queries against print
 * tasks, labels, categories, products, templates and users, then shaping the results in memory.
 * GetOverviewAsync counts today's and yesterday's prints, buckets the last seven days by date,
 * tallies prints per label category, and loads the ten most recent printed tasks. The private
 * static helpers turn those recent rows into display text: user names from a map built once per
 * call, an expiry status read from each task's print input JSON, and a size badge from the
 * template. All day boundaries come from the server's local clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using FoodLabeling.Application.Contracts.Dtos.Dashboard;
using FoodLabeling.Application.Contracts.IServices;
using FoodLabeling.Domain.Entities;
using FoodLabeling.Application.Services.DbModels;
using SqlSugar;
using Volo.Abp.Application.Services;
using Yi.Framework.Rbac.Domain.Entities;
using Yi.Framework.SqlSugarCore.Abstractions;

namespace FoodLabeling.Application.Services;

public class DashboardAppService : ApplicationService, IDashboardAppService
{
    /// <summary>
    /// Every query in this class goes through this context's SqlSugarClient.
    /// </summary>
    private readonly ISqlSugarDbContext _dbContext;
    private readonly ISqlSugarRepository<LocationAggregateRoot, Guid> _locationRepository;
    private readonly ISqlSugarRepository<UserAggregateRoot, Guid> _userRepository;

    public DashboardAppService(
        ISqlSugarDbContext dbContext,
        ISqlSugarRepository<LocationAggregateRoot, Guid> locationRepository,
        ISqlSugarRepository<UserAggregateRoot, Guid> userRepository)
    {
        _dbContext = dbContext;
        _locationRepository = locationRepository;
        _userRepository = userRepository;
    }

    public async Task<DashboardOverviewOutputDto> GetOverviewAsync()
    {
        // Day windows are half-open [start, nextStart) on local time; weekStart is six days back
        // so the week spans seven days including today, e.g. today the 10th gives the 4th through
        // the 10th.
        var todayStart = DateTime.Now.Date;
        var tomorrowStart = todayStart.AddDays(1);
        var yesterdayStart = todayStart.AddDays(-1);
        var weekStart = todayStart.AddDays(-6);

        var todayLabelCount = await _dbContext.SqlSugarClient.Queryable<FlLabelPrintTaskDbEntity>()
            .Where(x => x.PrintedAt.HasValue && x.PrintedAt >= todayStart && x.PrintedAt < tomorrowStart)
            .CountAsync();

        var yesterdayLabelCount = await _dbContext.SqlSugarClient.Queryable<FlLabelPrintTaskDbEntity>()
            .Where(x => x.PrintedAt.HasValue && x.PrintedAt >= yesterdayStart && x.PrintedAt < todayStart)
            .CountAsync();

        // Only the timestamps are loaded and grouped in memory by their date part, so days with no
        // prints are simply absent from weeklyDict.
        var weeklyPrintedAt = await _dbContext.SqlSugarClient.Queryable<FlLabelPrintTaskDbEntity>()
            .Where(x => x.PrintedAt.HasValue && x.PrintedAt >= weekStart && x.PrintedAt < tomorrowStart)
            .Select(x => x.PrintedAt!.Value)
            .ToListAsync();

        var weeklyDict = weeklyPrintedAt
            .GroupBy(x => x.Date)
            .ToDictionary(g => g.Key, g => g.Count());

        // Fills all seven days from weekStart, using 0 for dates missing from weeklyDict, so the
        // trend always has seven points in date order.
        var weeklyTrend = Enumerable.Range(0, 7)
            .Select(i =>
            {
                var date = weekStart.AddDays(i).Date;
                return new DashboardDailyTrendPointDto
                {
                    Date = date.ToString("yyyy-MM-dd"),
                    Value = weeklyDict.TryGetValue(date, out var count) ? count : 0
                };
            })
            .ToList();

        var labelCategories = await _dbContext.SqlSugarClient.Queryable<FlLabelCategoryDbEntity>()
            .Where(x => !x.IsDeleted)
            .OrderByDescending(x => x.OrderNum)
            .ToListAsync();
        var categoryIds = labelCategories.Select(x => x.Id).ToList();

        // Tallies every print task whose label has a category from the non-deleted list, with no
        // date window or PrintedAt filter; one entry per task, so repeated ids are expected.
        var printedCategoryIds = await _dbContext.SqlSugarClient.Queryable<FlLabelPrintTaskDbEntity>()
            .LeftJoin<FlLabelDbEntity>((x, l) => x.LabelId == l.Id)
            .Where((x, l) => l.LabelCategoryId != null && categoryIds.Contains(l.LabelCategoryId!))
            .Select((x, l) => l.LabelCategoryId!)
            .ToListAsync();

        var countDict = printedCategoryIds
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .GroupBy(x => x)
            .ToDictionary(g => g.Key, g => g.Count());

        // Ratios are percentages of this total rounded to two decimals, e.g. counts 3 and 1 give
        // 75.00 and 25.00; a zero total yields 0 instead of dividing.
        var categoryDistributionTotal = countDict.Values.Sum();
        // Categories with no prints are dropped, and ties in count are ordered by name.
        var categoryDistribution = labelCategories
            .Select(c =>
            {
                var count = countDict.TryGetValue(c.Id, out var v) ? v : 0;
                var ratio = categoryDistributionTotal == 0
                    ? 0
                    : Math.Round((decimal)count * 100 / categoryDistributionTotal, 2);
                return new DashboardCategoryDistributionDto
                {
                    CategoryId = c.Id,
                    CategoryName = c.CategoryName,
                    Count = count,
                    Ratio = ratio
                };
            })
            .Where(x => x.Count > 0)
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.CategoryName)
            .ToList();

        // Takes the ten latest printed tasks; left joins keep a task even when its label, product
        // or template row is missing.
        var recentRows = await _dbContext.SqlSugarClient.Queryable<FlLabelPrintTaskDbEntity>()
            .LeftJoin<FlLabelDbEntity>((x, l) => x.LabelId == l.Id)
            .LeftJoin<FlProductDbEntity>((x, l, p) => x.ProductId == p.Id)
            .LeftJoin<FlLabelTemplateDbEntity>((x, l, p, tpl) => x.TemplateId == tpl.Id)
            .Where(x => x.PrintedAt.HasValue)
            .Select((x, l, p, tpl) => new
            {
                x.Id,
                l.LabelCode,
                l.LabelName,
                p.ProductName,
                tpl.Width,
                tpl.Height,
                tpl.Unit,
                x.CreatedBy,
                x.PrintedAt,
                x.PrintInputJson
            })
            .OrderByDescending(x => x.PrintedAt)
            .Take(10)
            .ToListAsync();

        // CreatedBy holds text; only entries that parse as a Guid after trimming are kept and
        // deduplicated, so all users are fetched in one query.
        var recentUserIds = recentRows
            .Select(x => x.CreatedBy)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!.Trim())
            .Select(x => Guid.TryParse(x, out var id) ? (Guid?)id : null)
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .Distinct()
            .ToList();

        var recentUserMap = new Dictionary<string, string>();
        // Skips the user query entirely when no id parsed; the map then stays empty and every name
        // resolves to the placeholder.
        if (recentUserIds.Count > 0)
        {
            var recentUsers = await _dbContext.SqlSugarClient.Queryable<UserAggregateRoot>()
                .Where(x => recentUserIds.Contains(x.Id))
                .Select(x => new { x.Id, x.Nick, x.UserName })
                .ToListAsync();

            foreach (var user in recentUsers)
            {
                // Keys use Guid.ToString(), the lowercase hyphenated form, so a lookup by
                // CreatedBy only matches when the stored text has that exact form; the name
                // prefers Nick, then UserName, then the id itself.
                recentUserMap[user.Id.ToString()] = !string.IsNullOrWhiteSpace(user.Nick)
                    ? user.Nick.Trim()
                    : (!string.IsNullOrWhiteSpace(user.UserName) ? user.UserName.Trim() : user.Id.ToString());
            }
        }

        var metrics = new DashboardMetricCardsDto
        {
            TotalPrintCount = BuildMetricCard("totalPrintCount", "总打印次数", todayLabelCount, yesterdayLabelCount)
        };

        return new DashboardOverviewOutputDto
        {
            TodayLabelCount = todayLabelCount,
            YesterdayLabelCount = yesterdayLabelCount,
            Metrics = metrics,
            WeeklyTrend = weeklyTrend,
            CategoryDistribution = categoryDistribution,
            RecentLabels = recentRows.Select(x =>
            {
                // Display name falls back from product name to label name to the placeholder "无".
                var displayName = !string.IsNullOrWhiteSpace(x.ProductName)
                    ? x.ProductName!.Trim()
                    : (string.IsNullOrWhiteSpace(x.LabelName) ? "无" : x.LabelName!.Trim());
                var printedBy = x.CreatedBy?.Trim();
                var printedByName = ResolveRecentUserName(recentUserMap, x.CreatedBy);
                // Rows were filtered to those with PrintedAt, so the MinValue fallback only
                // satisfies the nullable type.
                var printedAt = x.PrintedAt ?? DateTime.MinValue;
                var status = ResolveRecentLabelStatus(x.PrintInputJson);

                return new DashboardRecentLabelItemDto
                {
                    TaskId = x.Id,
                    LabelCode = string.IsNullOrWhiteSpace(x.LabelCode) ? "无" : x.LabelCode!.Trim(),
                    DisplayName = displayName,
                    PrintedByUserId = printedBy,
                    PrintedByName = printedByName,
                    PrintedAt = printedAt,
                    Status = status,
                    LabelTypeBadge = FormatTemplateBadge(x.Width, x.Height, x.Unit)
                };
            }).ToList()
        };
    }

    /// <summary>
    /// Returns "无" for blank creators and for ids absent from the map, so every recent item gets a
    /// name.
    /// </summary>
    private static string ResolveRecentUserName(Dictionary<string, string> map, string? createdBy)
    {
        if (string.IsNullOrWhiteSpace(createdBy))
        {
            return "无";
        }

        return map.TryGetValue(createdBy.Trim(), out var name) ? name : "无";
    }

    /// <summary>
    /// A task counts as expired only when a parsed expiry date falls before today's local date; one
    /// expiring today, or with no readable expiry, stays active.
    /// </summary>
    private static string ResolveRecentLabelStatus(string? printInputJson)
    {
        if (!TryParseExpiryDate(printInputJson, out var expiryDate))
        {
            return "active";
        }

        var today = DateTime.Now.Date;
        return expiryDate.Date < today ? "expired" : "active";
    }

    private static bool TryParseExpiryDate(string? printInputJson, out DateTime expiryDate)
    {
        expiryDate = default;
        if (string.IsNullOrWhiteSpace(printInputJson))
        {
            return false;
        }

        try
        {
            // Malformed JSON throws here and is caught below, returning false.
            using var document = JsonDocument.Parse(printInputJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Scans properties in document order; the first of expiryDate, expiry or
            // expirationDate (trimmed, case-insensitive) with a usable value wins, and an
            // unparseable one moves on to the next match.
            foreach (var property in document.RootElement.EnumerateObject())
            {
                var key = property.Name.Trim();
                if (!key.Equals("expiryDate", StringComparison.OrdinalIgnoreCase)
                    && !key.Equals("expiry", StringComparison.OrdinalIgnoreCase)
                    && !key.Equals("expirationDate", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (property.Value.ValueKind == JsonValueKind.String)
                {
                    var raw = property.Value.GetString();
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        continue;
                    }

                    // Parses with invariant culture; a string with no offset is taken as local
                    // time.
                    if (DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AllowWhiteSpaces
                            | System.Globalization.DateTimeStyles.AssumeLocal,
                            out var parsed))
                    {
                        expiryDate = parsed;
                        return true;
                    }

                    continue;
                }

                // Numbers are read as Unix seconds; fractional values fail TryGetInt64 and are
                // skipped, and values outside DateTimeOffset's range make FromUnixTimeSeconds
                // throw, which the catch turns into false.
                if (property.Value.ValueKind == JsonValueKind.Number
                    && property.Value.TryGetInt64(out var unixSeconds))
                {
                    expiryDate = DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime;
                    return true;
                }
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    private static string FormatTemplateBadge(decimal w, decimal h, string unit)
    {
        // A null unit defaults to inch; decimals print in invariant form keeping their scale, so
        // 2.00 stays "2.00". E.g. 2, 3, "in" gives 2"x3", and 50, 30, "MM" gives 50x30mm.
        var normalizedUnit = (unit ?? "inch").Trim().ToLowerInvariant();
        var widthText = w.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var heightText = h.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (normalizedUnit is "inch" or "in")
        {
            return $"{widthText}\"x{heightText}\"";
        }

        return $"{widthText}x{heightText}{normalizedUnit}";
    }

    private static DashboardMetricCardDto BuildMetricCard(string key, string title, int value, int previousValue)
    {
        // Change rate is a percentage of the previous value rounded to two decimals, e.g. 15
        // against 10 gives change 5 and rate 50.00; with no previous count it is 100 if today has
        // any, else 0.
        var changeValue = value - previousValue;
        var changeRate = previousValue <= 0
            ? (value > 0 ? 100m : 0m)
            : Math.Round((decimal)changeValue * 100 / previousValue, 2);

        return new DashboardMetricCardDto
        {
            Key = key,
            Title = title,
            Value = value,
            PreviousValue = previousValue,
            ChangeValue = changeValue,
            ChangeRate = changeRate
        };
    }
}
