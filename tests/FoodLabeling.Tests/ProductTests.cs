/*
 * Drives the product, product category and store-product link endpoints over HTTP. It checks saved
 * values, list filters, sorting, paging, error messages, batch import and bulk edit results, and
 * xlsx exports. Upload and ReadSheetAsync come from LocationTests, stores come from Seed, and
 * local helpers create categories and products. Each test draws one tag from Seed.Unique and uses
 * it in names and codes, so keyword filters return only that test's rows in the shared database.
 * Batch results are compared as "row:message" strings in the order the server returns them.
 */
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Hosting;
using static FoodLabeling.Tests.LocationTests;

namespace FoodLabeling.Tests;

/// <summary>Products: ProductAppService, ProductCategoryAppService and ProductLocationAppService.</summary>
[Collection("host")]
public class ProductTests(HostFixture host)
{
    /// <summary>
    /// The empty GUID as text; id routes given it report a missing id rather than an unknown
    /// product.
    /// </summary>
    private const string Empty = "00000000-0000-0000-0000-000000000000";
    /// <summary>
    /// The product template's columns; the export opens with the same row.
    /// </summary>
    private static readonly string[] Header = ["Location", "Product Category", "Product", "Product Code"];

    /// <summary>
    /// Creates an active category with a fresh code and returns its id.
    /// </summary>
    private static async Task<string> CategoryAsync(Api api, string name) =>
        (await api.PostAsync("/api/app/product-category", new { categoryCode = Seed.Unique("PC"), categoryName = name, state = true })).GetProperty("id").GetString()!;

    /// <summary>
    /// Creates an active product, optionally in a category and linked to the given stores, and
    /// returns its id.
    /// </summary>
    private static async Task<string> ProductAsync(Api api, string name, string? categoryId = null, params string[] stores) =>
        (await api.PostAsync("/api/app/product", new { productName = name, categoryId, state = true, locationIds = stores })).GetProperty("id").GetString()!;

    /// <summary>
    /// The chosen text field of each list item, in response order.
    /// </summary>
    private static List<string?> Names(JsonElement page, string field = "productName") =>
        page.GetProperty("items").EnumerateArray().Select(x => x.GetProperty(field).GetString()).ToList();

    /// <summary>
    /// Each batch error as "row:message", in the server's order.
    /// </summary>
    private static List<string> Errors(JsonElement result) =>
        result.GetProperty("errors").EnumerateArray().Select(e => $"{e.GetProperty("rowNumber").GetInt32()}:{e.GetProperty("message").GetString()}").ToList();

    [Fact]
    public async Task Products_are_created_with_store_links_listed_with_filters_sorting_paging_and_label_counts_updated_and_deleted()
    {
        var api = host.Api();
        var tag = Seed.Unique("K");
        var (s1, s2) = (await Seed.StoreAsync(api), await Seed.StoreAsync(api));
        var category = await CategoryAsync(api, $"{tag} Bakery");
        // Padded name, plus a store list with a repeat of s1, a padded s2 and a blank entry.
        var pie = await api.PostAsync("/api/app/product", new { productName = $" {tag} Pie ", productCode = $"{tag}-1", categoryId = category, state = true, locationIds = new[] { s1, $" {s2}", s1, "" } });
        Assert.Equal(($"{tag} Pie", $"{tag} Bakery"), (pie.GetProperty("productName").GetString(), pie.GetProperty("categoryName").GetString()));
        // The links are trimmed, de-duplicated and free of blanks: just s1 and s2.
        Assert.Equal(new[] { s1, s2 }.Order(), pie.GetProperty("locationIds").EnumerateArray().Select(x => x.GetString()).Order());
        // An unknown category id is accepted and shown with the placeholder category name; with no
        // code given, a generated one starting PRD_ is used.
        var bun = await api.PostAsync("/api/app/product", new { productName = $"{tag} Bun", categoryId = "unknown", state = false, locationIds = new[] { s1 } });
        Assert.StartsWith("PRD_", bun.GetProperty("productCode").GetString());
        Assert.Equal("无", bun.GetProperty("categoryName").GetString());
        await ProductAsync(api, $"{tag} Cake");

        var all = await api.GetAsync($"/api/app/product?keyword={tag}");
        // For these three, the default order is Pie, Cake, Bun.
        Assert.Equal([$"{tag} Pie", $"{tag} Cake", $"{tag} Bun"], Names(all));
        // Here the label counts 2, 0, 1 equal each product's number of store links.
        Assert.Equal([2L, 0, 1], all.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("noOfLabels").GetInt64()));
        // The keyword also matches the category name, regardless of case.
        Assert.Equal([$"{tag} Pie"], Names(await api.GetAsync($"/api/app/product?keyword={Uri.EscapeDataString($"{tag} bakery")}")));
        Assert.Equal([$"{tag} Bun"], Names(await api.GetAsync($"/api/app/product?keyword={tag}&state=false")));
        // Two sort fields in mixed case. By name the order is Bun, Cake, Pie; page 2 of size 2
        // holds only Pie, and totalPages is ceil(3/2) = 2.
        var page2 = await api.GetAsync($"/api/app/product?keyword={tag}&sorting=productName%20asc,%20ProductCode&skipCount=2&maxResultCount=2");
        Assert.Equal([$"{tag} Pie"], Names(page2));
        Assert.Equal((2, 3, 2), (page2.GetProperty("pageIndex").GetInt32(), page2.GetProperty("totalCount").GetInt32(), page2.GetProperty("totalPages").GetInt32()));

        var id = pie.GetProperty("id").GetString();
        // A blank code keeps the old one, the missing category is cleared to null, and the missing
        // locationIds keeps both links.
        var kept = await api.PutAsync($"/api/app/product/{id}", new { productName = $"{tag} Tart", productCode = " ", productImageUrl = "/picture/t.png", state = true });
        Assert.Equal(($"{tag}-1", null as string, 2), (kept.GetProperty("productCode").GetString(), kept.GetProperty("categoryId").GetString(), kept.GetProperty("locationIds").GetArrayLength()));
        // Given locationIds replace the links, so only s2 remains.
        var relinked = await api.PutAsync($"/api/app/product/{id}", new { productName = $"{tag} Tart", productCode = $"{tag}-2", categoryId = category, locationIds = new[] { s2 } });
        Assert.Equal(($"{tag}-2", s2), (relinked.GetProperty("productCode").GetString(), relinked.GetProperty("locationIds")[0].GetString()));
        await api.DeleteAsync($"/api/app/product/{id}");
        // Pie is deleted; Cake and Bun keep their order.
        Assert.Equal([$"{tag} Cake", $"{tag} Bun"], Names(await api.GetAsync($"/api/app/product?keyword={tag}")));
    }

    [Fact]
    public async Task Product_calls_refuse_blank_name_taken_code_bad_or_unknown_store_unknown_product_and_bad_sorting()
    {
        var api = host.Api();
        var code = Seed.Unique("C");
        var id = (await api.PostAsync("/api/app/product", new { productName = "P", productCode = code })).GetProperty("id").GetString();
        var other = (await api.PostAsync("/api/app/product", new { productName = "Q", productCode = Seed.Unique("C") })).GetProperty("id").GetString();
        const string url = "/api/app/product";

        Assert.Equal("产品名称不能为空", await api.ErrorAsync(HttpMethod.Post, url, new { productName = " " }));
        // Codes are trimmed before the uniqueness check.
        Assert.Equal("产品编码已存在", await api.ErrorAsync(HttpMethod.Post, url, new { productName = "P", productCode = $" {code} " }));
        // Store ids must be GUIDs.
        Assert.Equal("门店Id格式不正确", await api.ErrorAsync(HttpMethod.Post, url, new { productName = "P", locationIds = new[] { "store-1" } }));
        var lost = Seed.Unique("L");
        // A well-formed but unknown store id fails the whole create, so no product with code lost
        // is saved.
        Assert.Equal("门店不存在", await api.ErrorAsync(HttpMethod.Post, url, new { productName = "P", productCode = lost, locationIds = new[] { Guid.NewGuid().ToString() } }));
        Assert.Empty((await api.GetAsync($"{url}?keyword={lost}")).GetProperty("items").EnumerateArray());

        Assert.Equal("产品名称不能为空", await api.ErrorAsync(HttpMethod.Put, $"{url}/{other}", new { productName = "" }));
        // An update may not take a code that another product holds.
        Assert.Equal("产品编码已存在", await api.ErrorAsync(HttpMethod.Put, $"{url}/{other}", new { productName = "Q", productCode = code }));
        await api.DeleteAsync($"{url}/{id}");
        foreach (var method in new[] { HttpMethod.Get, HttpMethod.Put, HttpMethod.Delete })
        {
            // Only PUT sends a body; GET and DELETE send none.
            var body = method == HttpMethod.Put ? new { productName = "P" } : null;
            Assert.Equal("产品不存在", await api.ErrorAsync(method, $"{url}/{id}", body));
            // The empty GUID gets its own message on all three methods.
            Assert.Equal("产品Id不能为空", await api.ErrorAsync(method, $"{url}/{Empty}", body));
        }

        // Each comma-separated sort part is checked, and the message names the bad part, "Price
        // desc".
        Assert.Equal("排序字段不正确：Price desc", await api.ErrorAsync(HttpMethod.Get, $"{url}?sorting=ProductName,Price%20desc"));
        // A sorting value made only of commas and spaces gets the message with no part named, on
        // the export route too.
        Assert.Equal("排序字段不正确", await api.ErrorAsync(HttpMethod.Get, $"{url}/export-products-excel?sorting=,%20,"));
    }

    [Fact]
    public async Task Product_template_is_the_shipped_file_and_the_export_holds_the_filtered_products_with_their_stores()
    {
        var api = host.Api();
        // The product template is fetched with GET; the store template used POST.
        var template = await api.SendAsync(HttpMethod.Get, "/api/app/product/download-product-import-template");
        Assert.Equal(Header, (await ReadSheetAsync(template))[0]);
        Assert.Equal("Product-Manager-批量导入模板.xlsx", template.Content.Headers.ContentDisposition?.FileNameStar);

        var tag = Seed.Unique("X");
        var (s1, s2) = (await Seed.StoreAsync(api, $"{tag} North"), await Seed.StoreAsync(api, $"{tag} South"));
        await ProductAsync(api, $"{tag} A", await CategoryAsync(api, $"{tag} Cat"), s1, s2);
        await ProductAsync(api, $"{tag} B");
        // maxResultCount=1 would cut the export to one row, yet both products appear, so the
        // export ignores paging.
        var export = await api.SendAsync(HttpMethod.Get, $"/api/app/product/export-products-excel?keyword={tag}&sorting=ProductName&maxResultCount=1");
        Assert.StartsWith("products-export-", export.Content.Headers.ContentDisposition?.FileName);
        var rows = await ReadSheetAsync(export, "Products");
        Assert.Equal(Header, rows[0]);
        // Product A with its category, in columns 2 and 3.
        Assert.Equal($"{tag} Cat|{tag} A", $"{rows[1][1]}|{rows[1][2]}");
        // Stores are joined by ", " in no fixed order, so they are sorted before comparing.
        Assert.Equal([$"{tag} North", $"{tag} South"], rows[1][0].Split(", ").Order());
        // Product B has no stores and no category: an empty cell and the placeholder.
        Assert.Equal(["", "无", $"{tag} B"], rows[2][..3]);
    }

    [Fact]
    public async Task Product_import_resolves_categories_and_stores_creates_the_good_rows_and_reports_each_bad_row()
    {
        var api = host.Api();
        var tag = Seed.Unique("M");
        var category = $"{tag} Deli";
        await CategoryAsync(api, category);
        await CategoryAsync(api, $"{tag} Twin");
        // Twin was created through the service. This SQL insert adds a second category under the
        // capitalised name, so two category names differ only in case.
        host.Sql("INSERT INTO fl_product_category (Id, CategoryCode, CategoryName, IsDeleted, State, AvailabilityType, ButtonAppearance, OrderNum, CreationTime) " +
                 "VALUES (@id, @id, @name, 0, 1, 'ALL', '[\"TEXT\"]', 0, '2026-01-01T00:00:00')", ("@id", Guid.NewGuid().ToString()), ("@name", $"{tag} TWIN"));
        var byName = await Seed.StoreAsync(api, $"{tag} Corner");
        var byGuid = await Seed.StoreAsync(api);
        // A store to be found by its code.
        var byCode = await api.PostAsync("/api/app/location", new { locationCode = $"{tag}-S", locationName = $"{tag} Twin Store" });
        // The code "{tag}-D" and the next store's name "{tag}-d" make that text match two stores,
        // one by code and one by name.
        await api.PostAsync("/api/app/location", new { locationCode = $"{tag}-D", locationName = "Code twin" });
        await api.PostAsync("/api/app/location", new { locationCode = Seed.Unique("S"), locationName = $"{tag}-d" });
        var missing = Guid.NewGuid();

        // Sheet rows: 2 lists stores by name, GUID and code, split by a full-width comma, a
        // semicolon and a bar, repeats one store, and upper-cases its category; 3 valid with no
        // store; 4 blank; 5 unknown category; 6 twin category; 7 unknown store name; 8 unknown
        // store GUID; 9 ambiguous store; 10 reuses row 2's code; 11 no category; 12 no product.
        // The header's leading * is still read as Location.
        var result = await api.PostAsync("/api/app/product/import-products-batch", Upload("Products", ["*Location", "Product Category", "Product", "Product Code"],
            [$"{tag} corner，{byGuid}; {tag}-S|{tag} corner", category.ToUpperInvariant(), $"{tag} One", $"{tag}-1"],
            ["", category, $"{tag} Two", ""], ["", "", "", ""], ["", "Nope", $"{tag} Three", ""], ["", $"{tag} twin", $"{tag} Four", ""],
            ["Nowhere", category, $"{tag} Five", ""], [missing.ToString(), category, $"{tag} Six", ""], [$"{tag}-D", category, $"{tag} Seven", ""],
            ["", category, $"{tag} Eight", $"{tag}-1"], ["", "", $"{tag} Nine", ""], ["", category, "", "x"]));

        // Rows 2 and 3 save; eight rows fail, and blank row 4 counts as neither.
        Assert.Equal((2, 8), (result.GetProperty("successCount").GetInt32(), result.GetProperty("failCount").GetInt32()));
        // Blank-field errors come first with a row prefix, then lookup and code errors in row
        // order; row 10's code clashes with row 2 of the same file.
        Assert.Equal(["11:第 11 行：Product Category 不能为空", "12:第 12 行：Product 不能为空", "5:未找到产品分类「Nope」",
            $"6:产品分类「{tag} twin」存在多条记录，请在系统中使用唯一名称", "7:未找到门店：Nowhere", $"8:未找到门店 Id：{missing}",
            $"9:门店「{tag}-D」存在多条匹配，请使用 Location Code 或 Guid", "10:产品编码已存在"], Errors(result));
        var one = (await api.GetAsync($"/api/app/product?keyword={tag}-1")).GetProperty("items")[0];
        // The category keeps its stored spelling, not the upper-cased cell, and the product shows
        // three labels.
        Assert.Equal((category, 3L), (one.GetProperty("categoryName").GetString(), one.GetProperty("noOfLabels").GetInt64()));
        var linked = (await api.GetAsync($"/api/app/product/{one.GetProperty("id").GetString()}")).GetProperty("locationIds").EnumerateArray().Select(x => x.GetString()).Order();
        // The name, GUID and code each resolved to a store, and the repeated name added no second
        // link.
        Assert.Equal(new[] { byName, byGuid, byCode.GetProperty("id").GetString() }.Order(), linked);

        using var zeros = new XLWorkbook();
        // A sheet with no Location column, where the numeric code 123 is shown as 00123 through
        // the cell format.
        zeros.AddWorksheet("Products").Cell(1, 1).InsertData(new[] { new object[] { "Product", "Product Category", "Product Code" }, [$"{tag} Zero", category, 123] });
        zeros.Worksheet(1).Cell(2, 3).Style.NumberFormat.Format = "00000";
        using var book = new MemoryStream();
        zeros.SaveAs(book);
        await api.PostAsync("/api/app/product/import-products-batch", Upload(book.ToArray(), "zeros.xlsx"));
        // The import takes the formatted cell text, so the leading zeros survive.
        Assert.Equal("00123", (await api.GetAsync($"/api/app/product?keyword={tag} Zero")).GetProperty("items")[0].GetProperty("productCode").GetString());

        async Task<string> SheetError(MultipartFormDataContent upload) =>
            Errors(await api.PostAsync("/api/app/product/import-products-batch", upload))[0];
        // Sheet-level errors come back inside the result, on row 1.
        Assert.Equal("1:表头为空", await SheetError(Upload("Products", [""], ["x"])));
        // A Product column alone is not enough; the message asks for both Product and Product
        // Category.
        Assert.Equal("1:未找到「Product」与「Product Category」列（或同义表头），请使用官方模板", await SheetError(Upload("Products", ["Product", "Code"], ["a", "b"])));
        // A .csv name is refused, as .xls is for stores.
        Assert.Equal("仅支持 .xlsx 格式的 Excel 文件", await api.ErrorAsync(HttpMethod.Post, "/api/app/product/import-products-batch", Upload("x"u8.ToArray(), "products.csv")));
        Assert.Equal("请上传 Excel 文件（form 字段名：file）", await api.ErrorAsync(HttpMethod.Post, "/api/app/product/import-products-batch", new MultipartFormDataContent { { new StringContent("x"), "other" } }));
    }

    [Fact]
    public async Task Product_bulk_update_saves_the_items_with_a_guid_and_reports_the_failed_ones()
    {
        var api = host.Api();
        var tag = Seed.Unique("B");
        var (a, b) = (await ProductAsync(api, $"{tag} A"), await ProductAsync(api, $"{tag} B"));
        const string url = "/api/app/product/products-bulk";

        // Items by 1-based position: 1 renames a, 2 null, 3 non-GUID id, 4 blank name, 5 unknown
        // product, 6 non-GUID store id for b.
        var result = await api.PutAsync(url, new { items = new object?[] { new { id = a, productName = $"{tag} A2", state = false }, null, new { id = "bad" }, new { id = b, productName = "" }, new { id = Guid.NewGuid(), productName = "x" },
            new { id = b, productName = $"{tag} B2", locationIds = new[] { "bad" } } } });
        // Null and non-GUID-id items are skipped without counting; items 4, 5 and 6 fail and only
        // item 1 saves.
        Assert.Equal((1, 3), (result.GetProperty("successCount").GetInt32(), result.GetProperty("failCount").GetInt32()));
        Assert.Equal(["4:产品名称不能为空", "5:产品不存在", "6:门店Id格式不正确"], Errors(result));
        // b keeps its name because both of its items failed.
        Assert.Equal([$"{tag} B", $"{tag} A2"], Names(await api.GetAsync($"/api/app/product?keyword={tag}")));

        Assert.Equal("请至少提交一条编辑数据（items 不能为空）", await api.ErrorAsync(HttpMethod.Put, url, new { items = Array.Empty<object>() }));
        // Null, non-GUID and empty-GUID items together leave no valid id, so the call is refused.
        Assert.Equal("没有有效的产品 Id（请为待保存行填写 Guid 格式 id）", await api.ErrorAsync(HttpMethod.Put, url, new { items = new object?[] { null, new { id = "x" }, new { id = Empty } } }));
    }

    [Fact]
    public async Task Product_import_and_bulk_update_hold_the_configured_limits()
    {
        using var limited = host.WithWebHostBuilder(b => b
            .UseSetting("FoodLabeling:BatchImport:MaxImportRows", "2")
            .UseSetting("FoodLabeling:BatchImport:MaxUploadBytes", "1048576")
            .UseSetting("FoodLabeling:BatchImport:MaxBulkUpdateItems", "2"));
        var api = new Api(limited.CreateClient());
        var tag = Seed.Unique("L");
        var category = $"{tag} Cat";
        await CategoryAsync(api, category);

        // Sheet rows: 1 header, 2 first, 3 blank, 4 second, 5 third. The blank row does not count,
        // so row 5 is the first one over the limit of two.
        var result = await api.PostAsync("/api/app/product/import-products-batch", Upload("Products", Header, ["", category, $"{tag} 1", ""], ["", "", "", ""], ["", category, $"{tag} 2", ""], ["", category, $"{tag} 3", ""]));
        Assert.Equal(2, result.GetProperty("successCount").GetInt32());
        Assert.Equal(["5:已超过单次导入上限 2 行，后续行已忽略"], Errors(result));
        // One byte over 1 MiB is refused before the zero bytes are read as a workbook.
        Assert.Equal("文件过大，最大允许 1 MB", await api.ErrorAsync(HttpMethod.Post, "/api/app/product/import-products-batch", Upload(new byte[1048577], "big.xlsx")));
        // Three items exceed the limit of two before any id check.
        Assert.Equal("单次批量编辑最多允许 2 条，请分批提交", await api.ErrorAsync(HttpMethod.Put, "/api/app/product/products-bulk", new { items = new[] { new { }, new { }, new { } } }));
    }

    [Fact]
    public async Task Categories_are_created_with_store_links_listed_by_page_updated_and_deleted_once_unused()
    {
        var api = host.Api();
        var tag = Seed.Unique("G");
        var store = await Seed.StoreAsync(api);
        // Lower-case scope and appearance, padded display text, and one store listed padded, plain
        // and blank.
        var made = await api.PostAsync("/api/app/product-category", new
        {
            categoryCode = $"{tag}-0", categoryName = $"{tag} Zero", displayText = " Show ", buttonAppearance = " color ", categoryPhotoUrl = "/picture/c.png",
            availabilityType = "specified", locationIds = new[] { $" {store} ", store, "" }, state = true, orderNum = 0
        });
        // The scope is upper-cased, the appearance word becomes a JSON array, the photo URL is
        // kept as a JSON string literal, and the display text is trimmed.
        Assert.Equal(("SPECIFIED", "[\"COLOR\"]", "\"/picture/c.png\"", "Show"), (made.GetProperty("availabilityType").GetString(), made.GetProperty("buttonAppearance").GetString(),
            made.GetProperty("categoryPhotoUrl").GetString(), made.GetProperty("displayText").GetString()));
        // The three store entries collapse to one.
        Assert.Equal([store], made.GetProperty("locationIds").EnumerateArray().Select(x => x.GetString()));
        // Four more categories with order numbers 1 to 4; number 2 is inactive.
        foreach (var n in Enumerable.Range(1, 4))
        {
            await api.PostAsync("/api/app/product-category", new { categoryCode = $"{tag}-{n}", categoryName = $"{tag} {n}", state = n != 2, orderNum = n });
        }

        // By OrderNum the five run Zero, 1, 2, 3, 4; page 3 of size 2 holds only 4, and totalPages
        // is ceil(5/2) = 3.
        var page3 = await api.GetAsync($"/api/app/product-category?keyword={tag}&sorting=OrderNum%20asc&skipCount=3&maxResultCount=2");
        Assert.Equal([$"{tag} 4"], Names(page3, "categoryName"));
        Assert.Equal((3, 5, 3), (page3.GetProperty("pageIndex").GetInt32(), page3.GetProperty("totalCount").GetInt32(), page3.GetProperty("totalPages").GetInt32()));
        // An unknown sort field is not refused here; the four active categories come back as 4, 3,
        // 1, Zero.
        Assert.Equal([$"{tag} 4", $"{tag} 3", $"{tag} 1", $"{tag} Zero"], Names(await api.GetAsync($"/api/app/product-category?keyword={tag}&state=true&sorting=bogus"), "categoryName"));
        // The padded keyword matches the display text "Show".
        Assert.Equal([$"{tag} Zero"], Names(await api.GetAsync("/api/app/product-category?keyword=%20show%20"), "categoryName"));

        var id = made.GetProperty("id").GetString();
        // Switching scope to ALL drops the store links even though ids are sent, and the omitted
        // appearance comes back as the TEXT default.
        var all = await api.PutAsync($"/api/app/product-category/{id}", new { categoryCode = $"{tag}-0", categoryName = $"{tag} Zero", availabilityType = "ALL", locationIds = new[] { store } });
        Assert.Equal(("ALL", "[\"TEXT\"]", 0), (all.GetProperty("availabilityType").GetString(), all.GetProperty("buttonAppearance").GetString(), all.GetProperty("locationIds").GetArrayLength()));
        var product = await ProductAsync(api, $"{tag} P", id);
        // A category in use by a product cannot be deleted.
        Assert.Equal("该类别已被产品引用，无法删除", await api.ErrorAsync(HttpMethod.Delete, $"/api/app/product-category/{id}"));
        await api.DeleteAsync($"/api/app/product/{product}");
        await api.DeleteAsync($"/api/app/product-category/{id}");
        // A second delete of the same category is not an error.
        await api.DeleteAsync($"/api/app/product-category/{id}");
        // Get still reports the deleted category unknown.
        Assert.Equal("类别不存在", await api.ErrorAsync(HttpMethod.Get, $"/api/app/product-category/{id}"));
    }

    [Fact]
    public async Task Category_create_and_update_refuse_blank_code_bad_appearance_bad_scope_no_store_and_a_taken_code_or_name()
    {
        var api = host.Api();
        var tag = Seed.Unique("V");
        await api.PostAsync("/api/app/product-category", new { categoryCode = $"{tag}-a", categoryName = $"{tag} A" });
        var id = (await api.PostAsync("/api/app/product-category", new { categoryCode = $"{tag}-b", categoryName = $"{tag} B" })).GetProperty("id").GetString();

        // Create and update share these refusals; for update they are tested against category B.
        foreach (var (method, url) in new[] { (HttpMethod.Post, "/api/app/product-category"), (HttpMethod.Put, $"/api/app/product-category/{id}") })
        {
            Assert.Equal("类别编码和名称不能为空", await api.ErrorAsync(method, url, new { categoryCode = " ", categoryName = "N" }));
            Assert.Equal("按钮外观格式不正确，须为合法 JSON（或兼容旧的 TEXT/COLOR/IMAGE）", await api.ErrorAsync(method, url, new { categoryCode = "c", categoryName = "N", buttonAppearance = "[bad" }));
            Assert.Equal("门店可用范围不合法（ALL/SPECIFIED）", await api.ErrorAsync(method, url, new { categoryCode = "c", categoryName = "N", availabilityType = "SOME" }));
            // Store ids that are only blanks count as no store under SPECIFIED.
            Assert.Equal("指定门店范围时必须至少选择一个门店", await api.ErrorAsync(method, url, new { categoryCode = "c", categoryName = "N", availabilityType = "SPECIFIED", locationIds = new[] { " " } }));
            // A code, or on the next line a name, that category A already uses.
            Assert.Equal("类别编码或名称已存在", await api.ErrorAsync(method, url, new { categoryCode = $"{tag}-a", categoryName = "N" }));
            Assert.Equal("类别编码或名称已存在", await api.ErrorAsync(method, url, new { categoryCode = "c", categoryName = $"{tag} A" }));
        }

        // Updating B with its own code passes, so the uniqueness check leaves out the category
        // being updated.
        Assert.Equal($"{tag} B2", (await api.PutAsync($"/api/app/product-category/{id}", new { categoryCode = $"{tag}-b", categoryName = $"{tag} B2" })).GetProperty("categoryName").GetString());
        // An unknown id is reported before the blank code and name.
        Assert.Equal("类别不存在", await api.ErrorAsync(HttpMethod.Put, "/api/app/product-category/nope", new { categoryCode = "", categoryName = "" }));
    }

    [Fact]
    public async Task Store_product_links_are_added_listed_replaced_and_removed_per_store()
    {
        var api = host.Api();
        var tag = Seed.Unique("R");
        var store = await Seed.StoreAsync(api, $"{tag} Shop");
        var (a, b, c) = (await ProductAsync(api, $"{tag} A"), await ProductAsync(api, $"{tag} B"), await ProductAsync(api, $"{tag} C"));
        const string url = "/api/app/product-location";

        // b is listed twice, once padded; the link set holds a and b once each.
        var added = await api.PostAsync(url, new { locationId = store, productIds = new[] { b, a, $" {b} " } });
        Assert.Equal([$"{tag} A", $"{tag} B"], added.GetProperty("products").EnumerateArray().Select(x => x.GetProperty("productName").GetString()).Order());
        // Adding a again together with c is accepted.
        await api.PostAsync(url, new { locationId = store, productIds = new[] { a, c } });
        // Deleting product c hides its link from the lists below.
        await api.DeleteAsync($"/api/app/product/{c}");
        // A sort field may carry the p. prefix.
        var list = await api.GetAsync($"{url}?locationId={store}&sorting=p.ProductName%20desc");
        Assert.Equal([$"{tag} B", $"{tag} A"], Names(list));
        Assert.Equal($"{tag} Shop", list.GetProperty("items")[0].GetProperty("locationName").GetString());
        // Page 2 of size 1 holds B, the second link in default order.
        var page2 = await api.GetAsync($"{url}?locationId={store}&skipCount=2&maxResultCount=1");
        Assert.Equal([$"{tag} B"], Names(page2));
        Assert.Equal(2, page2.GetProperty("pageIndex").GetInt32());
        // Filtering by product a lists its one link.
        Assert.Equal([$"{tag} A"], Names(await api.GetAsync($"{url}?productId={a}")));

        // PUT replaces the store's whole link set with the given ids.
        var replaced = await api.PutAsync($"{url}/{store}", new { productIds = new[] { b } });
        Assert.Equal([b], replaced.GetProperty("products").EnumerateArray().Select(x => x.GetProperty("productId").GetString()));
        // DELETE on the store removes all of its links.
        await api.DeleteAsync($"{url}/{store}");
        Assert.Empty((await api.GetAsync($"{url}/{store}")).GetProperty("products").EnumerateArray());

        foreach (var (method, path) in new[] { (HttpMethod.Post, url), (HttpMethod.Put, $"{url}/{store}") })
        {
            // Ids that are all blank count as none.
            Assert.Equal("ProductIds至少1个", await api.ErrorAsync(method, path, new { locationId = store, productIds = new[] { " " } }));
            // c is deleted, so a set that includes it is refused.
            Assert.Equal("产品不存在", await api.ErrorAsync(method, path, new { locationId = store, productIds = new[] { a, c } }));
        }

        Assert.Equal("门店Id不能为空", await api.ErrorAsync(HttpMethod.Post, url, new { locationId = " ", productIds = new[] { a } }));
        Assert.Equal("门店Id格式不正确", await api.ErrorAsync(HttpMethod.Post, url, new { locationId = "shop-1", productIds = new[] { a } }));
        Assert.Equal("门店不存在", await api.ErrorAsync(HttpMethod.Put, $"{url}/{Guid.NewGuid()}", new { productIds = new[] { a } }));
        // A blank id in the path is refused like a blank id in the body.
        Assert.Equal("门店Id不能为空", await api.ErrorAsync(HttpMethod.Get, $"{url}/%20"));
        // A sorting value containing a semicolon is refused as malformed.
        Assert.Equal("排序参数格式不正确", await api.ErrorAsync(HttpMethod.Get, $"{url}?sorting=p.ProductName;drop"));
    }
}
