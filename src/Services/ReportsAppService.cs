/*
 * Serves print-log listings, PDF and Excel exports of those logs, and an aggregated label report
 * that compares the current window with the one before it. Each query path first does two things.
 * ResolveDateRange turns the date inputs into a half-open day range.
 * ResolveFilteredLocationIdsAsync turns the partner/group/location filter into a location id list,
 * where null means unfiltered and an empty list short-circuits to an empty result.
 * BuildReportTaskCore then supplies the shared joined task query, and each caller adds its own
 * joins, date window, grouping or projection. Rows are turned into display text by the static
 * formatting helpers, with creator ids resolved to names through one batched user lookup per call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using FoodLabeling.Application.Contracts.Dtos.Common;
using FoodLabeling.Application.Contracts.Dtos.Reports;
using FoodLabeling.Application.Contracts.Dtos.UsAppLabeling;
using FoodLabeling.Application.Contracts.IServices;
using FoodLabeling.Application.Helpers;
using FoodLabeling.Application.Services.DbModels;
using FoodLabeling.Domain.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ClosedXML.Excel;
using SqlSugar;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Yi.Framework.SqlSugarCore.Abstractions;

namespace FoodLabeling.Application.Services;

/// <summary>
/// Any authenticated caller reaches these methods. Finer scoping happens in the queries, where
/// ReportsRoleHelper decides whether the caller sees all tasks or only those they created.
/// </summary>
[Authorize]
public class ReportsAppService : ApplicationService, IReportsAppService
{
    /// <summary>
    /// Upper bound on the rows the print-log PDF export will render. A larger count is rejected
    /// before any row data is loaded. The Excel export and the list endpoint do not use it.
    /// </summary>
    private const int ExportPdfMaxRows = 5000;
    private readonly ISqlSugarDbContext _dbContext;
    /// <summary>
    /// Used only by ReprintPrintLogAsync.
    /// </summary>
    private readonly IUsAppLabelingAppService _usAppLabelingAppService;

    public ReportsAppService(
        ISqlSugarDbContext dbContext,
        IUsAppLabelingAppService usAppLabelingAppService)
    {
        _dbContext = dbContext;
        _usAppLabelingAppService = usAppLabelingAppService;
    }

    /// <summary>
    /// Builds, without executing, the six-table query that every report starts from: print task,
    /// label, product, label category, product category and location. Non-admins are limited to
    /// tasks whose CreatedBy equals their own user id string. A null locationIds applies no
    /// location filter, while a list restricts tasks to those ids. A non-blank keyword matches as a
    /// substring of the product name, the label category name or the product category name. Callers
    /// append the template join and date filters after these six lambda parameters, so the
    /// parameter order here fixes theirs.
    /// </summary>
    private ISugarQueryable<FlLabelPrintTaskDbEntity, FlLabelDbEntity, FlProductDbEntity, FlLabelCategoryDbEntity, FlProductCategoryDbEntity, LocationAggregateRoot> BuildReportTaskCore(
        List<string>? locationIds,
        bool isAdmin,
        string? currentUserIdStr,
        string? keyword)
    {
        return _dbContext.SqlSugarClient
            .Queryable<FlLabelPrintTaskDbEntity>()
            .LeftJoin<FlLabelDbEntity>((t, l) => t.LabelId == l.Id)
            .LeftJoin<FlProductDbEntity>((t, l, p) => t.ProductId == p.Id)
            .LeftJoin<FlLabelCategoryDbEntity>((t, l, p, lc) => l.LabelCategoryId == lc.Id)
            .LeftJoin<FlProductCategoryDbEntity>((t, l, p, lc, pc) => p.CategoryId == pc.Id)
            // Only include tasks whose location still exists and is not soft-deleted.
            .LeftJoin<LocationAggregateRoot>((t, l, p, lc, pc, loc) =>
                t.LocationId != null && SqlFunc.ToString(loc.Id) == t.LocationId)
            .Where((t, l, p, lc, pc, loc) => !loc.IsDeleted)
            .WhereIF(!isAdmin, (t, l, p, lc, pc, loc) => t.CreatedBy == currentUserIdStr)
            .WhereIF(locationIds != null, (t, l, p, lc, pc, loc) => locationIds!.Contains(t.LocationId!))
            .WhereIF(!string.IsNullOrWhiteSpace(keyword), (t, l, p, lc, pc, loc) =>
                (p.ProductName != null && p.ProductName.Contains(keyword!)) ||
                (lc.CategoryName != null && lc.CategoryName.Contains(keyword!)) ||
                (pc.CategoryName != null && pc.CategoryName.Contains(keyword!)));
    }

    /// <summary>
    /// Percentage change from previous to current, rounded to two decimals. With a zero baseline
    /// there is no ratio, so a positive current value reports 100 and zero or negative reports 0.
    /// Example: current 150, previous 120 gives (30 × 100) / 120 = 25.00; current 90, previous 120
    /// gives -25.00.
    /// </summary>
    private static decimal CalcChangeRate(decimal current, decimal previous)
    {
        if (previous == decimal.Zero)
        {
            return current > decimal.Zero ? 100m : decimal.Zero;
        }

        return Math.Round((current - previous) * 100m / previous, 2);
    }

    /// <summary>
    /// Integer overload used for the count-based metrics. Converting to decimal keeps the division
    /// from truncating, so 1 against 3 yields (−2 × 100) / 3 = -66.67.
    /// </summary>
    private static decimal CalcChangeRate(int current, int previous)
    {
        return CalcChangeRate((decimal)current, (decimal)previous);
    }

    /// <summary>
    /// Turns the three optional filter ids into the set of location ids a report may include. A
    /// location id wins outright, then a group, then a partner. Returning null means no location
    /// filter at all. Returning an empty list means the filter named a group or partner that was
    /// not found, and every caller treats that as an empty report rather than as unfiltered.
    /// </summary>
    private async Task<List<string>?> ResolveFilteredLocationIdsAsync(
        string? partnerId,
        string? groupId,
        string? locationId)
    {
        var locIdSingle = locationId?.Trim();
        if (!string.IsNullOrWhiteSpace(locIdSingle))
        {
            // A single location id is used as given, without checking that the location exists; an
            // unknown id simply matches no tasks.
            return new List<string> { locIdSingle! };
        }

        var gid = groupId?.Trim();
        var pid = partnerId?.Trim();
        if (string.IsNullOrWhiteSpace(pid) && string.IsNullOrWhiteSpace(gid))
        {
            return null;
        }

        // Only live locations are candidates. This query is refined below and executed once at the
        // end.
        var locations = _dbContext.SqlSugarClient
            .Queryable<LocationAggregateRoot>()
            .Where(x => !x.IsDeleted);

        // Locations are linked to groups and partners by name text, not by id, so it is the
        // group's and partner's trimmed names that get compared.
        if (!string.IsNullOrWhiteSpace(gid))
        {
            var group = await _dbContext.SqlSugarClient
                .Queryable<FlGroupDbEntity>()
                .FirstAsync(x => !x.IsDeleted && x.Id == gid);
            if (group is null)
            {
                return new List<string>();
            }

            var groupName = group.GroupName?.Trim() ?? string.Empty;
            var partnerEntity = await _dbContext.SqlSugarClient
                .Queryable<FlPartnerDbEntity>()
                .FirstAsync(x => !x.IsDeleted && x.Id == group.PartnerId);
            // If the group's partner is missing or soft-deleted, the name becomes empty. Only
            // locations whose Partner value equals an empty string can then match.
            var partnerName = partnerEntity?.PartnerName?.Trim() ?? string.Empty;
            // Both conditions must hold, so a group name shared by two partners resolves only to
            // the locations of this group's partner.
            locations = locations.Where(x => x.GroupName == groupName && x.Partner == partnerName);
        }
        else if (!string.IsNullOrWhiteSpace(pid))
        {
            var partner = await _dbContext.SqlSugarClient
                .Queryable<FlPartnerDbEntity>()
                .FirstAsync(x => !x.IsDeleted && x.Id == pid);
            if (partner is null)
            {
                return new List<string>();
            }

            var partnerName = partner.PartnerName?.Trim() ?? string.Empty;
            locations = locations.Where(x => x.Partner == partnerName);
        }

        // Ids are converted to strings in SQL because print tasks store LocationId as text and
        // BuildReportTaskCore compares them with Contains. A partner or group with no locations
        // yields an empty list, which callers treat as no data.
        return await locations
            .Select(x => SqlFunc.ToString(x.Id))
            .ToListAsync();
    }

    /// <summary>
    /// Produces a half-open range [Start, EndExclusive) at day granularity, dropping the time of
    /// day from both inputs. The end date defaults to today and is made exclusive by adding a day,
    /// so the whole last day is included. A missing start gives a 30-day window: an end of day D
    /// yields Start = D − 29 and EndExclusive = D + 1.
    /// </summary>
    private static (DateTime Start, DateTime EndExclusive) ResolveDateRange(
        DateTime? startDate,
        DateTime? endDate)
    {
        var end = endDate?.Date ?? DateTime.Today;
        var endExclusive = end.AddDays(1);
        var start = startDate?.Date ?? end.AddDays(-29);

        // A start after the end is clamped to the end day, producing a one-day range instead of an
        // empty or inverted one.
        if (start >= endExclusive)
        {
            start = endExclusive.AddDays(-1);
        }

        return (start, endExclusive);
    }

    /// <summary>
    /// Empty page for filters that matched nothing. PageIndex is 1 when no positive size was
    /// requested, since a skip count has no page meaning without a size.
    /// </summary>
    private static PagedResultWithPageDto<ReportsPrintLogListItemDto> EmptyPrintLogPage(
        ReportsPrintLogGetListInputVo input)
    {
        // Echo MaxResultCount when provided (>0); otherwise fall back to empty.
        var size = input.MaxResultCount > 0 ? input.MaxResultCount : 0;
        var page = size <= 0 ? 1 : PagedQueryConvention.PageIndexFromSkipCount(input.SkipCount);
        return new PagedResultWithPageDto<ReportsPrintLogListItemDto>
        {
            PageIndex = page,
            PageSize = size,
            TotalCount = 0,
            TotalPages = 0,
            Items = new List<ReportsPrintLogListItemDto>()
        };
    }

    /// <summary>
    /// Wraps a page of items with paging metadata. A non-positive maxResultCount means the query
    /// was unpaged, so the page size becomes the number of items returned. TotalPages rounds up: 45
    /// rows at size 20 gives ceiling(2.25) = 3. An unpaged empty result has size 0 and reports page
    /// 1 with 0 pages.
    /// </summary>
    private static PagedResultWithPageDto<T> BuildPagedResult<T>(
        int skipCount,
        int maxResultCount,
        int total,
        List<T> items)
    {
        var size = maxResultCount <= 0 ? items.Count : maxResultCount;
        var page = size <= 0
            ? 1
            : PagedQueryConvention.PageIndexFromSkipCount(skipCount);
        return new PagedResultWithPageDto<T>
        {
            PageIndex = page,
            PageSize = size,
            TotalCount = total,
            TotalPages = size <= 0 ? 0 : (int)Math.Ceiling(total / (double)size),
            Items = items
        };
    }

    /// <summary>
    /// Builds a lookup from creator id string to display name with one database query. Strings that
    /// are not GUIDs are skipped, so those creators fall back to the placeholder in
    /// ResolveUserName. Keys come from Guid.ToString, which is lower-case, and the case-insensitive
    /// comparer lets upper-case creator ids stored on tasks still match.
    /// </summary>
    private async Task<Dictionary<string, string>> LoadUserNameMapAsync(List<string> userIdStrings)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (userIdStrings.Count == 0)
        {
            return map;
        }

        // Distinct after parsing collapses ids that differ only in letter case or formatting into
        // one GUID, keeping the IN list short.
        var guids = userIdStrings
            .Select(x => Guid.TryParse(x, out var g) ? g : (Guid?)null)
            .Where(x => x.HasValue)
            .Select(x => x!.Value)
            .Distinct()
            .ToList();
        if (guids.Count == 0)
        {
            return map;
        }

        // Soft-deleted users are excluded, so tasks created by them show the placeholder name.
        var users = await _dbContext.SqlSugarClient
            .Queryable<Yi.Framework.Rbac.Domain.Entities.UserAggregateRoot>()
            .Where(u => !u.IsDeleted && guids.Contains(u.Id))
            .Select(u => new { u.Id, u.Name, u.UserName })
            .ToListAsync();

        foreach (var u in users)
        {
            // Name is preferred over UserName. A user whose names are both blank maps to the
            // placeholder rather than to an empty string.
            var display = !string.IsNullOrWhiteSpace(u.Name) ? u.Name.Trim() : u.UserName.Trim();
            map[u.Id.ToString()] = string.IsNullOrWhiteSpace(display) ? "无" : display;
        }

        return map;
    }

    /// <summary>
    /// Trims the stored creator id before lookup. Blank ids and ids missing from the map both yield
    /// the placeholder "无".
    /// </summary>
    private static string ResolveUserName(Dictionary<string, string> map, string? createdBy)
    {
        if (string.IsNullOrWhiteSpace(createdBy))
        {
            return "无";
        }

        return map.TryGetValue(createdBy.Trim(), out var name) ? name : "无";
    }

    /// <summary>
    /// Renders a location as "Name (Code)", e.g. "Main Kitchen (K01)". With only a code it becomes
    /// "(K01)", with only a name just the name, and with neither the placeholder. Both parts are
    /// trimmed first.
    /// </summary>
    private static string FormatLocationText(string? locName, string? locCode)
    {
        var name = locName?.Trim();
        var code = locCode?.Trim();
        if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(code))
        {
            return "无";
        }

        if (string.IsNullOrWhiteSpace(code))
        {
            return name ?? "无";
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return "(" + code + ")";
        }

        return name + " (" + code + ")";
    }

    /// <summary>Export Template column: size + unit + name; size/unit/name each optional.</summary>
    private static string FormatTemplateDisplay(decimal w, decimal h, string? unit, string? templateName)
    {
        // A null unit is treated as inches. FormatLabelSizeWithUnit returns an interpolated string
        // that is never null or blank. The result is therefore either the size alone or the size
        // followed by the trimmed template name, e.g. "2x1.5inch Prep Label".
        var size = FormatLabelSizeWithUnit(w, h, unit ?? "inch");
        var tn = templateName?.Trim();
        if (string.IsNullOrWhiteSpace(tn))
        {
            return size ?? "无";
        }

        if (!string.IsNullOrWhiteSpace(size))
        {
            return size + " " + tn;
        }

        return tn;
    }

    /// <summary>
    /// Formats width x height with the unit appended and no spaces, e.g. 2, 1.5 and "IN" give
    /// "2x1.5inch". Invariant culture keeps the decimal point a dot whatever the server locale.
    /// Decimals keep their stored scale, so 2.00 prints as "2.00". The unit is lower-cased, and
    /// "in" is the only abbreviation expanded.
    /// </summary>
    private static string FormatLabelSizeWithUnit(decimal w, decimal h, string unit)
    {
        var u = (unit ?? "inch").Trim().ToLowerInvariant();
        var ws = w.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var hs = h.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var uDisplay = u == "in" ? "inch" : u;
        return $"{ws}x{hs}{uDisplay}";
    }

    /// <summary>Best-effort extract expiry date string from print task PrintInputJson.</summary>
    private static string TryExtractExpiryText(string? printInputJson)
    {
        // Blank input, JSON that is not an object, malformed JSON and an object without any
        // recognised key all give the placeholder.
        if (string.IsNullOrWhiteSpace(printInputJson))
        {
            return "无";
        }

        try
        {
            using var doc = JsonDocument.Parse(printInputJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return "无";
            }

            // Only top-level properties are searched. The first one whose trimmed name equals
            // expiryDate, expiry or expirationDate, ignoring case, decides the result; later
            // matches are ignored.
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                var name = prop.Name.Trim();
                if (!name.Equals("expiryDate", StringComparison.OrdinalIgnoreCase)
                    && !name.Equals("expiry", StringComparison.OrdinalIgnoreCase)
                    && !name.Equals("expirationDate", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var v = prop.Value;
                if (v.ValueKind == JsonValueKind.String)
                {
                    var s = v.GetString();
                    return string.IsNullOrWhiteSpace(s) ? "无" : s.Trim();
                }

                // Whole numbers are printed plainly. TryGetInt64 fails for fractional or
                // out-of-range numbers, and those then fall through to the line below.
                if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var num))
                {
                    return num.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }

                // Any other value kind, such as a boolean, object or array, is returned through
                // JsonElement.ToString.
                return v.ToString();
            }
        }
        catch
        {
            // A JsonException from Parse lands here, so bad stored JSON yields the placeholder for
            // that row instead of failing the listing or export.
            return "无";
        }

        return "无";
    }

    /// <summary>
    /// Named projection target for the Excel export. Unlike an anonymous type, it can be passed to
    /// MapPrintLogExportRowToListItem. Its properties are filled straight from the joined task,
    /// label, product, category, template and location columns, so the nullable ones are null when
    /// a left join found no match.
    /// </summary>
    private sealed class PrintLogExportRow
    {
        public string Id { get; set; } = string.Empty;
        public string? LabelCode { get; set; }
        public string? ProductName { get; set; }
        public string? LabelCategoryName { get; set; }
        public string? ProductCategoryName { get; set; }
        public decimal Width { get; set; }
        public decimal Height { get; set; }
        public string? Unit { get; set; }
        public string? TemplateName { get; set; }
        public string? PrintInputJson { get; set; }
        public DateTime? PrintedAt { get; set; }
        public string? CreatedBy { get; set; }
        public string? LocationId { get; set; }
        public string? LocName { get; set; }
        public string? LocCode { get; set; }
    }

    /// <summary>
    /// Converts one raw export row into the list DTO used for spreadsheet rows. The product's
    /// category is shown when present, otherwise the label's category, otherwise the placeholder. A
    /// missing PrintedAt becomes DateTime.MinValue, which the Excel writer renders as an empty
    /// cell.
    /// </summary>
    private static ReportsPrintLogListItemDto MapPrintLogExportRowToListItem(
        PrintLogExportRow x,
        Dictionary<string, string> userMap)
    {
        var categoryName = !string.IsNullOrWhiteSpace(x.ProductCategoryName)
            ? x.ProductCategoryName!.Trim()
            : string.IsNullOrWhiteSpace(x.LabelCategoryName) ? "无" : x.LabelCategoryName!.Trim();
        var templateText = FormatTemplateDisplay(x.Width, x.Height, x.Unit, x.TemplateName);
        var locationText = FormatLocationText(x.LocName, x.LocCode);
        return new ReportsPrintLogListItemDto
        {
            TaskId = x.Id,
            LabelCode = string.IsNullOrWhiteSpace(x.LabelCode) ? "无" : x.LabelCode.Trim(),
            ProductName = string.IsNullOrWhiteSpace(x.ProductName) ? "无" : x.ProductName.Trim(),
            CategoryName = string.IsNullOrWhiteSpace(categoryName) ? "无" : categoryName,
            TemplateText = string.IsNullOrWhiteSpace(templateText) ? "无" : templateText,
            PrintedAt = x.PrintedAt ?? DateTime.MinValue,
            PrintedByName = ResolveUserName(userMap, x.CreatedBy),
            LocationText = locationText,
            LocationId = x.LocationId?.Trim(),
            ExpiryDateText = TryExtractExpiryText(x.PrintInputJson)
        };
    }

    /// <summary>
    /// Returns a one-page PDF carrying only a no-data message. The print-log PDF export uses it
    /// when filters resolve to no locations or the query counts zero rows. QuestPDF needs a license
    /// type set before GeneratePdf, so it is set here too.
    /// </summary>
    private static IActionResult BuildEmptyPdf(string fileName)
    {
        QuestPDF.Settings.License = LicenseType.Community;
        var pdfBytes = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Margin(30);
                page.Content().Text("No data for current filters.");
            });
        }).GeneratePdf();

        // The whole document is already in memory as bytes. The new stream starts at position 0,
        // so FileStreamResult sends it from the beginning.
        var outputStream = new MemoryStream(pdfBytes);
        return new FileStreamResult(outputStream, "application/pdf")
        {
            FileDownloadName = fileName
        };
    }

    /// <summary>
    /// Pages through print tasks in the resolved date window, newest first. The shared location,
    /// ownership and keyword filters are applied, then the template is joined for size and name
    /// text. Creator ids on the page are resolved to names in one batch, and each row is formatted
    /// with the same fallbacks as MapPrintLogExportRowToListItem. A MaxResultCount of zero or less
    /// returns every matching row unpaged.
    /// </summary>
    public async Task<PagedResultWithPageDto<ReportsPrintLogListItemDto>> GetPrintLogListAsync(
        ReportsPrintLogGetListInputVo input)
    {
        var (rangeStart, rangeEndExcl) = ResolveDateRange(input.StartDate, input.EndDate);
        var locationIds = await ResolveFilteredLocationIdsAsync(input.PartnerId, input.GroupId, input.LocationId);
        // An empty list, unlike null, means the partner, group or location filter matched nothing,
        // so an empty page is returned without querying tasks.
        if (locationIds is not null && locationIds.Count == 0)
        {
            return EmptyPrintLogPage(input);
        }

        var currentUserIdStr = CurrentUser.Id?.ToString();
        var isAdmin = ReportsRoleHelper.IsAdminRole(CurrentUser);
        var keyword = input.Keyword?.Trim();
        // The template join is appended here rather than in BuildReportTaskCore, adding the
        // seventh lambda parameter tpl. PrintedAt must fall in [rangeStart, rangeEndExcl), so the
        // whole end day is included.
        var q = BuildReportTaskCore(locationIds, isAdmin, currentUserIdStr, keyword)
            .LeftJoin<FlLabelTemplateDbEntity>((t, l, p, lc, pc, loc, tpl) => t.TemplateId == tpl.Id)
            .Where((t, l, p, lc, pc, loc, tpl) => t.PrintedAt >= rangeStart && t.PrintedAt < rangeEndExcl)
            .OrderBy((t, l, p, lc, pc, loc, tpl) => t.PrintedAt, OrderByType.Desc)
            .Select((t, l, p, lc, pc, loc, tpl) => new
            {
                t.Id,
                l.LabelCode,
                p.ProductName,
                LabelCategoryName = lc.CategoryName,
                ProductCategoryName = pc.CategoryName,
                Width = tpl.Width,
                Height = tpl.Height,
                tpl.Unit,
                TemplateName = tpl.TemplateName,
                t.PrintInputJson,
                t.PrintedAt,
                t.CreatedBy,
                t.LocationId,
                LocName = loc.LocationName,
                LocCode = loc.LocationCode
            });

        // RefAsync receives the total row count from ToPageListAsync. It stays 0 on the unpaged
        // path, where the count is taken from the loaded list instead.
        RefAsync<int> totalCount = 0;
        // SqlSugar pages by page index and size, so the skip count is converted through
        // PagedQueryConvention before paging.
        var rows = input.MaxResultCount <= 0
            ? await q.ToListAsync()
            : await q.ToPageListAsync(
                PagedQueryConvention.PageIndexFromSkipCount(input.SkipCount),
                input.MaxResultCount,
                totalCount);

        // Blank creator ids are dropped before the lookup, and Distinct keeps one entry per id
        // string.
        var userIds = rows
            .Select(x => x.CreatedBy)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!)
            .Distinct()
            .ToList();
        // Skips the user query when no row has a creator.
        var userMap = userIds.Count == 0 ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : await LoadUserNameMapAsync(userIds);

        var itemsDto = rows.Select(x =>
        {
            var categoryName = !string.IsNullOrWhiteSpace(x.ProductCategoryName)
                ? x.ProductCategoryName!.Trim()
                : string.IsNullOrWhiteSpace(x.LabelCategoryName) ? "无" : x.LabelCategoryName!.Trim();
            var templateText = FormatTemplateDisplay(x.Width, x.Height, x.Unit, x.TemplateName);
            var locationText = FormatLocationText(x.LocName, x.LocCode);
            return new ReportsPrintLogListItemDto
            {
                TaskId = x.Id,
                LabelCode = string.IsNullOrWhiteSpace(x.LabelCode) ? "无" : x.LabelCode.Trim(),
                ProductName = string.IsNullOrWhiteSpace(x.ProductName) ? "无" : x.ProductName.Trim(),
                CategoryName = string.IsNullOrWhiteSpace(categoryName) ? "无" : categoryName,
                TemplateText = string.IsNullOrWhiteSpace(templateText) ? "无" : templateText,
                PrintedAt = x.PrintedAt ?? DateTime.MinValue,
                PrintedByName = ResolveUserName(userMap, x.CreatedBy),
                LocationText = locationText,
                LocationId = x.LocationId?.Trim(),
                ExpiryDateText = TryExtractExpiryText(x.PrintInputJson)
            };
        }).ToList();

        // Unpaged results count their own items, and an unpaged empty result goes through
        // EmptyPrintLogPage so it reports page size 0. Paged results use the database's total
        // count, even when the requested page itself is empty.
        int total;
        if (input.MaxResultCount <= 0)
        {
            total = itemsDto.Count;
            if (total == 0)
            {
                return EmptyPrintLogPage(input);
            }
        }
        else
        {
            total = totalCount.Value;
        }

        return BuildPagedResult(input.SkipCount, input.MaxResultCount, total, itemsDto);
    }

    /// <summary>
    /// Renders the filtered print log as an eight-column PDF table. It counts first, rejects counts
    /// above ExportPdfMaxRows, then loads rows, resolves names and builds the document. Both catch
    /// blocks log and rethrow a UserFriendlyException, so the caller receives a message rather than
    /// a raw exception.
    /// </summary>
    public async Task<IActionResult> ExportPrintLogPdfAsync(ReportsPrintLogGetListInputVo input)
    {
        try
        {
            QuestPDF.Settings.License = LicenseType.Community;

            var (rangeStart, rangeEndExcl) = ResolveDateRange(input.StartDate, input.EndDate);
            var locationIds = await ResolveFilteredLocationIdsAsync(input.PartnerId, input.GroupId, input.LocationId);
            if (locationIds is not null && locationIds.Count == 0)
            {
                // A filter that matched nothing still produces a downloadable file with a
                // timestamped name rather than an error.
                return BuildEmptyPdf($"print-log_{Clock.Now:yyyy-MM-dd_HH-mm-ss}.pdf");
            }

            var currentUserIdStr = CurrentUser.Id?.ToString();
            var isAdmin = ReportsRoleHelper.IsAdminRole(CurrentUser);
            var keyword = input.Keyword?.Trim();
            // The query is built without a projection so the same filtered, ordered query can be
            // counted first and selected from afterwards.
            var q = BuildReportTaskCore(locationIds, isAdmin, currentUserIdStr, keyword)
                .LeftJoin<FlLabelTemplateDbEntity>((t, l, p, lc, pc, loc, tpl) => t.TemplateId == tpl.Id)
                .Where((t, l, p, lc, pc, loc, tpl) => t.PrintedAt >= rangeStart && t.PrintedAt < rangeEndExcl)
                .OrderBy((t, l, p, lc, pc, loc, tpl) => t.PrintedAt, OrderByType.Desc);

            // Counting before loading keeps an oversized result from being read into memory or
            // rendered.
            var total = await q.CountAsync();
            if (total == 0)
            {
                return BuildEmptyPdf($"print-log_{Clock.Now:yyyy-MM-dd_HH-mm-ss}.pdf");
            }

            // Example: 5,001 matching rows raise the message naming 5001 and the 5000 limit;
            // exactly 5,000 rows are still exported.
            if (total > ExportPdfMaxRows)
            {
                throw new UserFriendlyException(
                    $"Result set is too large for PDF export ({total} rows, max {ExportPdfMaxRows}). "
                    + "Please narrow the date range or filters.");
            }

            var rows = await q.Select((t, l, p, lc, pc, loc, tpl) => new
            {
                t.Id,
                l.LabelCode,
                p.ProductName,
                LabelCategoryName = lc.CategoryName,
                ProductCategoryName = pc.CategoryName,
                Width = tpl.Width,
                Height = tpl.Height,
                tpl.Unit,
                TemplateName = tpl.TemplateName,
                t.PrintInputJson,
                t.PrintedAt,
                t.CreatedBy,
                LocName = loc.LocationName,
                LocCode = loc.LocationCode
            }).ToListAsync();

            // Names are resolved once for all rows before rendering, because the document lambdas
            // passed to QuestPDF are synchronous and cannot await.
            var userIds = rows.Select(r => r.CreatedBy)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x!)
                .Distinct()
                .ToList();
            var userMap = userIds.Count == 0
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : await LoadUserNameMapAsync(userIds);

            var fileName = $"print-log_{Clock.Now:yyyy-MM-dd_HH-mm-ss}.pdf";
            var pdfBytes = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // QuestPDF's default page size is used; margin and font size are in points.
                    page.Margin(22);
                    page.DefaultTextStyle(x => x.FontSize(8.5f));

                    page.Header().Text("Print Log").SemiBold().FontSize(16);

                    // Table cells fill left to right and wrap after the last defined column. The
                    // eight header cells therefore form the first row, and each loop iteration
                    // must add exactly eight cells to form one data row. Column definitions,
                    // headers and per-row cells have to stay in step.
                    page.Content().PaddingTop(10).Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            // Relative widths split the page width in proportion, e.g. the 1.2
                            // product column is 1.5 times as wide as the 0.8 expiry column.
                            c.RelativeColumn(1.1f);
                            c.RelativeColumn(1.2f);
                            c.RelativeColumn(0.9f);
                            c.RelativeColumn(1.1f);
                            c.RelativeColumn(1f);
                            c.RelativeColumn(0.9f);
                            c.RelativeColumn(0.9f);
                            c.RelativeColumn(0.8f);
                        });

                        table.Cell().Element(x => x.Background(Colors.Grey.Lighten3)
                            .Padding(4).DefaultTextStyle(s => s.SemiBold())).Text("Label ID");
                        table.Cell().Element(x => x.Background(Colors.Grey.Lighten3)
                            .Padding(4).DefaultTextStyle(s => s.SemiBold())).Text("Product");
                        table.Cell().Element(x => x.Background(Colors.Grey.Lighten3)
                            .Padding(4).DefaultTextStyle(s => s.SemiBold())).Text("Category");
                        table.Cell().Element(x => x.Background(Colors.Grey.Lighten3)
                            .Padding(4).DefaultTextStyle(s => s.SemiBold())).Text("Template");
                        table.Cell().Element(x => x.Background(Colors.Grey.Lighten3)
                            .Padding(4).DefaultTextStyle(s => s.SemiBold())).Text("Printed At");
                        table.Cell().Element(x => x.Background(Colors.Grey.Lighten3)
                            .Padding(4).DefaultTextStyle(s => s.SemiBold())).Text("Printed By");
                        table.Cell().Element(x => x.Background(Colors.Grey.Lighten3)
                            .Padding(4).DefaultTextStyle(s => s.SemiBold())).Text("Location");
                        table.Cell().Element(x => x.Background(Colors.Grey.Lighten3)
                            .Padding(4).DefaultTextStyle(s => s.SemiBold())).Text("Expiry");

                        // Cells repeat the list-row fallbacks inline: product category before
                        // label category, and the placeholder for blanks.
                        foreach (var r in rows)
                        {
                            var categoryName = !string.IsNullOrWhiteSpace(r.ProductCategoryName)
                                ? r.ProductCategoryName!.Trim()
                                : string.IsNullOrWhiteSpace(r.LabelCategoryName) ? "无" : r.LabelCategoryName!.Trim();
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3)
                                .Text(string.IsNullOrWhiteSpace(r.LabelCode) ? "无" : r.LabelCode!.Trim());
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3)
                                .Text(string.IsNullOrWhiteSpace(r.ProductName) ? "无" : r.ProductName!.Trim());
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(categoryName);
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3)
                                .Text(FormatTemplateDisplay(r.Width, r.Height, r.Unit, r.TemplateName));
                            // A null print time falls back to DateTime.MinValue and so renders as
                            // 0001-01-01 00:00.
                            var printedAt = r.PrintedAt ?? DateTime.MinValue;
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3)
                                .Text(printedAt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3)
                                .Text(ResolveUserName(userMap, r.CreatedBy));
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3)
                                .Text(FormatLocationText(r.LocName, r.LocCode));
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3)
                                .Text(TryExtractExpiryText(r.PrintInputJson));
                        }
                    });
                });
            }).GeneratePdf();

            // QuestPDF has already produced the whole file as bytes, so the stream only wraps
            // them.
            var outputStream = new MemoryStream(pdfBytes);
            return new FileStreamResult(outputStream, "application/pdf")
            {
                FileDownloadName = fileName
            };
        }
        catch (UserFriendlyException ufEx)
        {
            // Failures meant for the user, such as the row limit, are logged as warnings and
            // rethrown with the same message.
            Logger.LogWarning(ufEx, "Print log PDF: {Message}", ufEx.Message);
            throw new UserFriendlyException(ufEx.Message);
        }
        catch (Exception ex)
        {
            // Any other failure is logged with its stack trace. It then surfaces as a user-facing
            // error whose text includes the original exception message.
            Logger.LogError(ex, "Print log PDF export failed");
            throw new UserFriendlyException("Failed to generate print log PDF: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds an .xlsx of every matching print-log row with the same filters as the list endpoint,
    /// but with no row cap and no paging. When the location filter matches nothing, it still
    /// produces a workbook with title and headers and no data rows. Rows are loaded into
    /// PrintLogExportRow, mapped through MapPrintLogExportRowToListItem and written one per line.
    /// </summary>
    public async Task<IActionResult> ExportPrintLogExcelAsync([FromQuery] ReportsPrintLogGetListInputVo input)
    {
        try
        {
            var (rangeStart, rangeEndExcl) = ResolveDateRange(input.StartDate, input.EndDate);
            var locationIds = await ResolveFilteredLocationIdsAsync(input.PartnerId, input.GroupId, input.LocationId);

            List<PrintLogExportRow> rows;
            // An empty list from the filter resolver means no location matched, so the database
            // query is skipped.
            if (locationIds is not null && locationIds.Count == 0)
            {
                rows = new List<PrintLogExportRow>();
            }
            else
            {
                var currentUserIdStr = CurrentUser.Id?.ToString();
                var isAdmin = ReportsRoleHelper.IsAdminRole(CurrentUser);
                var keyword = input.Keyword?.Trim();
                var q = BuildReportTaskCore(locationIds, isAdmin, currentUserIdStr, keyword)
                    .LeftJoin<FlLabelTemplateDbEntity>((t, l, p, lc, pc, loc, tpl) => t.TemplateId == tpl.Id)
                    .Where((t, l, p, lc, pc, loc, tpl) => t.PrintedAt >= rangeStart && t.PrintedAt < rangeEndExcl)
                    .OrderBy((t, l, p, lc, pc, loc, tpl) => t.PrintedAt, OrderByType.Desc);

                // Projecting into the named row type, rather than an anonymous one, lets the
                // shared mapping method format each row.
                rows = await q.Select((t, l, p, lc, pc, loc, tpl) => new PrintLogExportRow
                {
                    Id = t.Id,
                    LabelCode = l.LabelCode,
                    ProductName = p.ProductName,
                    LabelCategoryName = lc.CategoryName,
                    ProductCategoryName = pc.CategoryName,
                    Width = tpl.Width,
                    Height = tpl.Height,
                    Unit = tpl.Unit,
                    TemplateName = tpl.TemplateName,
                    PrintInputJson = t.PrintInputJson,
                    PrintedAt = t.PrintedAt,
                    CreatedBy = t.CreatedBy,
                    LocationId = t.LocationId,
                    LocName = loc.LocationName,
                    LocCode = loc.LocationCode
                }).ToListAsync();
            }

            var userIds = rows.Select(r => r.CreatedBy)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x!)
                .Distinct()
                .ToList();
            var userMap = userIds.Count == 0
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : await LoadUserNameMapAsync(userIds);

            var items = rows.Select(x => MapPrintLogExportRowToListItem(x, userMap)).ToList();

            // Sheet layout: rows 1–3 carry the title, generation time and scope note, and row 4 is
            // left blank. Row 5 holds the bold shaded headers, and data starts at row 6.
            using var workbook = new XLWorkbook();
            var ws = workbook.Worksheets.Add("PrintLog");
            ws.Cell(1, 1).Value = "Print Log aggregate table";
            ws.Cell(2, 1).Value = $"Generated time: {Clock.Now:yyyy-MM-dd HH:mm:ss}";
            ws.Cell(3, 1).Value = "Data scope: Operator's location and its related locations";

            string[] headers =
            [
                "Label ID", "Product Name", "Category", "Label Template", "Printed At", "Printed By", "Location",
                "Expiry Date"
            ];
            // ClosedXML cell coordinates are 1-based, hence i + 1 for the column.
            for (var i = 0; i < headers.Length; i++)
            {
                ws.Cell(5, i + 1).Value = headers[i];
                ws.Cell(5, i + 1).Style.Font.Bold = true;
                ws.Cell(5, i + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#F3F4F6");
            }

            for (var i = 0; i < items.Count; i++)
            {
                // The first data row is 6, directly under the header row 5.
                var row = i + 6;
                var x = items[i];
                ws.Cell(row, 1).Value = x.LabelCode;
                ws.Cell(row, 2).Value = x.ProductName;
                ws.Cell(row, 3).Value = x.CategoryName;
                ws.Cell(row, 4).Value = x.TemplateText;
                // DateTime.MinValue marks a task with no print time and is written as an empty
                // cell. Other times are written as formatted text, not as Excel date values.
                ws.Cell(row, 5).Value = x.PrintedAt == DateTime.MinValue
                    ? ""
                    : x.PrintedAt.ToString("yyyy-MM-dd HH:mm:ss");
                ws.Cell(row, 6).Value = x.PrintedByName;
                ws.Cell(row, 7).Value = x.LocationText;
                ws.Cell(row, 8).Value = x.ExpiryDateText;
            }

            // Column widths are fitted after all values are written, so they account for the
            // longest entry in each column.
            ws.Columns().AdjustToContents();
            // The stream is handed to FileStreamResult, which reads it when the response is
            // written. Rewinding to 0 is required because SaveAs leaves the position at the end.
            var ms = new MemoryStream();
            workbook.SaveAs(ms);
            ms.Position = 0;

            return new FileStreamResult(ms,
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
            {
                FileDownloadName = $"print-log_{Clock.Now:yyyy-MM-dd_HH-mm-ss}.xlsx"
            };
        }
        catch (Exception ex)
        {
            // Every failure, including database errors, comes back as a user-facing error carrying
            // the original message; nothing is logged on this path.
            throw new UserFriendlyException("Failed to generate print log Excel: " + ex.Message);
        }
    }

    //用于重新打印
    public Task<UsAppLabelPrintOutputDto> ReprintPrintLogAsync(UsAppLabelReprintInputVo input)
    {
        // Reprinting is handled entirely by the labeling service with the same input and output
        // types.
        return _usAppLabelingAppService.ReprintAsync(input);
    }

    /// <summary>
    /// Computes the dashboard for the current window and for the equally long window immediately
    /// before it. The queries run over the shared task query without a keyword. They fetch
    /// per-label-category counts, the previous period's total, per-product counts, the previous
    /// period's distinct products and the raw print times for the daily trend. Totals, averages,
    /// top-N rows and change rates are then derived in memory.
    /// </summary>
    public async Task<ReportsLabelReportOutputDto> GetLabelReportAsync(ReportsLabelReportQueryInputVo input)
    {
        var (rangeStart, rangeEndExcl) = ResolveDateRange(input.StartDate, input.EndDate);
        // ResolveDateRange already returns midnight values, so the trend window equals the report
        // window.
        var trendStartDay = rangeStart.Date;
        var trendEndExcl = rangeEndExcl.Date;
        // Number of rows kept in MostUsedProducts.
        const int topProductsN = 15;

        var currentUserIdStr = CurrentUser.Id?.ToString();
        var isAdmin = ReportsRoleHelper.IsAdminRole(CurrentUser);

        var locationIds = await ResolveFilteredLocationIdsAsync(input.PartnerId, input.GroupId, input.LocationId);
        // An unknown partner, group or location yields a zeroed summary and empty lists, instead
        // of falling back to unfiltered data.
        if (locationIds is not null && locationIds.Count == 0)
        {
            return new ReportsLabelReportOutputDto
            {
                Summary = new ReportsLabelReportSummaryDto(),
                LabelsByCategory = new List<ReportsCategoryCountDto>(),
                PrintVolumeTrend = new List<ReportsDailyCountDto>(),
                MostUsedProducts = new List<ReportsTopProductRowDto>()
            };
        }

        // The previous period has the same length and ends where the current one starts. Example:
        // a 30-day window starting on day S compares with the 30 days from S − 30 up to S.
        var durationDays = (rangeEndExcl - rangeStart).TotalDays;
        var prevEndExcl = rangeStart;
        var prevStart = prevEndExcl.AddDays(-durationDays);

        var curStart = rangeStart;
        var curEndExcl = rangeEndExcl;

        // Grouping by label category id and name gives one row per category. Tasks whose label has
        // no category fall into a group with null id and name.
        var byCategoryRows = await BuildReportTaskCore(locationIds, isAdmin, currentUserIdStr, null)
            .Where((t, l, p, lc, pc, loc) => t.PrintedAt >= curStart && t.PrintedAt < curEndExcl)
            .GroupBy((t, l, p, lc, pc, loc) => new
            {
                l.LabelCategoryId,
                lc.CategoryName
            })
            .Select((t, l, p, lc, pc, loc) => new
            {
                Id = l.LabelCategoryId,
                CategoryName = lc.CategoryName,
                Cnt = SqlFunc.AggregateCount(t.Id)
            })
            .ToListAsync();

        // Each task row lands in one category group, so summing the group counts gives the current
        // period's total without a separate count query.
        var totalTasksPrinted = byCategoryRows.Sum(x => x.Cnt);

        // The previous total counts task rows in the earlier window directly.
        var prevTotal = await BuildReportTaskCore(locationIds, isAdmin, currentUserIdStr, null)
            .Where((t, l, p, lc, pc, loc) => t.PrintedAt >= prevStart && t.PrintedAt < prevEndExcl)
            .CountAsync();

        // One row per product, with its product category name carried along for display. Tasks
        // with no product land in a group whose id is null.
        var productRows = await BuildReportTaskCore(locationIds, isAdmin, currentUserIdStr, null)
            .Where((t, l, p, lc, pc, loc) => t.PrintedAt >= curStart && t.PrintedAt < curEndExcl)
            .GroupBy((t, l, p, lc, pc, loc) => new
            {
                p.Id,
                p.ProductName,
                pc.CategoryName
            })
            .Select((t, l, p, lc, pc, loc) => new
            {
                p.Id,
                p.ProductName,
                CategoryName = pc.CategoryName,
                Cnt = SqlFunc.AggregateCount(t.Id)
            })
            .ToListAsync();

        // Distinct products in the current window are the number of product groups.
        var distinctProducts = productRows.Count;
        // The earlier window only needs a number, so it counts distinct product ids in SQL instead
        // of grouping.
        var prevProducts = await BuildReportTaskCore(locationIds, isAdmin, currentUserIdStr, null)
            .Where((t, l, p, lc, pc, loc) => t.PrintedAt >= prevStart && t.PrintedAt < prevEndExcl)
            .Select((t, l, p, lc, pc, loc) => p.Id)
            .Distinct()
            .CountAsync();

        // OrderByDescending is stable, so ties keep the order in which the database returned them.
        var topRaw = productRows
            .OrderByDescending(x => x.Cnt)
            .Take(topProductsN)
            .ToList();

        // Print times are loaded as raw values and grouped by calendar day in memory. Days with no
        // prints are absent from the trend rather than listed with 0.
        var volPointsRaw = await BuildReportTaskCore(locationIds, isAdmin, currentUserIdStr, null)
            .Where((t, l, p, lc, pc, loc) => t.PrintedAt >= trendStartDay && t.PrintedAt < trendEndExcl)
            .Select((t, l, p, lc, pc, loc) => t.PrintedAt)
            .ToListAsync();
        var printVolumeTrend = volPointsRaw
            .Where(x => x.HasValue)
            .GroupBy(x => x!.Value.Date)
            .OrderBy(g => g.Key)
            .Select(g => new ReportsDailyCountDto
            {
                Date = g.Key.ToString("yyyy-MM-dd"),
                Count = g.Count()
            })
            .ToList();

        // Categories are sorted by count, highest first, so the first entry supplies the most
        // printed category in the summary.
        var labelsByCategory = byCategoryRows
            .OrderByDescending(x => x.Cnt)
            .Select(x => new ReportsCategoryCountDto
            {
                CategoryId = string.IsNullOrWhiteSpace(x.Id) ? null : x.Id!.Trim(),
                CategoryName = string.IsNullOrWhiteSpace(x.CategoryName) ? null : x.CategoryName!.Trim(),
                Count = x.Cnt
            })
            .ToList();

        // Average daily prints divide by the window length in days, with a floor of 1. Example:
        // 120 prints over a 30-day window gives 4 per day. The previous window has the same
        // length, so its average uses the same divisor.
        var curDays = Math.Max(1m, (decimal)(rangeEndExcl - rangeStart).TotalDays);
        var prevDays = Math.Max(1m, (decimal)(prevEndExcl - prevStart).TotalDays);
        var curAvgDaily = totalTasksPrinted / curDays;
        var prevAvgDaily = prevTotal / prevDays;

        // UsagePercent is the product's share of all tasks in the window, e.g. 30 of 120 gives
        // 25.00; it is 0 when nothing was printed.
        var mostUsedProducts = topRaw.Select(x => new ReportsTopProductRowDto
        {
            ProductId = string.IsNullOrWhiteSpace(x.Id) ? null : x.Id.Trim(),
            ProductName = string.IsNullOrWhiteSpace(x.ProductName) ? null : x.ProductName!.Trim(),
            CategoryName = string.IsNullOrWhiteSpace(x.CategoryName) ? null : x.CategoryName!.Trim(),
            TotalPrinted = x.Cnt,
            UsagePercent = totalTasksPrinted <= 0 ? 0 : Math.Round((decimal)x.Cnt * 100 / totalTasksPrinted, 2)
        }).ToList();

        // TopProductId is set only when the top product's id parses as a GUID. The name and count
        // still come from the same top row either way.
        var topProductId = topRaw.Count > 0 && Guid.TryParse(topRaw[0].Id, out var tid) ? (Guid?)tid : null;
        var topCountRow = topRaw.FirstOrDefault();

        var summary = new ReportsLabelReportSummaryDto
        {
            TotalLabelsPrinted = totalTasksPrinted,
            TotalLabelsPrintedPrevPeriod = prevTotal,
            DistinctDesigns = distinctProducts,
            DistinctDesignsPrevPeriod = prevProducts,
            MostPrintedCategoryId = labelsByCategory.FirstOrDefault()?.CategoryId,
            MostPrintedCategoryName = labelsByCategory.FirstOrDefault()?.CategoryName,
            MostPrintedCategoryCount = labelsByCategory.FirstOrDefault()?.Count ?? 0,
            TopProductId = topProductId,
            TopProductName = topCountRow?.ProductName,
            TopProductCount = topCountRow?.Cnt ?? 0,
            ResidentDesignsCount = 0,
            AvgDailyPrints = curAvgDaily,
            AvgDailyPrintsPrevPeriod = prevAvgDaily
        };
        // Change rates are filled in after the summary is built so they read its stored values.
        // Counts use the int overload and averages the decimal one.
        summary.TotalLabelsPrintedChangeRate = CalcChangeRate(summary.TotalLabelsPrinted, summary.TotalLabelsPrintedPrevPeriod);
        summary.DistinctDesignsChangeRate = CalcChangeRate(summary.DistinctDesigns, summary.DistinctDesignsPrevPeriod);
        summary.AvgDailyPrintsChangeRate = CalcChangeRate(summary.AvgDailyPrints, summary.AvgDailyPrintsPrevPeriod);

        var output = new ReportsLabelReportOutputDto
        {
            Summary = summary,
            LabelsByCategory = labelsByCategory,
            PrintVolumeTrend = printVolumeTrend,
            MostUsedProducts = mostUsedProducts
        };

        return output;
    }

    /// <summary>Export the aggregated label report as a PDF file.</summary>
    public async Task<IActionResult> ExportLabelReportPdfAsync(ReportsLabelReportQueryInputVo input)
    {
        // The license type is set before GeneratePdf, as in the other PDF builders.
        QuestPDF.Settings.License = LicenseType.Community;

        // Reuses GetLabelReportAsync so the PDF shows exactly the figures the API returns,
        // including its empty result for unmatched filters.
        var data = await GetLabelReportAsync(input);
        var fileName = $"label-report_{Clock.Now:yyyy-MM-dd_HH-mm-ss}.pdf";
        var pdfBytes = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Margin(24);
                page.DefaultTextStyle(x => x.FontSize(9));

                page.Header().Text("Label Report").SemiBold().FontSize(16);

                page.Content().Column(col =>
                {
                    col.Spacing(10);
                    // Rates and averages use the "0.##" format, so 25.00 prints as 25 and 4.50 as
                    // 4.5. Δ% is the CalcChangeRate result against the previous period.
                    col.Item().Text($"Total printed: {data.Summary.TotalLabelsPrinted} (prev: {data.Summary.TotalLabelsPrintedPrevPeriod}, Δ%: {data.Summary.TotalLabelsPrintedChangeRate:0.##}%)");
                    col.Item().Text($"Top category: {data.Summary.MostPrintedCategoryName} ({data.Summary.MostPrintedCategoryCount})");
                    col.Item().Text($"Top product: {data.Summary.TopProductName} ({data.Summary.TopProductCount})");
                    col.Item().Text($"Avg daily: {data.Summary.AvgDailyPrints:0.##} (prev: {data.Summary.AvgDailyPrintsPrevPeriod:0.##}, Δ%: {data.Summary.AvgDailyPrintsChangeRate:0.##}%)");

                    col.Item().Text("By category:").SemiBold();
                    // Each table defines its columns first, then adds the header cells, then one
                    // cell per column for each data row, in that same order.
                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(2);
                            c.RelativeColumn(1);
                        });

                        t.Cell().Element(x => x.Background(Colors.Grey.Lighten3).Padding(4).DefaultTextStyle(xt => xt.SemiBold())).Text("Category");
                        t.Cell().Element(x => x.Background(Colors.Grey.Lighten3).Padding(4).DefaultTextStyle(xt => xt.SemiBold())).Text("Count");

                        foreach (var r in data.LabelsByCategory)
                        {
                            t.Cell().BorderBottom(0.5f).Padding(3).Text(r.CategoryName);
                            t.Cell().BorderBottom(0.5f).Padding(3).Text(r.Count.ToString());
                        }
                    });

                    col.Item().Text("Daily trend:").SemiBold();
                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(1.2f);
                            c.RelativeColumn(1);
                        });

                        t.Cell().Element(x => x.Background(Colors.Grey.Lighten3).Padding(4).DefaultTextStyle(xt => xt.SemiBold())).Text("Date");
                        t.Cell().Element(x => x.Background(Colors.Grey.Lighten3).Padding(4).DefaultTextStyle(xt => xt.SemiBold())).Text("Count");

                        foreach (var r in data.PrintVolumeTrend)
                        {
                            t.Cell().BorderBottom(0.5f).Padding(3).Text(r.Date);
                            t.Cell().BorderBottom(0.5f).Padding(3).Text(r.Count.ToString());
                        }
                    });

                    col.Item().Text("Most used products:").SemiBold();
                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(1.5f);
                            c.RelativeColumn(1);
                            c.RelativeColumn(0.8f);
                            c.RelativeColumn(0.7f);
                        });

                        t.Cell().Element(x => x.Background(Colors.Grey.Lighten3).Padding(4).DefaultTextStyle(xt => xt.SemiBold())).Text("Product");
                        t.Cell().Element(x => x.Background(Colors.Grey.Lighten3).Padding(4).DefaultTextStyle(xt => xt.SemiBold())).Text("Category");
                        t.Cell().Element(x => x.Background(Colors.Grey.Lighten3).Padding(4).DefaultTextStyle(xt => xt.SemiBold())).Text("Total");
                        t.Cell().Element(x => x.Background(Colors.Grey.Lighten3).Padding(4).DefaultTextStyle(xt => xt.SemiBold())).Text("%");

                        foreach (var r in data.MostUsedProducts)
                        {
                            t.Cell().BorderBottom(0.5f).Padding(3).Text(r.ProductName);
                            t.Cell().BorderBottom(0.5f).Padding(3).Text(r.CategoryName);
                            t.Cell().BorderBottom(0.5f).Padding(3).Text(r.TotalPrinted.ToString());
                            // Shown without a % sign and in the same "0.##" format as the summary
                            // figures, e.g. 33.33.
                            t.Cell().BorderBottom(0.5f).Padding(3).Text(r.UsagePercent.ToString("0.##"));
                        }
                    });
                });
            });
        }).GeneratePdf();

        var outputStream = new MemoryStream(pdfBytes);
        return new FileStreamResult(outputStream, "application/pdf")
        {
            FileDownloadName = fileName
        };
    }
}
