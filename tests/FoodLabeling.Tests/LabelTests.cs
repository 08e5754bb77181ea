/*
 * Drives the label endpoints and their reference data (categories, types, multiple options and
 * category picture upload) through the shared host. Most tests start with RefsAsync, which seeds a
 * store, a label category and type, a product category, two products and a six-element template
 * under one tag; Label then builds label bodies from those ids. Assertions read ids and fields
 * from JSON answers, compare list order and paging counts, and take refusal messages from 403
 * answers. They also look at rows through host.Sql to confirm soft deletes and removed link rows.
 */
using System.Net;
using System.Text.Json;

namespace FoodLabeling.Tests;

/// <summary>Labels and their reference data: Label, LabelCategory, LabelType, LabelMultipleOption and Picture services.</summary>
[Collection("host")]
public class LabelTests(HostFixture host)
{
    private const string L = "/api/app/label", Cat = "/api/app/label-category", Typ = "/api/app/label-type", Opt = "/api/app/label-multiple-option";

    /// <summary>
    /// Holds the ids plus the display names that list and preview answers are expected to repeat,
    /// all derived from Tag.
    /// </summary>
    private sealed record Refs(string Tag, string Store, string StoreName, string Category, string Type, string Template, string Milk, string MilkName, string Bread, string BreadName);

    [Fact]
    public async Task Label_is_created_with_its_products_read_updated_and_soft_deleted()
    {
        var api = host.Api();
        var r = await RefsAsync(api);
        var code = Seed.Unique("L");

        // Code and name are padded; the product list holds a padded Milk, a duplicate, a blank and
        // Bread, which reduce to Milk and Bread.
        var created = await api.PostAsync(L, Label(r, $" {code} ", " Milk day ", [" " + r.Milk, r.Milk, "", r.Bread], info: new { price = 3.5 }));
        // The answer resolves the store and category ids to their names.
        Assert.Equal((code, "Milk day", r.StoreName, "Prep" + r.Tag), (Text(created, "id"), Text(created, "labelName"), Text(created, "locationName"), Text(created, "labelCategoryName")));
        Assert.Equal(3.5m, created.GetProperty("labelInfoJson").GetProperty("price").GetDecimal());
        Assert.Equal(new[] { r.Milk, r.Bread }.Order(), Strings(created.GetProperty("productIds")).Order());
        // A label created without a code gets one that begins with LBL_.
        Assert.StartsWith("LBL_", await Id(api, L, Label(r, null, "No code", [r.Milk])));

        // A null code and name leave the name as it was, but the omitted labelInfoJson comes back
        // null, and Bread alone replaces the product list.
        var updated = await api.PutAsync($"{L}/{code}", Label(r, null, null, [r.Bread], state: false));
        Assert.Equal("Milk day", Text(updated, "labelName"));
        Assert.False(updated.GetProperty("state").GetBoolean());
        Assert.Equal(JsonValueKind.Null, updated.GetProperty("labelInfoJson").ValueKind);
        Assert.Equal([r.Bread], Strings(updated.GetProperty("productIds")));

        await api.DeleteAsync($"{L}/{code}");
        // A second delete of the same label still succeeds.
        await api.DeleteAsync($"{L}/{code}");
        Assert.Equal("标签不存在", await api.ErrorAsync(HttpMethod.Get, $"{L}/{code}"));
        // The product link rows are removed, while the label row stays with IsDeleted = 1.
        Assert.Equal(new[] { "0" }, host.Sql("SELECT COUNT(*) FROM fl_label_product p JOIN fl_label l ON l.Id = p.LabelId WHERE l.LabelCode = @c", ("@c", code)));
        Assert.Equal(new[] { "1" }, host.Sql("SELECT COUNT(*) FROM fl_label WHERE LabelCode = @c AND IsDeleted = 1", ("@c", code)));
        Assert.DoesNotContain(code, ListIds(await api.GetAsync($"{L}?productId={r.Bread}")));
        // The code of the soft-deleted label can be taken again.
        Assert.Equal(code, await Id(api, L, Label(r, code, "Again", [r.Milk])));
    }

    [Fact]
    public async Task Label_list_filters_sorts_by_a_given_column_and_pages_over_distinct_labels()
    {
        var api = host.Api();
        var r = await RefsAsync(api);
        // Apple has Milk, Banana has Bread and is disabled, and Cherry has both.
        var a = await Id(api, L, Label(r, null, "Apple", [r.Milk]));
        var b = await Id(api, L, Label(r, null, "Banana", [r.Bread], state: false));
        var c = await Id(api, L, Label(r, null, "Cherry", [r.Milk, r.Bread]));
        var url = $"{L}?labelCategoryId={r.Category}";

        // With no sorting, the answer comes in reverse creation order.
        Assert.Equal([c, b, a], ListIds(await api.GetAsync(url)));
        // This sorting text is not applied, so the default order holds.
        Assert.Equal([c, b, a], ListIds(await api.GetAsync(url + "&sorting=LabelName%3Bdrop%20table")));
        // skipCount is a 1-based page number: page 1 of size 2, sorted by name descending, is
        // Cherry and Banana, and totalPages = ceil(3 / 2) = 2.
        var page1 = await api.GetAsync(url + "&sorting=LabelName%20desc&skipCount=1&maxResultCount=2");
        Assert.Equal([c, b], ListIds(page1));
        Assert.Equal((3, 2), (Int(page1, "totalCount"), Int(page1, "totalPages")));
        var page2 = await api.GetAsync(url + "&sorting=LabelName%20desc&skipCount=2&maxResultCount=2");
        Assert.Equal([a], ListIds(page2));
        Assert.Equal(2, Int(page2, "pageIndex"));
        // Page 5 is past the end: it has no items, totalPages is 0 and pageIndex is reported as 1.
        var past = await api.GetAsync(url + "&skipCount=5&maxResultCount=2");
        Assert.Empty(ListIds(past));
        Assert.Equal((3, 0, 1), (Int(past, "totalCount"), Int(past, "totalPages"), Int(past, "pageIndex")));

        // Cherry joins to two products but is counted once.
        var byProduct = await api.GetAsync(url + $"&productId={r.Bread}&sorting=LabelName");
        Assert.Equal([b, c], ListIds(byProduct));
        Assert.Equal(2, Int(byProduct, "totalCount"));
        var (banana, cherry) = (byProduct.GetProperty("items")[0], byProduct.GetProperty("items")[1]);
        // products lists the names joined by commas, Milk first; the product category comes from
        // Milk's Dairy category.
        Assert.Equal(($"{r.MilkName},{r.BreadName}", "Dairy" + r.Tag, r.StoreName), (Text(cherry, "products"), Text(cherry, "productCategoryName"), Text(cherry, "locationName")));
        // Bread has no category, so Banana gets the placeholder text.
        Assert.Equal("无", Text(banana, "productCategoryName"));
        // The keyword matches product names without regard to case, here across all categories.
        Assert.Equal([c, b], ListIds(await api.GetAsync($"{L}?keyword={r.BreadName.ToUpperInvariant()}")));
        Assert.Equal([b], ListIds(await api.GetAsync(url + "&state=false")));
        // The filters combine, and only the two enabled labels pass state=true.
        Assert.Equal([c, a], ListIds(await api.GetAsync($"{L}?templateCode={r.Template}&labelTypeId={r.Type}&locationId={r.Store}&state=true")));

        // A category id with no row behind it is still accepted on create; listing by that id
        // returns the label with an empty category name.
        var orphan = await Id(api, L, Label(r with { Category = r.Tag + "gone" }, null, "Orphan", [r.Milk]));
        var lost = await api.GetAsync($"{L}?labelCategoryId={r.Tag}gone");
        Assert.Equal((1, orphan, ""), (Int(lost, "totalCount"), ListIds(lost).Single(), Text(lost.GetProperty("items")[0], "labelCategoryName")));
    }

    [Fact]
    public async Task Label_create_and_update_refuse_missing_fields_an_unknown_template_or_label_and_a_taken_code()
    {
        var api = host.Api();
        var r = await RefsAsync(api);
        var code = await Id(api, L, Label(r, null, "Taken", [r.Milk]));
        var milk = new[] { r.Milk };
        async Task<string> Create(object body) => await api.ErrorAsync(HttpMethod.Post, L, body);
        async Task<string> Update(string id, object body) => await api.ErrorAsync(HttpMethod.Put, $"{L}/{id}", body);

        // Each body supplies every field checked before the one it leaves out, so the messages
        // show the order of the checks: name, products, template, store, category, type.
        Assert.Equal("标签名称不能为空", await Create(Label(r, null, " ", [r.Milk])));
        Assert.Equal("标签至少需要绑定一个产品", await Create(Label(r, null, "x", [])));
        Assert.Equal("模板编码不能为空", await Create(new { labelName = "x", productIds = milk }));
        Assert.Equal("门店Id不能为空", await Create(new { labelName = "x", productIds = milk, templateCode = r.Template }));
        Assert.Equal("标签分类Id不能为空", await Create(new { labelName = "x", productIds = milk, templateCode = r.Template, locationId = r.Store }));
        Assert.Equal("标签类型Id不能为空", await Create(new { labelName = "x", productIds = milk, templateCode = r.Template, locationId = r.Store, labelCategoryId = r.Category }));
        Assert.Equal("模板不存在", await Create(Label(r, null, "x", [r.Milk], template: "NOPE")));
        // The padded code is trimmed and found to be taken.
        Assert.Equal("标签编码已存在", await Create(Label(r, $" {code} ", "x", [r.Milk])));

        // %20 decodes to a blank code, which gets its own message.
        Assert.Equal("标签Code不能为空", await api.ErrorAsync(HttpMethod.Get, $"{L}/%20"));
        Assert.Equal("标签不存在", await Update("nope", Label(r, null, "x", [r.Milk])));
        // Update applies the same product and template checks as create.
        Assert.Equal("标签至少需要绑定一个产品", await Update(code, Label(r, null, "x", [])));
        Assert.Equal("模板不存在", await Update(code, Label(r, null, "x", [r.Milk], template: "NOPE")));
    }

    [Fact]
    public async Task Preview_fills_product_price_dates_and_print_inputs_and_refuses_what_it_cannot_resolve()
    {
        var api = host.Api();
        var r = await RefsAsync(api);
        // The price in labelInfoJson is what the preview is expected to show over the print input.
        var code = await Id(api, L, Label(r, null, "Milk", [r.Milk], info: new { price = 3.5 }));
        const string url = L + "/preview";

        // A fixed base time at 14:30; the print input offers price 9 and a note.
        var preview = await api.PostAsync(url, new { labelCode = code, baseTime = "2024-03-10T14:30:00", printInputJson = new { price = 9, note = "Keep cold" } });
        // id here is the template code, returned with the template's labelType and the default
        // unit.
        Assert.Equal((r.Template, "door-tag", "inch"), (Text(preview, "id"), Text(preview, "labelType"), Text(preview, "unit")));
        var cfg = preview.GetProperty("elements").EnumerateArray().ToDictionary(e => e.GetProperty("id").GetString()!, e => e.GetProperty("configJson").GetRawText());
        // The elements come in orderNum order, not in the order RefsAsync posted them.
        Assert.Equal(["date", "product", "price", "note", "code", "time"], cfg.Keys);
        // For DATE, the base day plus offsetDays 3 moves the 10th to the 13th, which is written
        // into format; inputType is dropped.
        Assert.Equal("""{"offsetDays":3,"format":"2024-03-13"}""", cfg["date"]);
        // TEXT_PRODUCT takes the product name, and fontSize is kept.
        Assert.Equal($$"""{"text":"{{r.MilkName}}","fontSize":12}""", cfg["product"]);
        // The label's price 3.5 wins over the print input's 9.
        Assert.Equal("""{"text":"3.5"}""", cfg["price"]);
        // The PRINT_INPUT element with inputKey "note" takes that print input value, and its
        // inputType is dropped.
        Assert.Equal("""{"text":"Keep cold"}""", cfg["note"]);
        // BARCODE data is the product code, "C-Milk" plus the tag.
        Assert.Equal($$"""{"data":"C-{{r.MilkName}}"}""", cfg["code"]);
        // TIME formats the base time as 14:30.
        Assert.Equal("""{"format":"14:30"}""", cfg["time"]);

        // In orderNum order, element 1 is product and element 2 is price.
        string Shown(JsonElement p, int i) => p.GetProperty("elements")[i].GetProperty("configJson").GetProperty("text").GetString()!;
        // An explicit productId picks Bread over the label's Milk, but the price still comes from
        // labelInfoJson.
        var chosen = await api.PostAsync(url, new { labelCode = code, productId = r.Bread, printInputJson = new { price = "9.99" } });
        Assert.Equal((r.BreadName, "3.5"), (Shown(chosen, 1), Shown(chosen, 2)));
        // A label without labelInfoJson shows the print input price, 9.99.
        var linked = await api.PostAsync(url, new { labelCode = await Id(api, L, Label(r, null, "Plain", [r.Bread])), printInputJson = new { price = "9.99" } });
        Assert.Equal((r.BreadName, "9.99"), (Shown(linked, 1), Shown(linked, 2)));

        // A product list holding only a blank passes create but leaves no product for preview.
        var bare = await Id(api, L, Label(r, null, "Bare", [" "]));
        Assert.Equal("labelCode不能为空", await api.ErrorAsync(HttpMethod.Post, url, new { labelCode = " " }));
        Assert.Equal("标签不存在", await api.ErrorAsync(HttpMethod.Post, url, new { labelCode = "nope" }));
        Assert.Equal("该标签未绑定产品，无法预览", await api.ErrorAsync(HttpMethod.Post, url, new { labelCode = bare }));
        Assert.Equal("预览产品不存在", await api.ErrorAsync(HttpMethod.Post, url, new { labelCode = code, productId = "nope" }));
        // Soft-deletes the template directly in the database, so the label's reference no longer
        // resolves.
        host.Sql("UPDATE fl_label_template SET IsDeleted = 1 WHERE TemplateCode = @c", ("@c", r.Template));
        Assert.Equal("模板不存在", await api.ErrorAsync(HttpMethod.Post, url, new { labelCode = code }));
    }

    [Fact]
    public async Task Label_category_keeps_its_stores_and_appearance_lists_in_order_and_soft_deletes()
    {
        var api = host.Api();
        var r = await RefsAsync(api);
        var other = await Seed.StoreAsync(api);
        var tag = Seed.Unique("LC");
        // Sends a padded lowercase appearance word, a lowercase scope, and a store list with
        // padded duplicates and a blank.
        var first = await api.PostAsync(Cat, new
        {
            categoryCode = tag + "a", categoryName = tag + " A", buttonAppearance = " color ", availabilityType = " specified ",
            locationIds = new[] { " " + r.Store, r.Store + " ", "", other }, state = true, orderNum = 2
        });
        var id = Text(first, "id");
        // A bare word is stored as a JSON array holding the uppercase word; the scope is trimmed
        // and uppercased.
        Assert.Equal(("[\"COLOR\"]", "SPECIFIED"), (Text(first, "buttonAppearance"), Text(first, "availabilityType")));
        Assert.Equal(new[] { r.Store, other }.Order(), Strings((await api.GetAsync($"{Cat}/{id}")).GetProperty("locationIds")).Order());
        var second = await Id(api, Cat, new { categoryCode = tag + "b", categoryName = tag + " B", orderNum = 1 });

        // The lowercase keyword still matches, and page 2 of size 1 holds first.
        var list = await api.GetAsync($"{Cat}?keyword={tag.ToLowerInvariant()}&skipCount=2&maxResultCount=1");
        Assert.Equal((2, 2), (Int(list, "totalCount"), Int(list, "totalPages")));
        Assert.Equal([id], ListIds(list));

        // Switching to ALL deletes the store rows.
        var updated = await api.PutAsync($"{Cat}/{id}", new { categoryCode = tag + "a", categoryName = tag + " A", availabilityType = "ALL", orderNum = 2 });
        Assert.Empty(Strings(updated.GetProperty("locationIds")));
        Assert.Equal(new[] { "0" }, host.Sql("SELECT COUNT(*) FROM fl_label_category_location WHERE CategoryId = @c", ("@c", id)));

        await api.DeleteAsync($"{Cat}/{second}");
        Assert.Equal("标签分类不存在", await api.ErrorAsync(HttpMethod.Get, $"{Cat}/{second}"));
        // The deleted category drops out of keyword search.
        Assert.Equal([id], ListIds(await api.GetAsync($"{Cat}?keyword={tag}")));

        await api.PostAsync(L, Label(r, null, "Uses it", [r.Milk]));
        // Searching by the code prefix "C" plus the tag finds the RefsAsync category.
        var used = Assert.Single((await api.GetAsync($"{Cat}?keyword=C{r.Tag}")).GetProperty("items").EnumerateArray());
        // noOfLabels counts the label just created.
        Assert.Equal(1, used.GetProperty("noOfLabels").GetInt64());
        Assert.Equal("该标签分类已被标签引用，无法删除", await api.ErrorAsync(HttpMethod.Delete, $"{Cat}/{r.Category}"));
    }

    [Fact]
    public async Task Label_category_refuses_blank_names_bad_appearance_or_scope_duplicates_and_unknown_ids()
    {
        var api = host.Api();
        var tag = Seed.Unique("LC");
        var id = await Id(api, Cat, new { categoryCode = tag, categoryName = tag });
        var other = await Id(api, Cat, new { categoryCode = tag + "2", categoryName = tag + "2" });
        async Task<string> Create(object body) => await api.ErrorAsync(HttpMethod.Post, Cat, body);

        Assert.Equal("分类编码和名称不能为空", await Create(new { categoryCode = " ", categoryName = "x" }));
        // The value is neither valid JSON nor one of the bare words.
        Assert.Equal("按钮外观格式不正确，须为合法 JSON（或兼容旧的 TEXT/COLOR/IMAGE）", await Create(new { categoryCode = "x", categoryName = "x", buttonAppearance = "{bad" }));
        Assert.Equal("门店可用范围不合法（ALL/SPECIFIED）", await Create(new { categoryCode = "x", categoryName = "x", availabilityType = "SOME" }));
        Assert.Equal("指定门店范围时必须至少选择一个门店", await Create(new { categoryCode = "x", categoryName = "x", availabilityType = "SPECIFIED", locationIds = new[] { " " } }));
        // Codes are trimmed before the duplicate check.
        Assert.Equal("分类编码或名称已存在", await Create(new { categoryCode = $" {tag} ", categoryName = "other" }));
        Assert.Equal("标签分类不存在", await api.ErrorAsync(HttpMethod.Put, $"{Cat}/nope", new { categoryCode = "x", categoryName = "x" }));
        // Keeping its own code while taking the first category's name is a conflict.
        Assert.Equal("分类编码或名称已存在", await api.ErrorAsync(HttpMethod.Put, $"{Cat}/{other}", new { categoryCode = tag + "2", categoryName = tag }));
        // Saving a category with its own unchanged code and name is not a conflict.
        await api.PutAsync($"{Cat}/{id}", new { categoryCode = tag, categoryName = tag, orderNum = 3 });
    }

    [Fact]
    public async Task Label_types_list_in_order_count_their_labels_and_refuse_bad_input()
    {
        var api = host.Api();
        var r = await RefsAsync(api);
        var tag = Seed.Unique("LT");
        Task<string> Type(string s, int order) => Id(api, Typ, new { typeCode = tag + s, typeName = tag + " " + s, state = true, orderNum = order });
        // Created out of order as b (2), a (1), c (3).
        var (t2, t1, t3) = (await Type("b", 2), await Type("a", 1), await Type("c", 3));
        var url = $"{Typ}?typeCodeOrTypeName={tag}";

        var all = await api.GetAsync(url);
        // Listed by orderNum as t1, t2, t3; without paging, all three fit on one page.
        Assert.Equal([t1, t2, t3], ListIds(all));
        Assert.Equal((3, 3, 1), (Int(all, "totalCount"), Int(all, "pageSize"), Int(all, "totalPages")));
        // Page 2 of size 2 holds only t3, and totalPages = ceil(3 / 2) = 2.
        var page = await api.GetAsync(url + "&skipCount=2&maxResultCount=2");
        Assert.Equal([t3], ListIds(page));
        Assert.Equal(2, Int(page, "totalPages"));

        // orderNum 0 moves t3 to the front.
        Assert.Equal(tag + " z", Text(await api.PutAsync($"{Typ}/{t3}", new { typeCode = tag + "c", typeName = tag + " z", orderNum = 0 }), "typeName"));
        Assert.Equal([t3, t1, t2], ListIds(await api.GetAsync(url)));
        await api.DeleteAsync($"{Typ}/{t3}");
        Assert.Equal("标签类型不存在", await api.ErrorAsync(HttpMethod.Get, $"{Typ}/{t3}"));
        Assert.Equal([t1, t2], ListIds(await api.GetAsync(url)));

        await api.PostAsync(L, Label(r, null, "Typed", [r.Milk]));
        // Searching by the code of the RefsAsync type finds it with one label counted.
        Assert.Equal(1, (await api.GetAsync($"{Typ}?typeCodeOrTypeName=T{r.Tag}")).GetProperty("items")[0].GetProperty("noOfLabels").GetInt64());
        Assert.Equal("该标签类型已被标签引用，无法删除", await api.ErrorAsync(HttpMethod.Delete, $"{Typ}/{r.Type}"));
        Assert.Equal("类型编码和名称不能为空", await api.ErrorAsync(HttpMethod.Post, Typ, new { typeCode = "", typeName = "x" }));
        // A different code with an existing name still conflicts.
        Assert.Equal("类型编码或名称已存在", await api.ErrorAsync(HttpMethod.Post, Typ, new { typeCode = "x" + tag, typeName = tag + " a" }));
        // Changing t1's code to t2's is a conflict.
        Assert.Equal("类型编码或名称已存在", await api.ErrorAsync(HttpMethod.Put, $"{Typ}/{t1}", new { typeCode = tag + "b", typeName = "x" }));
        Assert.Equal("标签类型不存在", await api.ErrorAsync(HttpMethod.Put, $"{Typ}/nope", new { typeCode = "x", typeName = "x" }));
    }

    [Fact]
    public async Task Multiple_options_sort_by_a_mapped_column_only_and_refuse_bad_input()
    {
        var api = host.Api();
        var tag = Seed.Unique("MO");
        Task<string> Option(string s, int order, bool state = true) =>
            Id(api, Opt, new { optionCode = tag + s, optionName = s + tag, optionValuesJson = " [\"a\"] ", state, orderNum = order });
        // b has orderNum 1, a has 3 and is disabled, and c has 2.
        var (b, a, c) = (await Option("b", 1), await Option("a", 3, false), await Option("c", 2));
        var url = $"{Opt}?keyword={tag}";

        // The default order seen here is orderNum descending: a (3), c (2), b (1).
        Assert.Equal([a, c, b], ListIds(await api.GetAsync(url)));
        // With an unmapped column in it, the sorting text is not applied at all, so OptionName asc
        // has no effect.
        Assert.Equal([a, c, b], ListIds(await api.GetAsync(url + "&sorting=OptionName%20asc,%20Nope")));
        // Names descend c, b, a, so page 1 of size 2 is c and b.
        var page = await api.GetAsync(url + "&sorting=OptionName%20desc&skipCount=1&maxResultCount=2");
        Assert.Equal([c, b], ListIds(page));
        Assert.Equal((3, 2), (Int(page, "totalCount"), Int(page, "totalPages")));
        Assert.Equal([a], ListIds(await api.GetAsync(url + "&state=false")));
        Assert.Equal("[\"a\"]", Text(await api.GetAsync($"{Opt}/{a}"), "optionValuesJson"));

        // c gets orderNum 9, so after b is deleted it leads the list.
        Assert.Equal("z" + tag, Text(await api.PutAsync($"{Opt}/{c}", new { optionCode = tag + "c", optionName = "z" + tag, orderNum = 9 }), "optionName"));
        await api.DeleteAsync($"{Opt}/{b}");
        Assert.Equal([c, a], ListIds(await api.GetAsync(url)));
        Assert.Equal("多选项不存在", await api.ErrorAsync(HttpMethod.Get, $"{Opt}/{b}"));
        Assert.Equal("多选项不存在", await api.ErrorAsync(HttpMethod.Put, $"{Opt}/{b}", new { optionCode = "x", optionName = "x" }));
        Assert.Equal("多选项编码和名称不能为空", await api.ErrorAsync(HttpMethod.Post, Opt, new { optionCode = "x", optionName = " " }));
        Assert.Equal("多选项编码或名称已存在", await api.ErrorAsync(HttpMethod.Post, Opt, new { optionCode = tag + "a", optionName = "x" }));
        // c taking a's name is a conflict even with a new code.
        Assert.Equal("多选项编码或名称已存在", await api.ErrorAsync(HttpMethod.Put, $"{Opt}/{c}", new { optionCode = "x", optionName = "a" + tag }));
    }

    [Fact]
    public async Task Category_picture_upload_is_served_at_its_url_and_bad_files_or_folders_are_refused()
    {
        var anonymous = host.Api();
        // Uploading needs a signed-in caller, so a seeded member's token backs api, while
        // anonymous carries none.
        var (_, email) = await Seed.MemberAsync(anonymous, "Secret123!", [await Seed.StoreAsync(anonymous)]);
        var api = host.Api(await Seed.TokenAsync(anonymous, email, "Secret123!"));
        const string url = "/api/app/picture/category/upload";
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");
        // The anonymous call goes through SendAsync because it answers 401, which ErrorAsync would
        // reject.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.SendAsync(HttpMethod.Post, url, Form(png, "a.png"))).StatusCode);
        var sub = Seed.Unique("cat");
        // Uses an uppercase extension and a subDir with a leading backslash and a trailing slash.
        var uploaded = await api.PostAsync(url, Form(png, "Photo.PNG", $"\\{sub}/2024/"));
        var link = Text(uploaded, "url");
        // The stored link is /picture/, then the cleaned subDir, then 14 digits, an underscore, 32
        // lowercase hex characters and a lowercase .png.
        Assert.Matches($"^/picture/{sub}/2024/\\d{{14}}_[0-9a-f]{{32}}\\.png$", link);
        Assert.Equal(png.Length, uploaded.GetProperty("size").GetInt64());
        var served = await api.Client.GetAsync(link);
        Assert.Equal(HttpStatusCode.OK, served.StatusCode);
        // The served file matches the uploaded bytes exactly.
        Assert.Equal(png, await served.Content.ReadAsByteArrayAsync());

        // An empty file and a form with no file part get the same message.
        Assert.Equal("请选择要上传的图片文件", await api.ErrorAsync(HttpMethod.Post, url, Form([], "a.png")));
        Assert.Equal("请选择要上传的图片文件", await api.ErrorAsync(HttpMethod.Post, url, new MultipartFormDataContent { { new StringContent("x"), "subDir" } }));
        // One byte over 5 × 1024 × 1024.
        Assert.Equal("图片大小不能超过5MB", await api.ErrorAsync(HttpMethod.Post, url, Form(new byte[5 * 1024 * 1024 + 1], "a.png")));
        Assert.Equal("仅支持上传 jpg/jpeg/png/webp/gif 格式图片", await api.ErrorAsync(HttpMethod.Post, url, Form(png, "a.bmp")));
        // Any .. in subDir is refused.
        Assert.Equal("subDir 不能包含 ..", await api.ErrorAsync(HttpMethod.Post, url, Form(png, "a.png", "a/../../etc")));
    }

    private static MultipartFormDataContent Form(byte[] bytes, string fileName, string? subDir = null)
    {
        // The file part is named "file" and carries the given file name.
        var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", fileName } };
        if (subDir != null)
        {
            form.Add(new StringContent(subDir), "subDir");
        }

        return form;
    }

    /// <summary>
    /// A null template falls back to the RefsAsync template; store, category and type always come
    /// from r.
    /// </summary>
    private static object Label(Refs r, string? code, string? name, string[] products, string? template = null, bool state = true, object? info = null) => new
    {
        labelCode = code, labelName = name, productIds = products, templateCode = template ?? r.Template,
        locationId = r.Store, labelCategoryId = r.Category, labelTypeId = r.Type, state, labelInfoJson = info
    };

    /// <summary>A store, a label category and type, a template with one element of each kind, and two products (one in a category).</summary>
    private static async Task<Refs> RefsAsync(Api api)
    {
        var tag = Seed.Unique("");
        var store = await Seed.StoreAsync(api, "Store " + tag);
        var category = await Id(api, Cat, new { categoryCode = "C" + tag, categoryName = "Prep" + tag, state = true });
        var type = await Id(api, Typ, new { typeCode = "T" + tag, typeName = "Day" + tag, state = true });
        var dairy = await Id(api, "/api/app/product-category", new { categoryCode = "D" + tag, categoryName = "Dairy" + tag, state = true });
        var milk = await Id(api, "/api/app/product", new { productName = "Milk" + tag, productCode = "C-Milk" + tag, categoryId = dairy, state = true });
        var bread = await Id(api, "/api/app/product", new { productName = "Bread" + tag, productCode = "C-Bread" + tag, state = true });
        // Elements default to AUTO_DB as their value source, and the id doubles as the name.
        object El(string id, string type, int order, string source = "AUTO_DB", string? inputKey = null, object? config = null) =>
            new { id, elementType = type, elementName = id, valueSourceType = source, inputKey, orderNum = order, configJson = config };
        // orderNum differs from array order so that the preview's ordering is tested; the note
        // element reads the print input key "note".
        await api.PostAsync("/api/app/label-template", new
        {
            templateCode = "TPL" + tag, templateName = "Basic", labelType = "door-tag", width = 2, height = 3, state = true,
            elements = new[]
            {
                El("product", "TEXT_PRODUCT", 2, config: new { text = "", fontSize = 12 }), El("date", "DATE", 1, config: new { offsetDays = 3, inputType = "date" }),
                El("price", "TEXT_PRICE", 3), El("note", "TEXT_STATIC", 4, "PRINT_INPUT", "note", new { text = "x", inputType = "text" }),
                El("code", "BARCODE", 5), El("time", "TIME", 6)
            }
        });
        // The names are rebuilt from the tag to match the posted values.
        return new Refs(tag, store, "Store " + tag, category, type, "TPL" + tag, milk, "Milk" + tag, bread, "Bread" + tag);
    }

    /// <summary>
    /// POSTs the body, asserts success and returns the answer's id.
    /// </summary>
    private static async Task<string> Id(Api api, string url, object body) => Text(await api.PostAsync(url, body), "id");

    private static string Text(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    private static int Int(JsonElement e, string name) => e.GetProperty(name).GetInt32();

    private static List<string?> Strings(JsonElement array) => array.EnumerateArray().Select(x => x.GetString()).ToList();

    /// <summary>
    /// Returns the ids of a paged answer's items, in answer order.
    /// </summary>
    private static List<string?> ListIds(JsonElement page) => page.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("id").GetString()).ToList();
}
