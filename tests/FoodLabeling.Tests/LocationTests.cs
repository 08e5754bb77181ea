/*
 * Drives the store, store support and group endpoints of a hosted app over HTTP and checks their
 * saved values, list filters, sorting, paging, error messages, batch results and generated files.
 * Every test runs in the "host" collection against one shared database. Each test therefore
 * creates its own stores or partners, with fresh codes or GUIDs, and filters every list by them.
 * Upload, Book and ReadSheetAsync turn row arrays into xlsx uploads and read xlsx responses back,
 * and ProductTests reuses them. Rows written by raw SQL either carry a GUID of their own or are
 * deleted in a finally block.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace FoodLabeling.Tests;

/// <summary>Stores and groups: LocationAppService, LocationSupportAppService and GroupAppService.</summary>
[Collection("host")]
public class LocationTests(HostFixture host)
{
    /// <summary>
    /// Media type every xlsx response must carry; ReadSheetAsync asserts it before parsing the
    /// body.
    /// </summary>
    private const string Xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
    /// <summary>
    /// The 14 store columns in import and export order; StoreRow fills cells in this same order,
    /// and both the template and the export must open with exactly this row.
    /// </summary>
    private static readonly string[] StoreHeader = ["Company", "Region", "Location ID", "Location Name", "Street", "City", "State", "Country", "Zip Code", "Phone", "Email", "Latitude", "Longitude", "Active"];

    /// <summary>A multipart upload (field "file") of a workbook whose first sheet holds the given rows.</summary>
    internal static MultipartFormDataContent Upload(string sheet, params string[][] rows) => Upload(Book(sheet, rows), "import.xlsx");

    /// <summary>
    /// Wraps raw bytes as the single multipart part named "file". The bytes need not form a
    /// workbook: the oversized all-zero upload still gets the size message.
    /// </summary>
    internal static MultipartFormDataContent Upload(byte[] bytes, string fileName) =>
        new() { { new ByteArrayContent(bytes), "file", fileName } };

    /// <summary>
    /// Builds an xlsx in memory with one sheet. Array row r, column c lands in cell (r+1, c+1).
    /// Null or empty strings are skipped, so those cells stay blank, which is how new string[14]
    /// yields a fully blank row.
    /// </summary>
    private static byte[] Book(string sheet, string[][] rows)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet(sheet);
        for (var r = 0; r < rows.Length; r++)
        {
            for (var c = 0; c < rows[r].Length; c++)
            {
                if (!string.IsNullOrEmpty(rows[r][c]))
                {
                    ws.Cell(r + 1, c + 1).Value = rows[r][c];
                }
            }
        }
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>The rows of the returned workbook's sheet, as text.</summary>
    internal static async Task<List<string[]>> ReadSheetAsync(HttpResponseMessage response, string? sheet = null)
    {
        // Fails on a non-200 status or a non-xlsx media type before trying to open the body as a
        // workbook.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(Xlsx, response.Content.Headers.ContentType?.MediaType);
        using var wb = new XLWorkbook(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
        // A null sheet name picks the first sheet, which is how templates are read; exports are
        // read by their sheet name.
        var ws = sheet == null ? wb.Worksheet(1) : wb.Worksheet(sheet);
        // Every used row is read across columns 1 to the last used column, so rows come back
        // equally wide with blank cells as empty strings; a sheet with no used column makes the
        // null-forgiving call throw.
        var cols = ws.LastColumnUsed()!.ColumnNumber();
        return ws.RowsUsed().Select(r => Enumerable.Range(1, cols).Select(c => r.Cell(c).GetString()).ToArray()).ToList();
    }

    /// <summary>
    /// Fills only company, Location ID, name, latitude, longitude and active. Region is always
    /// "West", which the import test later reads back as the store's group name.
    /// </summary>
    private static string[] StoreRow(string partner, string code, string name, string lat = "", string lng = "", string active = "") =>
        [partner, "West", code, name, "", "", "", "", "", "", "", lat, lng, active];

    /// <summary>
    /// Location codes of a list page's items in response order, so equality checks also pin the
    /// order.
    /// </summary>
    private static List<string?> Codes(JsonElement page) =>
        page.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("locationCode").GetString()).ToList();

    /// <summary>Partners have no service here, so they are written to fl_partner directly.</summary>
    private string Partner(string name, bool deleted = false)
    {
        // A fresh GUID keeps each partner row distinct; the returned id is what group calls send
        // as partnerId.
        var id = Guid.NewGuid().ToString();
        // Inserts an active partner (State 1) with a fixed creation time; deleted sets IsDeleted
        // so refusals of deleted partners can be tested.
        host.Sql("INSERT INTO fl_partner (Id, PartnerName, State, IsDeleted, CreationTime) VALUES (@id, @name, 1, @del, '2026-01-01T00:00:00')",
            ("@id", id), ("@name", name), ("@del", deleted ? 1 : 0));
        return id;
    }

    [Fact]
    public async Task Stores_are_created_listed_by_keyword_partner_group_state_sorted_and_paged_updated_and_deleted()
    {
        var api = host.Api();
        var partner = Seed.Unique("Partner ");
        // Padded name and a decimal latitude; the reply must carry the trimmed name.
        var a = await api.PostAsync("/api/app/location", new { locationCode = Seed.Unique("LA"), locationName = " Harbor Deli ", partner, groupName = "North", latitude = 30.25m, state = true });
        Assert.Equal("Harbor Deli", a.GetProperty("locationName").GetString());
        var codeA = a.GetProperty("locationCode").GetString()!;
        var codeB = (await api.PostAsync("/api/app/location", new { locationCode = Seed.Unique("LB"), locationName = "Harbor Cafe", partner, groupName = "North", state = false })).GetProperty("locationCode").GetString()!;
        var codeC = (await api.PostAsync("/api/app/location", new { locationCode = Seed.Unique("LC"), locationName = "Hill", partner, groupName = "South", state = true })).GetProperty("locationCode").GetString()!;
        var p = Uri.EscapeDataString(partner);

        // With no sort the list comes back C, B, A, the reverse of creation; the partner filter
        // keeps other tests' stores out.
        Assert.Equal([codeC, codeB, codeA], Codes(await api.GetAsync($"/api/app/location?partner={p}")));
        // Group North holds A and B; sorting by LocationCode puts the LA-prefixed code before the
        // LB one.
        Assert.Equal([codeA, codeB], Codes(await api.GetAsync($"/api/app/location?partner={p}&groupName=North&sorting=LocationCode")));
        // state=true drops B; by name "Harbor Deli" sorts before "Hill".
        Assert.Equal([codeA, codeC], Codes(await api.GetAsync($"/api/app/location?partner={p}&state=true&sorting=LocationName%20asc")));
        // The keyword matches the name regardless of case and as a whole phrase, so only Harbor
        // Cafe matches, not Harbor Deli.
        Assert.Equal([codeB], Codes(await api.GetAsync($"/api/app/location?keyword=harbor%20cafe&partner={p}")));
        // The keyword also matches the location code, here with no partner filter at all.
        Assert.Equal([codeC], Codes(await api.GetAsync($"/api/app/location?keyword={codeC}")));
        // skipCount acts as a 1-based page number: page 2 of size 2 over A, B, C by code holds
        // only C, and totalPages is ceil(3/2) = 2.
        var page2 = await api.GetAsync($"/api/app/location?partner={p}&sorting=LocationCode&skipCount=2&maxResultCount=2");
        Assert.Equal([codeC], Codes(page2));
        Assert.Equal((2, 3, 2), (page2.GetProperty("pageIndex").GetInt32(), page2.GetProperty("totalCount").GetInt32(), page2.GetProperty("totalPages").GetInt32()));

        var id = a.GetProperty("id").GetString();
        // The update body has no locationCode and no latitude: the code is kept, latitude comes
        // back null, and the group moves to South.
        var updated = await api.PutAsync($"/api/app/location/{id}", new { locationName = "Harbor Deli 2", partner, groupName = "South", email = "deli@example.com", state = true });
        Assert.Equal((codeA, "South", JsonValueKind.Null), (updated.GetProperty("locationCode").GetString(), updated.GetProperty("groupName").GetString(), updated.GetProperty("latitude").ValueKind));
        await api.DeleteAsync($"/api/app/location/{id}");
        // A is deleted, so South now holds only C.
        Assert.Equal([codeC], Codes(await api.GetAsync($"/api/app/location?partner={p}&groupName=South")));
    }

    [Fact]
    public async Task Store_create_update_and_delete_refuse_a_duplicate_or_blank_id_a_blank_name_and_an_unknown_store()
    {
        var api = host.Api();
        var code = Seed.Unique("D");
        // The store that every refusal below is tested against.
        var id = (await api.PostAsync("/api/app/location", new { locationCode = code, locationName = "Dup" })).GetProperty("id").GetString();

        // A padded copy of an existing code is refused, so codes are trimmed before the duplicate
        // check.
        Assert.Equal("Location ID已存在", await api.ErrorAsync(HttpMethod.Post, "/api/app/location", new { locationCode = $" {code} ", locationName = "Other" }));
        Assert.Equal("Location ID不能为空", await api.ErrorAsync(HttpMethod.Post, "/api/app/location", new { locationCode = " ", locationName = "Other" }));
        // Omitting the name is refused like a blank one.
        Assert.Equal("Location Name不能为空", await api.ErrorAsync(HttpMethod.Post, "/api/app/location", new { locationCode = Seed.Unique("D") }));
        Assert.Equal("Location Name不能为空", await api.ErrorAsync(HttpMethod.Put, $"/api/app/location/{id}", new { locationName = "" }));
        await api.DeleteAsync($"/api/app/location/{id}");
        // After deletion both update and delete report the store as unknown, so a second delete is
        // an error here.
        Assert.Equal("门店不存在", await api.ErrorAsync(HttpMethod.Put, $"/api/app/location/{id}", new { locationName = "x" }));
        Assert.Equal("门店不存在", await api.ErrorAsync(HttpMethod.Delete, $"/api/app/location/{id}"));
    }

    [Fact]
    public async Task Store_template_is_the_shipped_file_and_the_export_holds_the_filtered_stores()
    {
        var api = host.Api();
        // The store template is fetched with POST; its header row must match StoreHeader exactly.
        var template = await api.SendAsync(HttpMethod.Post, "/api/app/location/download-location-import-template");
        Assert.Equal(StoreHeader, (await ReadSheetAsync(template))[0]);
        // The name has non-ASCII characters, so it is checked on the encoded filename* parameter.
        Assert.Equal("Location-Manager-批量导入模板.xlsx", template.Content.Headers.ContentDisposition?.FileNameStar);

        var partner = Seed.Unique("Exp ");
        var first = Seed.Unique("E1");
        await api.PostAsync("/api/app/location", new { locationCode = first, locationName = "One", partner, groupName = "G", latitude = 31.2304m, longitude = -97.5m, state = false });
        await api.PostAsync("/api/app/location", new { locationCode = Seed.Unique("E2"), locationName = "Two", partner, groupName = "Other", state = true });
        // skipCount=9 with maxResultCount=1 would leave no row if paging applied; the export
        // ignores paging and holds every store that matches partner and group.
        var export = await api.SendAsync(HttpMethod.Post, $"/api/app/location/export-locations-excel?partner={Uri.EscapeDataString(partner)}&groupName=G&skipCount=9&maxResultCount=1");
        Assert.StartsWith("locations-export-", export.Content.Headers.ContentDisposition?.FileName);
        var rows = await ReadSheetAsync(export, "Locations");
        Assert.Equal(StoreHeader, rows[0]);
        // Company and Region come from partner and group, coordinates read back as 31.2304 and
        // -97.5, state false reads back as FALSE, and the unset columns stay empty.
        Assert.Equal([partner, "G", first, "One", "", "", "", "", "", "", "", "31.2304", "-97.5", "FALSE"], Assert.Single(rows.Skip(1)));
    }

    [Fact]
    public async Task Store_import_creates_the_good_rows_and_reports_each_bad_row()
    {
        var api = host.Api();
        // A code that already exists, so its import row hits the duplicate check.
        var taken = Seed.Unique("T");
        await api.PostAsync("/api/app/location", new { locationCode = taken, locationName = "Taken" });
        var (good1, good2, bad) = (Seed.Unique("I"), Seed.Unique("I"), Seed.Unique("I"));
        // Sheet rows: 1 header, 2 good1, 3 blank, 4 taken code, 5 no code, 6 no name with
        // non-numeric coordinates, 7 good2.
        var result = await api.PostAsync("/api/app/location/import-locations-batch", Upload("Sheet1",
            StoreHeader, StoreRow("Imp", good1, "Good One", "32.7", "-96.8", "0"), new string[14],
            StoreRow("Imp", taken, "Again"), StoreRow("Imp", "", "No Code"), StoreRow("Imp", bad, "", "north", "x"),
            StoreRow("Imp", good2, "Good Two")));

        // Two rows are saved. failCount counts error entries, not rows: row 6 alone adds three,
        // and blank row 3 counts as neither.
        Assert.Equal((2, 5), (result.GetProperty("successCount").GetInt32(), result.GetProperty("failCount").GetInt32()));
        // Field errors come first in row order, each message carrying a row prefix; the duplicate
        // for row 4 has no prefix and is reported after all the field checks.
        Assert.Equal(["5:第 5 行：Location ID 不能为空", "6:第 6 行：Location Name 不能为空", "6:第 6 行：Latitude 格式不正确", "6:第 6 行：Longitude 格式不正确", "4:Location ID已存在"],
            result.GetProperty("errors").EnumerateArray().Select(e => $"{e.GetProperty("rowNumber").GetInt32()}:{e.GetProperty("message").GetString()}"));
        var made = Assert.Single((await api.GetAsync($"/api/app/location?keyword={good1}")).GetProperty("items").EnumerateArray());
        // Active "0" became state false and Region "West" became the group name.
        Assert.Equal((32.7m, false, "West"), (made.GetProperty("latitude").GetDecimal(), made.GetProperty("state").GetBoolean(), made.GetProperty("groupName").GetString()));

        // Sheet-level problems come back as the first error of a normal result, not as a failed
        // call.
        async Task<string> SheetError(MultipartFormDataContent upload) =>
            (await api.PostAsync("/api/app/location/import-locations-batch", upload)).GetProperty("errors")[0].GetProperty("message").GetString()!;
        // A header row holding only an empty cell.
        Assert.Equal("表头为空", await SheetError(Upload("Sheet1", [""], ["x"])));
        // A header with neither a Location ID column nor a synonym of it.
        Assert.Equal("未找到「Location ID」列（或同义表头），请使用官方模板", await SheetError(Upload("Sheet1", ["Store", "Name"], ["a", "b"])));
        // Valid xlsx bytes named .xls are still refused, so the format check goes by the file
        // name.
        Assert.Equal("仅支持 .xlsx 格式的 Excel 文件", await api.ErrorAsync(HttpMethod.Post, "/api/app/location/import-locations-batch", Upload(Book("S", [StoreHeader]), "stores.xls")));
        // A form without a "file" part is refused as a failed call.
        Assert.Equal("请上传 Excel 文件（form 字段名：file）", await api.ErrorAsync(HttpMethod.Post, "/api/app/location/import-locations-batch", new MultipartFormDataContent { { new StringContent("x"), "other" } }));
    }

    [Fact]
    public async Task Store_bulk_update_saves_the_valid_items_and_reports_the_failed_ones()
    {
        var api = host.Api();
        var id = await Seed.StoreAsync(api);
        // Created and then deleted, so its id names a store that no longer exists.
        var gone = await Seed.StoreAsync(api);
        await api.DeleteAsync($"/api/app/location/{gone}");
        const string url = "/api/app/location/locations-bulk";

        // Items by 1-based position: 1 valid, 2 null, 3 empty GUID, 4 deleted store, 5 blank name.
        var result = await api.PutAsync(url, new { items = new object?[] { new { id, locationName = "Bulk Name", state = true }, null, new { id = Guid.Empty }, new { id = gone, locationName = "x" }, new { id, locationName = " " } } });
        // Null and empty-GUID items are skipped and counted neither way; only items 4 and 5 fail,
        // and rowNumber is the item's 1-based position.
        Assert.Equal((1, 2), (result.GetProperty("successCount").GetInt32(), result.GetProperty("failCount").GetInt32()));
        Assert.Equal(["4:门店不存在", "5:Location Name不能为空"], result.GetProperty("errors").EnumerateArray().Select(e => $"{e.GetProperty("rowNumber").GetInt32()}:{e.GetProperty("message").GetString()}"));
        // The renamed store is found by its new name.
        var store = Assert.Single((await api.GetAsync("/api/app/location?keyword=Bulk%20Name")).GetProperty("items").EnumerateArray(), x => x.GetProperty("id").GetString() == id);
        // City was not in the item and is still null after the save.
        Assert.Null(store.GetProperty("city").GetString());

        Assert.Equal("请至少提交一条编辑数据（items 不能为空）", await api.ErrorAsync(HttpMethod.Put, url, new { items = Array.Empty<object>() }));
        // When every item is null or has the empty GUID, the whole call is refused.
        Assert.Equal("没有有效的门店 Id（请为待保存行填写 id，空行请使用 id 为空 GUID 或从列表中移除）", await api.ErrorAsync(HttpMethod.Put, url, new { items = new object?[] { null, new { id = Guid.Empty } } }));
    }

    [Fact]
    public async Task Store_import_and_bulk_update_hold_the_configured_limits()
    {
        // A separate host with lowered limits: two import rows, 1 MiB uploads and two bulk items.
        using var limited = host.WithWebHostBuilder(b => b
            .UseSetting("FoodLabeling:BatchImport:MaxImportRows", "2")
            .UseSetting("FoodLabeling:BatchImport:MaxUploadBytes", "1048576")
            .UseSetting("FoodLabeling:BatchImport:MaxBulkUpdateItems", "2"));
        var api = new Api(limited.CreateClient());
        var (a, b) = (Seed.Unique("M"), Seed.Unique("M"));

        // Sheet rows: 1 header, 2 A, 3 blank, 4 B, 5 C. The blank row does not count toward the
        // limit, so C on row 5 is the first row over it.
        var result = await api.PostAsync("/api/app/location/import-locations-batch", Upload("Sheet1", StoreHeader, StoreRow("", a, "A"), new string[14], StoreRow("", b, "B"), StoreRow("", Seed.Unique("M"), "C")));
        Assert.Equal(2, result.GetProperty("successCount").GetInt32());
        var error = Assert.Single(result.GetProperty("errors").EnumerateArray());
        Assert.Equal((5, "已超过单次导入上限 2 行，后续行已忽略"), (error.GetProperty("rowNumber").GetInt32(), error.GetProperty("message").GetString()));
        // 1048577 bytes is one over 1 MiB; these zero bytes are no workbook, so the size check
        // comes before any parsing.
        Assert.Equal("文件过大，最大允许 1 MB", await api.ErrorAsync(HttpMethod.Post, "/api/app/location/import-locations-batch", Upload(new byte[1048577], "big.xlsx")));
        // Three empty items exceed the limit of two. The limit check runs before the id check,
        // which would otherwise refuse items with no id.
        Assert.Equal("单次批量编辑最多允许 2 条，请分批提交", await api.ErrorAsync(HttpMethod.Put, "/api/app/location/locations-bulk", new { items = new[] { new { }, new { }, new { } } }));
    }

    [Fact]
    public async Task Support_contact_is_read_by_the_app_user_and_written_only_from_the_web_console()
    {
        // Soft-deletes every support row, so the create below is the first one in the shared
        // database.
        host.Sql("UPDATE fl_location_support SET IsDeleted = 1");
        var admin = host.Api();
        // A member with a known password, linked to a new store; its login token makes the
        // mobile-app client.
        var (_, email) = await Seed.MemberAsync(admin, "Secret123!", [await Seed.StoreAsync(admin)]);
        var app = host.Api(await Seed.TokenAsync(admin, email, "Secret123!"));
        var config = host.Services.GetRequiredService<IConfiguration>();
        // Signs a token with the host's own key, issuer and audience. It carries only a random sub
        // claim and is valid five minutes. The service lets this token write, unlike the member's
        // app token.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(config["JwtOptions:SecurityKey"]!));
        var portal = host.Api(new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(config["JwtOptions:Issuer"], config["JwtOptions:Audience"],
            [new("sub", Guid.NewGuid().ToString())], DateTime.Now, DateTime.Now.AddMinutes(5), new SigningCredentials(key, SecurityAlgorithms.HmacSha256))));
        const string url = "/api/app/location-support";

        // The default client is refused with 401 on the read.
        Assert.Equal(HttpStatusCode.Unauthorized, (await admin.SendAsync(HttpMethod.Get, $"{url}/support")).StatusCode);
        // No record exists yet, so the app's read yields no JSON value.
        Assert.Equal(JsonValueKind.Undefined, (await app.GetAsync($"{url}/support")).ValueKind);
        const string appOnly = "The mobile app can only view support contacts. Please use the web console to edit.";
        // The app token may read but not write.
        Assert.Equal(appOnly, await app.ErrorAsync(HttpMethod.Post, url, new { supportPhone = "555", supportEmail = "help@example.com" }));
        Assert.Equal("Support phone is required.", await portal.ErrorAsync(HttpMethod.Post, url, new { supportPhone = " ", supportEmail = "help@example.com" }));
        Assert.Equal("Support email is required.", await portal.ErrorAsync(HttpMethod.Post, url, new { supportPhone = "555" }));
        // An email with nothing before the @ fails the format check.
        Assert.Equal("Support email format is invalid.", await portal.ErrorAsync(HttpMethod.Post, url, new { supportPhone = "555", supportEmail = "@example.com" }));
        // A literal JSON null body is refused.
        Assert.Equal("Request body is required.", await portal.ErrorAsync(HttpMethod.Post, url, JsonContent("null")));

        // The phone is trimmed on save.
        var made = await portal.PostAsync(url, new { supportPhone = " 555-0100 ", supportEmail = "help@example.com" });
        var id = made.GetProperty("id").GetString();
        Assert.Equal("555-0100", made.GetProperty("supportPhone").GetString());
        // Only one global record may exist; a second create is refused even with different values.
        Assert.Equal("Global support contact already exists. Use update instead.", await portal.ErrorAsync(HttpMethod.Post, url, new { supportPhone = "1", supportEmail = "a@b" }));

        await portal.PutAsync($"{url}/{id}", new { supportPhone = "555-0199", supportEmail = "desk@example.com" });
        var seen = await app.GetAsync($"{url}/support");
        // The app read returns the updated values under the same id.
        Assert.Equal((id, "555-0199", "desk@example.com"), (seen.GetProperty("id").GetString(), seen.GetProperty("supportPhone").GetString(), seen.GetProperty("supportEmail").GetString()));
        // An id that names no record is refused.
        Assert.Equal("Support record not found.", await portal.ErrorAsync(HttpMethod.Put, $"{url}/nope", new { supportPhone = "1", supportEmail = "a@b" }));
        Assert.Equal("Request body is required.", await portal.ErrorAsync(HttpMethod.Put, $"{url}/{id}", JsonContent("null")));
    }

    /// <summary>
    /// Sends the given text unchanged as an application/json body.
    /// </summary>
    private static StringContent JsonContent(string json) => new(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task Groups_are_created_listed_by_partner_keyword_and_state_updated_and_deleted()
    {
        var api = host.Api();
        var zetaName = Seed.Unique("Zeta ");
        // Partners are written by SQL; groups refer to them by id.
        var acme = Partner(Seed.Unique("Acme "));
        var zeta = Partner(zetaName);
        // The group name is trimmed on save.
        var north = await api.PostAsync("/api/app/group", new { groupName = " North ", partnerId = acme, state = true });
        Assert.Equal("North", north.GetProperty("groupName").GetString());
        var northId = north.GetProperty("id").GetString()!;
        var southId = (await api.PostAsync("/api/app/group", new { groupName = "South", partnerId = acme, state = false })).GetProperty("id").GetString()!;
        await api.PostAsync("/api/app/group", new { groupName = "East", partnerId = zeta, state = true });

        List<string?> Names(JsonElement page) => page.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("groupName").GetString()).ToList();
        // Acme's two groups by name ascending; zeta's East stays out.
        Assert.Equal(["North", "South"], Names(await api.GetAsync($"/api/app/group?partnerId={acme}&sorting=GroupName%20asc")));
        Assert.Equal(["South"], Names(await api.GetAsync($"/api/app/group?partnerId={acme}&state=false")));
        // Descending order gives South, North. skipCount=2 with size 1 is page 2, which holds
        // North, and totalPages is 2; skipping two items would have left none.
        var page2 = await api.GetAsync($"/api/app/group?partnerId={acme}&sorting=GroupName%20desc&skipCount=2&maxResultCount=1");
        Assert.Equal(["North"], Names(page2));
        Assert.Equal((2, 2), (page2.GetProperty("pageIndex").GetInt32(), page2.GetProperty("totalPages").GetInt32()));
        // The lowercase partner name as keyword finds the group through its partner, regardless of
        // case.
        Assert.Equal(["East"], Names(await api.GetAsync($"/api/app/group?keyword={Uri.EscapeDataString(zetaName.ToLowerInvariant())}")));

        // North moves to zeta and turns inactive.
        var moved = await api.PutAsync($"/api/app/group/{northId}", new { groupName = "North 2", partnerId = zeta, state = false });
        Assert.Equal((zeta, false), (moved.GetProperty("partnerId").GetString(), moved.GetProperty("state").GetBoolean()));
        // After its partner is soft-deleted by SQL, the group reports a placeholder partner name.
        host.Sql("UPDATE fl_partner SET IsDeleted = 1 WHERE Id = @id", ("@id", zeta));
        Assert.Equal("无", (await api.GetAsync($"/api/app/group/{northId}")).GetProperty("partnerName").GetString());
        await api.DeleteAsync($"/api/app/group/{southId}");
        // North moved away and South was deleted, so acme has no groups left.
        Assert.Empty(Names(await api.GetAsync($"/api/app/group?partnerId={acme}")));
    }

    [Fact]
    public async Task Group_create_update_get_and_delete_refuse_blank_name_no_partner_unknown_partner_and_unknown_group()
    {
        var api = host.Api();
        var partner = Partner("Live");
        // A partner stored as deleted, to show that deleted partners are refused like unknown
        // ones.
        var gone = Partner("Gone", deleted: true);
        var id = (await api.PostAsync("/api/app/group", new { groupName = "G", partnerId = partner })).GetProperty("id").GetString();

        // Create and update share the same four refusals.
        foreach (var (method, url) in new[] { (HttpMethod.Post, "/api/app/group"), (HttpMethod.Put, $"/api/app/group/{id}") })
        {
            Assert.Equal("组织名称不能为空", await api.ErrorAsync(method, url, new { groupName = " ", partnerId = partner }));
            Assert.Equal("请选择所属合作伙伴", await api.ErrorAsync(method, url, new { groupName = "G" }));
            Assert.Equal("所选合作伙伴不存在或已删除", await api.ErrorAsync(method, url, new { groupName = "G", partnerId = gone }));
            // An id that is no partner at all gets the same message as a deleted partner.
            Assert.Equal("所选合作伙伴不存在或已删除", await api.ErrorAsync(method, url, new { groupName = "G", partnerId = "nope" }));
        }

        await api.DeleteAsync($"/api/app/group/{id}");
        // After deletion, get, update and delete all report the group unknown; the update's blank
        // fields show that existence is checked first.
        Assert.Equal("组织不存在", await api.ErrorAsync(HttpMethod.Get, $"/api/app/group/{id}"));
        Assert.Equal("组织不存在", await api.ErrorAsync(HttpMethod.Put, $"/api/app/group/{id}", new { groupName = "", partnerId = "" }));
        Assert.Equal("组织不存在", await api.ErrorAsync(HttpMethod.Delete, $"/api/app/group/{id}"));
    }

    [Fact]
    public async Task Group_pdf_export_is_a_table_of_the_filtered_groups_and_refuses_more_than_5000()
    {
        var api = host.Api();
        var partner = Partner("Pdf Partner");
        // Twelve groups with even numbers active, to check both the sort order and the status
        // text.
        foreach (var n in Enumerable.Range(1, 12))
        {
            await api.PostAsync("/api/app/group", new { groupName = $"Region {n}", partnerId = partner, state = n % 2 == 0 });
        }

        var response = await api.SendAsync(HttpMethod.Post, "/api/app/group/export-pdf", new { partnerId = partner, sorting = "GroupName asc" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/pdf", response.Content.Headers.ContentType?.MediaType);
        // The file name embeds a date and time in this fixed form.
        Assert.Matches(@"^regions_\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}\.pdf$", response.Content.Headers.ContentDisposition?.FileName);
        // Rows sorted by name as text; the creation time is the server's, so it is compared as its form.
        static string Text(byte[] pdf) => Regex.Replace(PdfText.Text(pdf), @" \d{4}-\d\d-\d\d \d\d:\d\d", " (created)");
        // Ordinal order puts Region 1, 10, 11 and 12 before Region 2, matching the PDF's text
        // sort.
        var rows = Enumerable.Range(1, 12).OrderBy(n => $"Region {n}", StringComparer.Ordinal)
            .Select(n => $"Region {n} Pdf Partner {(n % 2 == 0 ? "active" : "inactive")} (created)");
        // Title, then the column headers, then one line per group in sort order.
        Assert.Equal("Regions Region Name Parent company Status Created " + string.Join(" ", rows), Text(await response.Content.ReadAsByteArrayAsync()));
        // Keyword and state together leave only Region 7.
        var single = await api.SendAsync(HttpMethod.Post, "/api/app/group/export-pdf", new { partnerId = partner, keyword = "Region 7", state = false });
        Assert.Equal("Regions Region Name Parent company Status Created Region 7 Pdf Partner inactive (created)", Text(await single.Content.ReadAsByteArrayAsync()));

        // One GUID serves as the partner id of all inserted rows and as the prefix of their ids.
        var many = Guid.NewGuid().ToString();
        // A recursive CTE inserts 5001 groups in one statement, one over the export's 5000-row
        // cap.
        host.Sql("WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 5001) " +
                 "INSERT INTO fl_group (Id, GroupName, PartnerId, State, IsDeleted, CreationTime) SELECT @p || i, 'G' || i, @p, 1, 0, '2026-01-01T00:00:00' FROM n", ("@p", many));
        // The finally block deletes the 5001 rows even when the assertion fails, so later tests in
        // the shared database do not see them.
        try
        {
            Assert.Equal("导出数据超过上限 5000 条，请缩小筛选范围", await api.ErrorAsync(HttpMethod.Post, "/api/app/group/export-pdf", new { partnerId = many }));
        }
        finally
        {
            host.Sql("DELETE FROM fl_group WHERE PartnerId = @p", ("@p", many));
        }
    }
}
