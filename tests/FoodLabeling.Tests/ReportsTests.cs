/*
 * Integration tests for the print log, label report and dashboard endpoints, called over HTTP
 * against the shared host. Each test builds its own world through WorldAsync, using a unique
 * suffix so that its names and counts stay apart from other tests' data in the same database. It
 * then signs in a member with MemberAsync and prints through the app with PrintAsync. PrintAsync
 * writes PrintedAt straight into the task table, because tasks without it do not appear in the log
 * or the reports. The dashboard test reads the overview before and after its prints and checks
 * only the differences, because the overview also counts prints from other tests.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace FoodLabeling.Tests;

/// <summary>ReportsAppService and DashboardAppService, on prints made through the app whose tasks then get a
/// PrintedAt in the database, as the printer side would set it.</summary>
[Collection("host")]
public class ReportsTests(HostFixture host)
{
    /// <summary>
    /// Every member made by MemberAsync gets this password, and it is used again to sign that
    /// member in.
    /// </summary>
    private const string Password = "Secret123!";
    private const string PrintLog = "/api/app/reports/print-log-list";
    /// <summary>
    /// Read once, as local midnight. Every print time in these tests is an offset from it, and
    /// PrintAsync writes those times to the database as wall-clock text.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;

    [Fact]
    public async Task Print_log_lists_the_callers_printed_tasks_newest_first()
    {
        var w = await WorldAsync();
        var (_, app) = await MemberAsync(w);
        // Two copies make two tasks in one batch, so both get the 9:00 stamp. The expiryDate in
        // the print input comes back as expiryDateText.
        await PrintAsync(app, w.StoreA, w.LabelA, Today.AddHours(9), 2, new { expiryDate = "2030-01-02" });
        await PrintAsync(app, w.StoreB, w.LabelB, Today.AddDays(-1).AddHours(8));
        // No time is given here, so PrintedAt stays unset and the task must not be listed. The
        // total of 3 is the two copies at A plus the one task at B.
        await PrintAsync(app, w.StoreB, w.LabelB, null);

        var page = await app.GetAsync(PrintLog);
        Assert.Equal(3, page.GetProperty("totalCount").GetInt32());
        var items = page.GetProperty("items").EnumerateArray().ToList();
        // Newest first puts one of today's 9:00 Milk copies ahead of yesterday's Bread, which ends
        // up at index 2.
        var first = items[0];
        Assert.Equal(w.LabelA, first.GetProperty("labelCode").GetString());
        Assert.Equal($"Milk {w.U}", first.GetProperty("productName").GetString());
        Assert.Equal($"Dairy {w.U}", first.GetProperty("categoryName").GetString());
        Assert.Equal($"2x3inch Tpl {w.U}", first.GetProperty("templateText").GetString());
        Assert.Equal(Today.AddHours(9), first.GetProperty("printedAt").GetDateTime());
        Assert.Equal("Ann Baker", first.GetProperty("printedByName").GetString());
        // Only the prefix is checked, because the rest of the location text comes from what
        // Seed.StoreAsync stored.
        Assert.StartsWith($"Store A {w.U} (S", first.GetProperty("locationText").GetString());
        Assert.Equal(w.StoreA, first.GetProperty("locationId").GetString());
        Assert.Equal("2030-01-02", first.GetProperty("expiryDateText").GetString());
        // Bread has no product category: the label category shows instead.
        Assert.Equal($"Prep {w.U}", items[2].GetProperty("categoryName").GetString());
        // This placeholder is what the log shows when the print input had no expiry date.
        Assert.Equal("无", items[2].GetProperty("expiryDateText").GetString());
    }

    [Fact]
    public async Task Print_log_filters_by_dates_partner_group_store_and_keyword_and_pages()
    {
        var w = await WorldAsync();
        var (_, app) = await MemberAsync(w);
        // These two prints fall on either side of the default window's start. One is exactly at
        // midnight 29 days ago, and the other is one second earlier.
        await PrintAsync(app, w.StoreA, w.LabelA, Today.AddDays(-29));
        await PrintAsync(app, w.StoreB, w.LabelB, Today.AddDays(-29).AddSeconds(-1));
        // At 23:59 today, this print checks that the default and explicit ranges run to the end of
        // the end date, not to its midnight.
        await PrintAsync(app, w.StoreB, w.LabelB, Today.AddHours(23).AddMinutes(59));
        async Task<int> Count(string query) => (await app.GetAsync($"{PrintLog}?{query}")).GetProperty("totalCount").GetInt32();
        var all = $"startDate={Today.AddDays(-40):yyyy-MM-dd}";

        // With no filters only 2 tasks match: the Today-29 print and today's 23:59 print. The
        // print one second before Today-29 falls outside.
        Assert.Equal(2, await Count(""));
        Assert.Equal(3, await Count(all));
        // With only an end date, both old prints count and today's print is cut off, which gives
        // 2.
        Assert.Equal(2, await Count($"endDate={Today.AddDays(-1):yyyy-MM-dd}"));
        // A start date after the end date still returns one task, not an empty list.
        Assert.Equal(1, await Count($"startDate={Today:yyyy-MM-dd}&endDate={Today.AddDays(-29):yyyy-MM-dd}"));
        Assert.Equal(3, await Count($"{all}&partnerId={w.PartnerId}"));
        // Only store A is in the partner's West group, so this gives 1. The partner filter on the
        // line above covers both stores and gives 3.
        Assert.Equal(1, await Count($"{all}&groupId={w.GroupId}"));
        Assert.Equal(2, await Count($"{all}&locationId={w.StoreB}"));
        // Unknown ids give an empty result, not an error.
        Assert.Equal(0, await Count($"{all}&groupId=nope"));
        Assert.Equal(0, await Count($"{all}&partnerId=nope"));
        Assert.Equal(1, await Count($"{all}&keyword=milk"));
        Assert.Equal(1, await Count($"{all}&keyword=Dairy {w.U}"));
        // The keyword matches the label category on all three tasks, including Milk, whose shown
        // category is Dairy.
        Assert.Equal(3, await Count($"{all}&keyword=Prep {w.U}"));

        // Skipping 2 rows with a page size of 2 over 3 rows gives page 2 of ceil(3/2) = 2, with
        // one item left.
        var page = await app.GetAsync($"{PrintLog}?{all}&skipCount=2&maxResultCount=2");
        Assert.Equal((2, 2, 3, 2), (page.GetProperty("pageIndex").GetInt32(), page.GetProperty("pageSize").GetInt32(),
            page.GetProperty("totalCount").GetInt32(), page.GetProperty("totalPages").GetInt32()));
        // The newest-first order is today 23:59, then Today-29, then Today-29 minus one second. So
        // the last page holds the oldest task.
        Assert.Equal(Today.AddDays(-29).AddSeconds(-1), Assert.Single(page.GetProperty("items").EnumerateArray()).GetProperty("printedAt").GetDateTime());

        // Once store B is deleted, its two tasks drop out of the log, and the count falls from 3
        // to 1.
        await host.Api().DeleteAsync($"/api/app/location/{w.StoreB}");
        Assert.Equal(1, await Count(all));
    }

    [Fact]
    public async Task The_admin_made_at_start_sees_other_members_tasks_and_strangers_are_refused()
    {
        var w = await WorldAsync();
        var (_, ann) = await MemberAsync(w);
        var (_, bob) = await MemberAsync(w);
        // The admin signs in with the password from configuration, not with the members' shared
        // password.
        var admin = host.Api(await Seed.TokenAsync(host.Api(), "admin", host.Services.GetRequiredService<IConfiguration>()["FoodLabeling:AdminPassword"]!));
        var annTasks = await PrintAsync(ann, w.StoreA, w.LabelA, Today.AddHours(1));
        var bobTasks = await PrintAsync(bob, w.StoreA, w.LabelA, Today.AddHours(2), 2);
        // Task ids are sorted, so each comparison below ignores row order.
        async Task<string[]> Tasks(Api api) => (await api.GetAsync($"{PrintLog}?locationId={w.StoreA}"))
            .GetProperty("items").EnumerateArray().Select(x => x.GetProperty("taskId").GetString()!).Order().ToArray();

        // Ann and Bob are bound to the same store, yet each sees only their own tasks. The admin
        // sees the tasks of both.
        Assert.Equal(annTasks.Order(), await Tasks(ann));
        Assert.Equal(bobTasks.Order(), await Tasks(bob));
        Assert.Equal(annTasks.Concat(bobTasks).Order(), await Tasks(admin));
        var report = await admin.GetAsync($"/api/app/reports/label-report?locationId={w.StoreA}");
        // The admin's report counts 1 task from Ann plus 2 from Bob at store A.
        Assert.Equal(3, report.GetProperty("summary").GetProperty("totalLabelsPrinted").GetInt32());

        var stranger = host.Api();
        foreach (var (method, url) in new[]
                 {
                     (HttpMethod.Get, PrintLog), (HttpMethod.Post, "/api/app/reports/export-print-log-pdf"),
                     (HttpMethod.Post, "/api/app/reports/export-print-log-excel"), (HttpMethod.Get, "/api/app/reports/label-report"),
                     (HttpMethod.Post, "/api/app/reports/export-label-report-pdf")
                 })
        {
            // An Api with no token is refused on every report endpoint. POST requests send an
            // empty object so that only the missing sign-in can cause the 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.SendAsync(method, url, method == HttpMethod.Post ? new { } : null)).StatusCode);
        }
    }

    [Fact]
    public async Task Print_log_pdf_has_a_row_per_task_or_says_there_is_no_data()
    {
        var w = await WorldAsync();
        var (_, app) = await MemberAsync(w);
        await PrintAsync(app, w.StoreA, w.LabelA, Today.AddHours(9), 1, new { expiryDate = "2030-01-02" });
        await PrintAsync(app, w.StoreB, w.LabelB, Today.AddDays(-1).AddHours(8));

        // An empty body falls back to the default filters, which cover today and yesterday.
        var (type, name, body) = await FileAsync(app, "/api/app/reports/export-print-log-pdf", new { });
        Assert.Equal("application/pdf", type);
        Assert.Matches(@"^print-log_\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}\.pdf$", name);
        // PdfText joins the extracted words with single spaces, so the table headers and cells
        // read as one line.
        var text = PdfText.Text(body);
        Assert.StartsWith("Print Log Label ID Product Category Template Printed At Printed By Location Expiry ", text);
        // The PDF prints the time to the minute. The Excel export keeps the seconds.
        Assert.Contains($"{w.LabelA} Milk {w.U} Dairy {w.U} 2x3inch Tpl {w.U} {Today:yyyy-MM-dd} 09:00 Ann Baker Store A {w.U} (S", text);
        Assert.Contains($"{w.LabelB} Bread {w.U} Prep {w.U} 2x3inch Tpl {w.U} {Today.AddDays(-1):yyyy-MM-dd} 08:00 Ann Baker Store B {w.U} (S", text);
        Assert.Contains(") 2030-01-02 ", text);
        // The Bread row comes last because it is the oldest. It ends with the placeholder, since
        // no expiry was given.
        Assert.EndsWith(") 无", text);

        // One filter is a date range with no prints and the other is an unknown group. Both still
        // return a PDF, holding only the message.
        foreach (var filter in new object[] { new { startDate = "2001-01-01", endDate = "2001-01-02" }, new { groupId = "nope" } })
        {
            var (emptyType, _, empty) = await FileAsync(app, "/api/app/reports/export-print-log-pdf", filter);
            Assert.Equal("application/pdf", emptyType);
            Assert.Equal("No data for current filters.", PdfText.Text(empty));
        }
    }

    [Fact]
    public async Task Print_log_pdf_refuses_more_than_5000_rows_while_excel_takes_them_all()
    {
        var w = await WorldAsync();
        var (_, app) = await MemberAsync(w);
        // One batch of 5001 copies puts the result one row over the PDF limit.
        await PrintAsync(app, w.StoreA, w.LabelA, Today.AddDays(-2), 5001);

        Assert.Equal("Result set is too large for PDF export (5001 rows, max 5000). Please narrow the date range or filters.",
            await app.ErrorAsync(HttpMethod.Post, "/api/app/reports/export-print-log-pdf", new { }));
        // The limit applies to the filtered rows, not the stored ones. An end date before the
        // batch gives an empty PDF instead of the error.
        Assert.Equal("No data for current filters.", PdfText.Text((await FileAsync(app, "/api/app/reports/export-print-log-pdf",
            new { endDate = Today.AddDays(-3) })).Body));
        var (_, _, xlsx) = await FileAsync(app, "/api/app/reports/export-print-log-excel");
        using var book = new XLWorkbook(new MemoryStream(xlsx));
        // The first 5 rows are the titles and the header, so the data runs from row 6 to row 5 +
        // 5001.
        Assert.Equal(5 + 5001, book.Worksheet("PrintLog").LastRowUsed()!.RowNumber());
    }

    [Fact]
    public async Task Print_log_excel_has_titles_headers_and_a_row_per_task()
    {
        var w = await WorldAsync();
        var (_, app) = await MemberAsync(w);
        await PrintAsync(app, w.StoreA, w.LabelA, Today.AddHours(9), 1, new { expiryDate = "2030-01-02" });
        await PrintAsync(app, w.StoreB, w.LabelB, Today.AddDays(-1).AddHours(8));

        // Every name in this world contains the unique suffix, so the keyword keeps both tasks and
        // leaves out other tests' prints.
        var (type, name, body) = await FileAsync(app, $"/api/app/reports/export-print-log-excel?keyword={w.U}");
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", type);
        Assert.Matches(@"^print-log_\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}\.xlsx$", name);
        using var book = new XLWorkbook(new MemoryStream(body));
        var ws = book.Worksheet("PrintLog");
        Assert.Equal("Print Log aggregate table", ws.Cell(1, 1).GetString());
        Assert.StartsWith("Generated time: ", ws.Cell(2, 1).GetString());
        Assert.Equal("Data scope: Operator's location and its related locations", ws.Cell(3, 1).GetString());
        // Reads the first 8 cells of a row as text, one for each column header.
        string[] Row(int r) => Enumerable.Range(1, 8).Select(c => ws.Cell(r, c).GetString()).ToArray();
        Assert.Equal(["Label ID", "Product Name", "Category", "Label Template", "Printed At", "Printed By", "Location", "Expiry Date"], Row(5));
        Assert.True(ws.Cell(5, 8).Style.Font.Bold);
        // The header fill is checked as ARGB hex.
        Assert.Equal("FFF3F4F6", ws.Cell(5, 1).Style.Fill.BackgroundColor.Color.ToArgb().ToString("X8"));
        var milk = Row(6);
        Assert.Equal([w.LabelA, $"Milk {w.U}", $"Dairy {w.U}", $"2x3inch Tpl {w.U}", $"{Today:yyyy-MM-dd} 09:00:00", "Ann Baker"], milk[..6]);
        Assert.StartsWith($"Store A {w.U} (S", milk[6]);
        Assert.Equal("2030-01-02", milk[7]);
        Assert.Equal([w.LabelB, $"Bread {w.U}", $"Prep {w.U}"], Row(7)[..3]);
        // Row 6 is today's Milk and row 7 is yesterday's Bread. Row 4 sits between the titles and
        // the header.
        Assert.Equal(7, ws.LastRowUsed()!.RowNumber());

        using var empty = new XLWorkbook(new MemoryStream((await FileAsync(app, "/api/app/reports/export-print-log-excel?groupId=nope")).Body));
        // With nothing matched, the sheet stops at the header row.
        Assert.Equal(5, empty.Worksheet("PrintLog").LastRowUsed()!.RowNumber());
    }

    [Fact]
    public async Task Label_report_compares_with_the_previous_period_and_counts_by_category_day_and_product()
    {
        var w = await WorldAsync();
        var (_, app) = await MemberAsync(w);
        // These prints give 2 today, 1 yesterday and 1 three days ago inside the default 30-day
        // window. The one 40 days ago falls into the previous 30 days, and the unstamped one
        // counts nowhere.
        await PrintAsync(app, w.StoreA, w.LabelA, Today.AddHours(10), 2);
        await PrintAsync(app, w.StoreA, w.LabelA, Today.AddDays(-1).AddHours(10));
        await PrintAsync(app, w.StoreB, w.LabelB, Today.AddDays(-3).AddHours(10));
        await PrintAsync(app, w.StoreA, w.LabelA, Today.AddDays(-40));
        await PrintAsync(app, w.StoreA, w.LabelA, null);

        var report = await app.GetAsync("/api/app/reports/label-report");
        var s = report.GetProperty("summary");
        int I(string p) => s.GetProperty(p).GetInt32();
        decimal D(string p) => s.GetProperty(p).GetDecimal();
        // Totals are 4 against 1, and the change rate is (4 - 1) / 1 * 100 = 300.
        Assert.Equal((4, 1, 300m), (I("totalLabelsPrinted"), I("totalLabelsPrintedPrevPeriod"), D("totalLabelsPrintedChangeRate")));
        // Both labels were printed in this period but only label A in the previous one, so 2
        // against 1 gives 100%.
        Assert.Equal((2, 1, 100m), (I("distinctDesigns"), I("distinctDesignsPrevPeriod"), D("distinctDesignsChangeRate")));
        Assert.Equal((w.LabelCategoryId, $"Prep {w.U}", 4), (s.GetProperty("mostPrintedCategoryId").GetString(),
            s.GetProperty("mostPrintedCategoryName").GetString(), I("mostPrintedCategoryCount")));
        Assert.Equal((w.Milk, $"Milk {w.U}", 3), (s.GetProperty("topProductId").GetString(), s.GetProperty("topProductName").GetString(), I("topProductCount")));
        Assert.Equal(0, I("residentDesignsCount"));
        // The averages are 4 / 30 ≈ 0.13 and 1 / 30 ≈ 0.03. The rate is worked out from the
        // unrounded values, so it stays at 300.
        Assert.Equal((0.13m, 0.03m, 300m), (Math.Round(D("avgDailyPrints"), 2), Math.Round(D("avgDailyPrintsPrevPeriod"), 2), D("avgDailyPrintsChangeRate")));

        var category = Assert.Single(report.GetProperty("labelsByCategory").EnumerateArray());
        Assert.Equal((w.LabelCategoryId, 4), (category.GetProperty("categoryId").GetString(), category.GetProperty("count").GetInt32()));
        // The trend lists only days with prints, oldest first.
        Assert.Equal([$"{Today.AddDays(-3):yyyy-MM-dd}=1", $"{Today.AddDays(-1):yyyy-MM-dd}=1", $"{Today:yyyy-MM-dd}=2"],
            report.GetProperty("printVolumeTrend").EnumerateArray().Select(x => $"{x.GetProperty("date").GetString()}={x.GetProperty("count").GetInt32()}"));
        // Milk is 3 of 4 tasks (75%) and Bread is 1 of 4 (25%). Bread's category is empty here,
        // unlike the print log, which falls back to the label category.
        Assert.Equal([$"{w.Milk} Milk {w.U} Dairy {w.U} 3 75", $"{w.Bread} Bread {w.U}  1 25"],
            report.GetProperty("mostUsedProducts").EnumerateArray().Select(x =>
                $"{x.GetProperty("productId").GetString()} {x.GetProperty("productName").GetString()} {x.GetProperty("categoryName").GetString()} " +
                $"{x.GetProperty("totalPrinted").GetInt32()} {x.GetProperty("usagePercent").GetDecimal()}"));

        // Two days against the two days before them.
        var twoDays = (await app.GetAsync($"/api/app/reports/label-report?startDate={Today.AddDays(-1):yyyy-MM-dd}&endDate={Today:yyyy-MM-dd}")).GetProperty("summary");
        // For Today-1 to Today, 3 tasks over 2 days gives an average of 1.5. The previous period,
        // Today-3 to Today-2, holds the one Bread task.
        Assert.Equal((3, 1, 1.5m), (twoDays.GetProperty("totalLabelsPrinted").GetInt32(), twoDays.GetProperty("totalLabelsPrintedPrevPeriod").GetInt32(),
            twoDays.GetProperty("avgDailyPrints").GetDecimal()));

        // An unknown partner gives zero totals and empty lists rather than an error.
        var none = await app.GetAsync("/api/app/reports/label-report?partnerId=nope");
        Assert.Equal(0, none.GetProperty("summary").GetProperty("totalLabelsPrinted").GetInt32());
        Assert.Empty(none.GetProperty("labelsByCategory").EnumerateArray());
        Assert.Empty(none.GetProperty("mostUsedProducts").EnumerateArray());
    }

    [Fact]
    public async Task Label_report_pdf_has_the_summary_and_three_tables()
    {
        var w = await WorldAsync();
        var (_, app) = await MemberAsync(w);
        await PrintAsync(app, w.StoreA, w.LabelA, Today.AddHours(10), 3);
        await PrintAsync(app, w.StoreB, w.LabelB, Today.AddDays(-1).AddHours(10));

        // With only a start date given, the period is yesterday to today, so the 4 tasks average 2
        // a day. The previous two days hold none.
        var (type, name, body) = await FileAsync(app, "/api/app/reports/export-label-report-pdf", new { startDate = Today.AddDays(-1) });
        Assert.Equal("application/pdf", type);
        Assert.Matches(@"^label-report_\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}\.pdf$", name);
        // When the previous value is 0, the change is shown as 100%. Bread's empty category leaves
        // no word in the text.
        Assert.Equal($"Label Report Total printed: 4 (prev: 0, Δ%: 100%) Top category: Prep {w.U} (4) Top product: Milk {w.U} (3) " +
                     "Avg daily: 2 (prev: 0, Δ%: 100%) " +
                     $"By category: Category Count Prep {w.U} 4 " +
                     $"Daily trend: Date Count {Today.AddDays(-1):yyyy-MM-dd} 1 {Today:yyyy-MM-dd} 3 " +
                     $"Most used products: Product Category Total % Milk {w.U} Dairy {w.U} 3 75 Bread {w.U} 1 25", PdfText.Text(body));
    }

    [Fact]
    public async Task Dashboard_counts_today_yesterday_the_week_the_categories_and_shows_the_latest_prints()
    {
        var dashboard = host.Api();
        // This snapshot is taken before the world exists. The assertions compare deltas because
        // the overview also counts other tests' prints.
        var before = await dashboard.GetAsync("/api/app/dashboard/overview");
        var w = await WorldAsync();
        var (email, app) = await MemberAsync(w);
        // The seconds 58 and 59 fix which print comes first in recent labels. One expiry is in the
        // past and the other is today.
        await PrintAsync(app, w.StoreA, w.LabelA, Today.AddHours(23).AddMinutes(59).AddSeconds(58), 1, new { expiryDate = "2020-01-01" });
        await PrintAsync(app, w.StoreA, w.LabelA, Today.AddHours(23).AddMinutes(59).AddSeconds(59), 1, new { expiryDate = Today.ToString("yyyy-MM-dd") });
        await PrintAsync(app, w.StoreB, w.LabelB, Today.AddDays(-1).AddHours(12));
        await PrintAsync(app, w.StoreB, w.LabelB, Today.AddDays(-6));
        await PrintAsync(app, w.StoreB, w.LabelB, null);
        var after = await dashboard.GetAsync("/api/app/dashboard/overview");

        int Count(JsonElement o, string p) => o.GetProperty(p).GetInt32();
        var (today, yesterday) = (Count(after, "todayLabelCount"), Count(after, "yesterdayLabelCount"));
        Assert.Equal((Count(before, "todayLabelCount") + 2, Count(before, "yesterdayLabelCount") + 1), (today, yesterday));
        var card = after.GetProperty("metrics").GetProperty("totalPrintCount");
        Assert.Equal(("totalPrintCount", "总打印次数", today, yesterday, today - yesterday),
            (card.GetProperty("key").GetString(), card.GetProperty("title").GetString(), Count(card, "value"), Count(card, "previousValue"), Count(card, "changeValue")));
        // The expected rate mirrors the card: 100 when yesterday is 0, otherwise the percentage
        // rounded to 2 places. For example, 5 today against 4 yesterday gives 25.
        Assert.Equal(yesterday == 0 ? 100m : Math.Round((today - yesterday) * 100m / yesterday, 2), card.GetProperty("changeRate").GetDecimal());

        int[] Trend(JsonElement o) => o.GetProperty("weeklyTrend").EnumerateArray().Select(x => x.GetProperty("value").GetInt32()).ToArray();
        // The trend covers 7 days, from six days ago through today, oldest first.
        Assert.Equal(Enumerable.Range(-6, 7).Select(d => Today.AddDays(d).ToString("yyyy-MM-dd")),
            after.GetProperty("weeklyTrend").EnumerateArray().Select(x => x.GetProperty("date").GetString()));
        // The deltas are 1 at Today-6, 1 yesterday and 2 today. The unstamped print adds nothing
        // to any day.
        Assert.Equal([1, 0, 0, 0, 0, 1, 2], Trend(after).Zip(Trend(before), (a, b) => a - b));

        var categories = after.GetProperty("categoryDistribution").EnumerateArray().ToList();
        var mine = Assert.Single(categories, x => x.GetProperty("categoryId").GetString() == w.LabelCategoryId);
        // Prep counts 5, which includes the unstamped task. So the distribution does not depend on
        // PrintedAt.
        Assert.Equal(($"Prep {w.U}", 5), (mine.GetProperty("categoryName").GetString(), Count(mine, "count")));
        // The ratio is the category's share of all counted tasks, as a percentage rounded to 2
        // places.
        Assert.Equal(Math.Round(500m / categories.Sum(x => Count(x, "count")), 2), mine.GetProperty("ratio").GetDecimal());

        var recent = after.GetProperty("recentLabels").EnumerateArray().ToList();
        // An expiry before today reads as expired, and an expiry of today still reads as active.
        Assert.Equal([("active", Today.AddHours(23).AddMinutes(59).AddSeconds(59)), ("expired", Today.AddHours(23).AddMinutes(59).AddSeconds(58))],
            recent.Take(2).Select(x => (x.GetProperty("status").GetString(), x.GetProperty("printedAt").GetDateTime())));
        Assert.All(recent.Take(2), x =>
        {
            // The dashboard shows the email's local part as the printer's name, and a badge built
            // from the template's 2 by 3 size.
            Assert.Equal((w.LabelA, $"Milk {w.U}", email.Split('@')[0], "2\"x3\""), (x.GetProperty("labelCode").GetString(),
                x.GetProperty("displayName").GetString(), x.GetProperty("printedByName").GetString(), x.GetProperty("labelTypeBadge").GetString()));
        });
    }

    /// <summary>
    /// Everything one test needs to refer to what WorldAsync created. Label codes are the suffix U
    /// with "A" or "B" in front.
    /// </summary>
    private sealed record World(string U, string PartnerId, string GroupId, string StoreA, string StoreB, string Milk, string Bread, string LabelCategoryId)
    {
        public string LabelA => $"A{U}";
        public string LabelB => $"B{U}";
    }

    /// <summary>A partner (no API makes one) with a group; store A in that group, store B in another; Milk (category Dairy)
    /// labelled at A, Bread (no category) at B, both in label category Prep on a 2x3 inch template.</summary>
    private async Task<World> WorldAsync()
    {
        // This Api has no token and creates everything below, while reports refuse an Api without
        // a token.
        var admin = host.Api();
        var u = Seed.Unique("");
        var partnerId = Guid.NewGuid().ToString();
        // No endpoint creates partners, so the row is inserted directly as an active partner that
        // is not deleted.
        host.Sql("INSERT INTO fl_partner (Id, PartnerName, State, IsDeleted, CreationTime) VALUES (@id, @name, 1, 0, @now)",
            ("@id", partnerId), ("@name", $"Acme {u}"), ("@now", "2026-01-01 00:00:00.0000000"));
        async Task<string> Id(string url, object body) => (await admin.PostAsync(url, body)).GetProperty("id").GetString()!;
        var groupId = await Id("/api/app/group", new { groupName = $"West {u}", partnerId, state = true });
        // Store A is named into the West group created above. Store B is named into a group called
        // East.
        var storeA = await Seed.StoreAsync(admin, $"Store A {u}", $"Acme {u}", $"West {u}");
        var storeB = await Seed.StoreAsync(admin, $"Store B {u}", $"Acme {u}", $"East {u}");
        var dairy = await Id("/api/app/product-category", new { categoryCode = $"PC{u}", categoryName = $"Dairy {u}", state = true });
        var milk = await Id("/api/app/product", new { productName = $"Milk {u}", categoryId = dairy, state = true, locationIds = new[] { storeA } });
        // Bread gets no product category, which the reports handle in different ways.
        var bread = await Id("/api/app/product", new { productName = $"Bread {u}", state = true, locationIds = new[] { storeB } });
        var prep = await Id("/api/app/label-category", new { categoryCode = $"LC{u}", categoryName = $"Prep {u}", state = true });
        var type = await Id("/api/app/label-type", new { typeCode = $"LT{u}", typeName = $"Day {u}", state = true });
        // The template's 2 by 3 inch size and its name make up the template text, and its size
        // makes up the dashboard badge.
        await admin.PostAsync("/api/app/label-template", new { templateCode = $"T{u}", templateName = $"Tpl {u}", unit = "inch", width = 2, height = 3, state = true });
        var w = new World(u, partnerId, groupId, storeA, storeB, milk, bread, prep);
        // Each label ties one product to its store, the shared template, the Prep label category
        // and the label type.
        foreach (var (code, product, store) in new[] { (w.LabelA, milk, storeA), (w.LabelB, bread, storeB) })
        {
            await admin.PostAsync("/api/app/label", new
            {
                labelCode = code, labelName = code, productIds = new[] { product }, templateCode = $"T{u}", locationId = store,
                labelCategoryId = prep, labelTypeId = type, state = true
            });
        }

        return w;
    }

    /// <summary>A member bound to both stores, signed in.</summary>
    private async Task<(string Email, Api App)> MemberAsync(World w)
    {
        var admin = host.Api();
        // The member is bound to both stores, so it can print at either one.
        var (_, email) = await Seed.MemberAsync(admin, Password, [w.StoreA, w.StoreB]);
        return (email, host.Api(await Seed.TokenAsync(admin, email, Password)));
    }

    /// <summary>Prints through the app; with a time, the printer side then stamps the batch's tasks as printed.</summary>
    private async Task<string[]> PrintAsync(Api app, string store, string label, DateTime? printedAt, int copies = 1, object? input = null)
    {
        // The print returns a batchId and one task id per copy.
        var result = await app.PostAsync("/api/app/us-app-labeling/print",
            new { locationId = store, labelCode = label, printQuantity = copies, printInputJson = input });
        if (printedAt != null)
        {
            // Stamping by batch gives every copy of one print the same time. Invariant culture
            // with seven fractional digits keeps the text independent of the machine's locale.
            host.Sql("UPDATE fl_label_print_task SET PrintedAt = @at WHERE BatchId = @batch",
                ("@at", printedAt.Value.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture)),
                ("@batch", result.GetProperty("batchId").GetString()));
        }

        // The task ids are returned so tests can match log rows to their own prints.
        return result.GetProperty("taskIds").EnumerateArray().Select(x => x.GetString()!).ToArray();
    }

    private static async Task<(string Type, string Name, byte[] Body)> FileAsync(Api api, string url, object? body = null)
    {
        // With a null body, a POST goes out with no payload.
        var response = await api.SendAsync(HttpMethod.Post, url, body);
        // If the status is wrong, the message shows the URL, the status code and the response
        // body.
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{url}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        // The quotes are trimmed from the file name so the tests' regex patterns can match it.
        return (response.Content.Headers.ContentType!.MediaType!, response.Content.Headers.ContentDisposition!.FileName!.Trim('"'),
            await response.Content.ReadAsByteArrayAsync());
    }
}
