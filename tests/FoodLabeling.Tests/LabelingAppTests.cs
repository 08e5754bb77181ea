/*
 * Integration tests for the store-side labeling endpoints, run over HTTP against the shared host
 * fixture. ShopAsync seeds a fresh store, products, template and labels through the portal client,
 * then signs in a store member whose app client makes the calls under test. Every test starts from
 * its own ShopAsync call, so records from other tests never reach its assertions even though the
 * host is shared. Results are checked in the JSON responses and also directly in the print task
 * and print data tables through host.Sql. The portal client is used as the negative case: the app
 * routes answer it with 401.
 */
using System.Net;
using System.Text.Json;

namespace FoodLabeling.Tests;

/// <summary>The labeling app: UsAppLabelingAppService and the reports' reprint.</summary>
[Collection("host")]
public class LabelingAppTests(HostFixture host)
{
    /// <summary>
    /// One password for every seeded member, so Seed.TokenAsync can sign in any account these tests
    /// create.
    /// </summary>
    private const string Password = "Secret123!";
    /// <summary>
    /// Routes under test; the reports' reprint route is called inline in the reprint test.
    /// </summary>
    private const string Print = "/api/app/us-app-labeling/print";
    private const string Preview = "/api/app/us-app-labeling/preview";
    private const string Reprint = "/api/app/us-app-labeling/reprint";
    private const string PrintLog = "/api/app/us-app-labeling/get-print-log-list";

    /// <summary>What a store's staff has: Milk (Dairy) and Bread (no category) bound to the store, one template,
    /// label L1 on Milk with product defaults, L2 on Bread, and a signed-in member of the store.</summary>
    private sealed record Shop(Api Portal, Api App, string Store, string Other, string Milk, string Bread,
        string Category, string LabelCategory, string Type, string Template, string L1, string L2, string U);

    /// <summary>
    /// Each call builds a new shop under a unique suffix u, so names, codes and label codes never
    /// collide with other tests. Setup goes through the portal client and the returned App client
    /// belongs to a member of Store only.
    /// </summary>
    private async Task<Shop> ShopAsync()
    {
        var portal = host.Api();
        var u = Seed.Unique("");
        var store = await Seed.StoreAsync(portal, "Store " + u);
        // A second store that has no products bound, used to check that labels and tasks stay tied
        // to their own store.
        var other = await Seed.StoreAsync(portal);
        // Dairy's orderNum of 2 is never compared against another product category here; only
        // Bread's missing category is ordered after it.
        var dairy = await IdAsync(portal, "/api/app/product-category", new { categoryCode = "PC" + u, categoryName = "Dairy " + u, state = true, orderNum = 2 });
        // Milk is bound to Store through locationIds at creation, while Bread on the next line is
        // bound afterwards through product-location; the tree tests show both bindings count.
        var milk = await IdAsync(portal, "/api/app/product", new { productName = "Milk " + u, productCode = "M" + u, categoryId = dairy, state = true, locationIds = new[] { store } });
        // Bread gets no categoryId, which puts it in the "无" group of the tree and gives "无" as
        // its category name in preview.
        var bread = await IdAsync(portal, "/api/app/product", new { productName = "Bread " + u, productCode = "B" + u, state = true });
        await portal.PostAsync("/api/app/product-location", new { locationId = store, productIds = new[] { bread } });
        var labelCategory = await IdAsync(portal, "/api/app/label-category", new { categoryCode = "LC" + u, categoryName = "Prep " + u, state = true, orderNum = 1 });
        var type = await IdAsync(portal, "/api/app/label-type", new { typeCode = "LT" + u, typeName = "Use By " + u, state = true, orderNum = 1 });
        var template = "TPL" + u;
        // Three elements have ids and one does not: print data rows are only written for e1, e2
        // and e3, and the DATE element's offsetDays of 3 moves the base time forward three days.
        var elements = new object[]
        {
            new { id = "e1", elementType = "TEXT_PRODUCT", elementName = "Name", valueSourceType = "AUTO_DB", orderNum = 1, configJson = new { text = "x" } },
            new { id = "e2", elementType = "DATE", elementName = "Use by", valueSourceType = "AUTO_DB", orderNum = 2, configJson = new { offsetDays = 3 } },
            new { id = "e3", elementType = "TEXT_STATIC", elementName = "Note", valueSourceType = "PRINT_INPUT", inputKey = "note", orderNum = 3, configJson = new { text = "-" } },
            new { id = "", elementType = "TEXT_STATIC", elementName = "No id", orderNum = 4, configJson = new { text = "y" } },
        };
        await portal.PostAsync("/api/app/label-template", new { templateCode = template, templateName = "Tpl " + u, unit = "inch", width = 2, height = 1, state = true, elements });
        // The PUT carries the full template again together with a default for Milk and this label
        // type, so previews and prints of Milk labels carry the note "keep cold".
        await portal.PutAsync($"/api/app/label-template/{template}", new
        {
            templateName = "Tpl " + u, unit = "inch", width = 2, height = 1, state = true, elements,
            templateProductDefaults = new[] { new { productId = milk, labelTypeId = type, defaultValues = new { note = "keep cold" } } }
        });
        // L1 and L2 share the template, label category and label type, so both land under one
        // label category node in the tree.
        await LabelAsync(portal, "L1" + u, milk, template, store, labelCategory, type);
        await LabelAsync(portal, "L2" + u, bread, template, store, labelCategory, type);
        // The member is given Store only; the token taken from its email becomes the App client.
        var (_, email) = await Seed.MemberAsync(portal, Password, [store]);
        var app = host.Api(await Seed.TokenAsync(portal, email, Password));
        return new Shop(portal, app, store, other, milk, bread, dairy, labelCategory, type, template, "L1" + u, "L2" + u, u);
    }

    /// <summary>
    /// Posts the body and reads the new record's "id" from the response; used wherever a later call
    /// needs the created key.
    /// </summary>
    private static async Task<string> IdAsync(Api api, string url, object body) =>
        (await api.PostAsync(url, body)).GetProperty("id").GetString()!;

    /// <summary>
    /// A literal JSON null body, which an anonymous object cannot produce, drives the endpoints'
    /// "入参不能为空" branch.
    /// </summary>
    private static StringContent NullBody() => new("null", System.Text.Encoding.UTF8, "application/json");

    /// <summary>
    /// Binds exactly one product to the label; state defaults to true, and the tree test passes
    /// false to create a disabled label.
    /// </summary>
    private static Task<JsonElement> LabelAsync(Api api, string code, string product, string template, string store,
        string labelCategory, string type, bool state = true) =>
        api.PostAsync("/api/app/label", new
        {
            labelCode = code, labelName = code, productIds = new[] { product }, templateCode = template,
            locationId = store, labelCategoryId = labelCategory, labelTypeId = type, state
        });

    /// <summary>A member named "admin" (admin by name), signed in.</summary>
    private async Task<Api> AdminAsync(Api portal, string store)
    {
        // The email is unique per call, while userName stays "admin"; the print log test expects
        // that name as the operator of the admin's task.
        var email = Seed.Unique("adm") + "@example.com";
        await portal.PostAsync("/api/app/team-member", new
        {
            fullName = "Boss", userName = "admin", email, password = Password, phone = 5550112, state = true, locationIds = new[] { store }
        });
        return host.Api(await Seed.TokenAsync(portal, email, Password));
    }

    /// <summary>
    /// Flattens the whole tree into one string with Node, separating label categories with "; ", so
    /// one assertion can check grouping, order and counts together.
    /// </summary>
    private static string Tree(JsonElement tree) => string.Join("; ", tree.EnumerateArray().Select(Node));

    /// <summary>A label category node as "name: product category#count[product@size(label codes)]".</summary>
    private static string Node(JsonElement c) =>
        $"{c.GetProperty("categoryName").GetString()}: " + string.Join(", ", c.GetProperty("productCategories").EnumerateArray().Select(pc =>
            $"{pc.GetProperty("name").GetString()}#{pc.GetProperty("itemCount").GetInt32()}[" + string.Join(" ", pc.GetProperty("products").EnumerateArray().Select(p =>
                $"{p.GetProperty("productName").GetString()}@{p.GetProperty("templateLabelSizeText").GetString()}(" +
                string.Join(" ", p.GetProperty("labelTypes").EnumerateArray().Select(t => t.GetProperty("labelCode").GetString())) + ")")) + "]"));

    [Fact]
    public async Task Labeling_tree_groups_the_stores_labels_by_label_category_product_category_product_and_type()
    {
        // Both labels share one label category, so the tree has a single top node holding Dairy
        // first and the "无" group second.
        var s = await ShopAsync();
        var tree = await s.App.GetAsync($"/api/app/us-app-labeling/labeling-tree?locationId={s.Store}");

        var cat = Assert.Single(tree.EnumerateArray());
        Assert.Equal(s.LabelCategory, cat.GetProperty("id").GetString());
        var dairy = cat.GetProperty("productCategories")[0];
        Assert.Equal(s.Category, dairy.GetProperty("categoryId").GetString());
        var milk = Assert.Single(dairy.GetProperty("products").EnumerateArray());
        Assert.Equal(s.Milk, milk.GetProperty("productId").GetString());
        Assert.Equal(s.Template, milk.GetProperty("templateCode").GetString());
        // The subtitle returned for a product is its product code.
        Assert.Equal("M" + s.U, milk.GetProperty("subtitle").GetString());
        Assert.Equal(s.Type, milk.GetProperty("labelTypes")[0].GetProperty("labelTypeId").GetString());
        // Bread has no product category: grouped as "无", last.
        var none = cat.GetProperty("productCategories")[1];
        Assert.Equal(JsonValueKind.Null, none.GetProperty("categoryId").ValueKind);
        // The expected group for products with no category has a null categoryId and a button
        // appearance of "TEXT".
        Assert.Equal("TEXT", none.GetProperty("buttonAppearance").GetString());
        // The size text 2"x1" comes from the inch template with width 2 and height 1; the print
        // log formats the same size as "2x1inch".
        Assert.Equal($"Prep {s.U}: Dairy {s.U}#1[Milk {s.U}@2\"x1\"({s.L1})], 无#1[Bread {s.U}@2\"x1\"({s.L2})]", Tree(tree));
    }

    [Fact]
    public async Task Labeling_tree_orders_filters_and_leaves_out_what_the_store_cannot_print()
    {
        // Each label added below carries a trailing comment naming the case it checks; only L3, L4
        // and L5 should appear in the tree.
        var s = await ShopAsync();
        var u = s.U;
        // orderNum 0 puts "Zed" ahead of the shop's category, which has orderNum 1, even though
        // the name sorts later.
        var first = await IdAsync(s.Portal, "/api/app/label-category", new { categoryCode = "LA" + u, categoryName = "Zed " + u, state = true, orderNum = 0 });
        var off = await IdAsync(s.Portal, "/api/app/label-category", new { categoryCode = "LO" + u, categoryName = "Off " + u, state = false, orderNum = 0 });
        // orderNum 0 puts this type ahead of the shop's type, which is why L3 is listed before L1
        // in Milk's node.
        var prep = await IdAsync(s.Portal, "/api/app/label-type", new { typeCode = "LP" + u, typeName = "Prep " + u, state = true, orderNum = 0 });
        // A millimetre template of 50 by 30.5 shows as "50x30.5mm", so the decimal height is kept
        // in the size text.
        await s.Portal.PostAsync("/api/app/label-template", new { templateCode = "MM" + u, templateName = "Mm " + u, unit = "mm", width = 50, height = 30.5, state = true });
        var cheese = await IdAsync(s.Portal, "/api/app/product", new { productName = "Cheese " + u, productCode = "C" + u, state = true });
        await LabelAsync(s.Portal, "L3" + u, s.Milk, s.Template, s.Store, s.LabelCategory, prep);       // second type, first by order
        await LabelAsync(s.Portal, "L4" + u, s.Milk, "MM" + u, s.Store, s.LabelCategory, s.Type);      // second template: own node
        await LabelAsync(s.Portal, "L5" + u, s.Milk, s.Template, s.Store, first, s.Type);              // category ordered first
        await LabelAsync(s.Portal, "L6" + u, s.Milk, s.Template, s.Store, s.LabelCategory, s.Type, false); // disabled label
        await LabelAsync(s.Portal, "L7" + u, s.Milk, s.Template, s.Store, off, s.Type);                // disabled category
        await LabelAsync(s.Portal, "L8" + u, s.Milk, s.Template, s.Other, s.LabelCategory, s.Type);    // another store's label
        await LabelAsync(s.Portal, "L9" + u, cheese, s.Template, s.Store, s.LabelCategory, s.Type);    // product not bound to the store
        var url = $"/api/app/us-app-labeling/labeling-tree?locationId={s.Store}";

        var tree = await s.App.GetAsync(url);
        // The first node is Zed, holding only L5, since it is the only label filed under that
        // category.
        Assert.Equal($"Zed {u}: Dairy {u}#1[Milk {u}@2\"x1\"(L5{u})]", Node(tree[0]));
        // Milk's two templates are two nodes, sorted by template id, so compare them as a set.
        var dairy = tree[1].GetProperty("productCategories")[0];
        // itemCount counts product nodes rather than products: Milk shows up twice, once per
        // template.
        Assert.Equal(2, dairy.GetProperty("itemCount").GetInt32());
        Assert.Equal(
            new[] { $"50x30.5mm:L4{u}", $"2\"x1\":L3{u},{s.L1}" }.OrderBy(x => x),
            dairy.GetProperty("products").EnumerateArray().Select(p => p.GetProperty("templateLabelSizeText").GetString() + ":" +
                string.Join(",", p.GetProperty("labelTypes").EnumerateArray().Select(t => t.GetProperty("labelCode").GetString()))).OrderBy(x => x));
        // Only two label categories remain, since the disabled category, the disabled label, the
        // other store's label and the unbound Cheese are all left out.
        Assert.Equal(2, tree.GetArrayLength());

        // keyword B plus u matches Bread's code, and the label category filter keeps the shop's
        // category only, so Milk's nodes drop out.
        Assert.Equal($"Prep {u}: 无#1[Bread {u}@2\"x1\"({s.L2})]", Tree(await s.App.GetAsync($"{url}&keyword=B{u}&labelCategoryId={s.LabelCategory}")));
        // Under the Zed category the keyword "Milk" leaves only L5.
        Assert.Equal($"Zed {u}: Dairy {u}#1[Milk {u}@2\"x1\"(L5{u})]", Tree(await s.App.GetAsync($"{url}&keyword=Milk&labelCategoryId={first}")));
        // Other's only label, L8, is on Milk, which is bound to Store alone, and the tree for
        // Other comes back empty.
        Assert.Equal(0, (await s.App.GetAsync($"/api/app/us-app-labeling/labeling-tree?locationId={s.Other}")).GetArrayLength());

        // "%20" decodes to a single space, and the endpoint treats it as a missing store id.
        Assert.Equal("门店Id不能为空", await s.App.ErrorAsync(HttpMethod.Get, "/api/app/us-app-labeling/labeling-tree?locationId=%20"));
        // The portal client is refused by the app route with 401, so the labeling endpoints need
        // the member sign-in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Portal.SendAsync(HttpMethod.Get, url)).StatusCode);
    }

    [Fact]
    public async Task Preview_renders_the_label_with_its_product_and_the_template_defaults()
    {
        var s = await ShopAsync();
        // The label code is padded with spaces; the response at the next assertion shows it
        // trimmed back to L1.
        var preview = await s.App.PostAsync(Preview, new
        {
            locationId = s.Store, labelCode = " " + s.L1 + " ", baseTime = "2025-03-10T14:30:00", printInputJson = new { note = "hello" }
        });

        Assert.Equal(s.L1, preview.GetProperty("labelCode").GetString());
        Assert.Equal(s.Template, preview.GetProperty("templateCode").GetString());
        Assert.Equal("2\"x1\"", preview.GetProperty("labelSizeText").GetString());
        Assert.Equal("Milk " + s.U, preview.GetProperty("productName").GetString());
        Assert.Equal("Dairy " + s.U, preview.GetProperty("productCategoryName").GetString());
        Assert.Equal("Prep " + s.U, preview.GetProperty("labelCategoryName").GetString());
        // The template's product default is returned on its own, separate from the rendered
        // elements.
        Assert.Equal("keep cold", preview.GetProperty("templateProductDefaultValues").GetProperty("note").GetString());
        var elements = preview.GetProperty("template").GetProperty("elements");
        // The TEXT_PRODUCT element's text is replaced by the product name.
        Assert.Equal("Milk " + s.U, elements[0].GetProperty("configJson").GetProperty("text").GetString());
        // The DATE element adds its offsetDays of 3 to baseTime and gives the resulting day as
        // "format".
        Assert.Equal("2025-03-13", elements[1].GetProperty("configJson").GetProperty("format").GetString());
        // The PRINT_INPUT element takes "note" from printInputJson, so "hello" replaces both its
        // static "-" and the "keep cold" default.
        Assert.Equal("hello", elements[2].GetProperty("configJson").GetProperty("text").GetString());

        // Another product given: its names, no defaults (they are bound to Milk), "无" for no category.
        var bread = await s.App.PostAsync(Preview, new { locationId = s.Store, labelCode = s.L1, productId = s.Bread });
        Assert.Equal("Bread " + s.U, bread.GetProperty("productName").GetString());
        Assert.Equal("无", bread.GetProperty("productCategoryName").GetString());
        Assert.Equal(JsonValueKind.Null, bread.GetProperty("templateProductDefaultValues").ValueKind);
    }

    [Fact]
    public async Task Preview_and_print_refuse_bad_input_unknown_labels_and_other_stores_labels()
    {
        var s = await ShopAsync();
        // The product id is a single space, so this label has no usable product; it triggers
        // "该标签未绑定产品，无法预览" on both endpoints.
        await LabelAsync(s.Portal, "LX" + s.U, " ", s.Template, s.Store, s.LabelCategory, s.Type); // no product bound
        // Preview and print run the same checks in the same order, so each case below gives the
        // same message on both routes.
        foreach (var url in new[] { Preview, Print })
        {
            Assert.Equal("入参不能为空", await s.App.ErrorAsync(HttpMethod.Post, url, NullBody()));
            Assert.Equal("门店Id不能为空", await s.App.ErrorAsync(HttpMethod.Post, url, new { labelCode = s.L1 }));
            Assert.Equal("labelCode不能为空", await s.App.ErrorAsync(HttpMethod.Post, url, new { locationId = s.Store, labelCode = " " }));
            Assert.Equal("标签不存在或不可用", await s.App.ErrorAsync(HttpMethod.Post, url, new { locationId = s.Store, labelCode = "nope" + s.U }));
            Assert.Equal("该标签不属于当前门店", await s.App.ErrorAsync(HttpMethod.Post, url, new { locationId = s.Other, labelCode = s.L1 }));
            Assert.Equal("该标签未绑定产品，无法预览", await s.App.ErrorAsync(HttpMethod.Post, url, new { locationId = s.Store, labelCode = "LX" + s.U }));
            // A productId that does not exist is refused even though the label itself is valid for
            // the store.
            Assert.Equal("预览产品不存在", await s.App.ErrorAsync(HttpMethod.Post, url, new { locationId = s.Store, labelCode = s.L1, productId = "nope" }));
            Assert.Equal(HttpStatusCode.Unauthorized, (await s.Portal.SendAsync(HttpMethod.Post, url, new { locationId = s.Store, labelCode = s.L1 })).StatusCode);
        }

        // A disabled label type makes its labels unavailable.
        await s.Portal.PutAsync($"/api/app/label-type/{s.Type}", new { typeCode = "LT" + s.U, typeName = "Use By " + s.U, state = false, orderNum = 1 });
        // The message for an unknown label is also returned for a label whose type has been
        // disabled.
        Assert.Equal("标签不存在或不可用", await s.App.ErrorAsync(HttpMethod.Post, Print, new { locationId = s.Store, labelCode = s.L1 }));
        // None of the refused print calls above wrote a task for the store.
        Assert.Empty(host.Sql("SELECT Id FROM fl_label_print_task WHERE LocationId = @s", ("@s", s.Store)));
    }

    [Fact]
    public async Task Print_writes_a_task_per_copy_with_the_rendered_snapshot_and_a_repeated_request_returns_the_same_tasks()
    {
        var s = await ShopAsync();
        // printerId has spaces around it; the stored row shows "p1", trimmed.
        var body = new
        {
            locationId = s.Store, labelCode = s.L1, printQuantity = 2, clientRequestId = "req" + s.U, baseTime = "2025-03-10T14:30:00",
            printInputJson = new { note = "hello" }, printerId = " p1 ", printerMac = "AA:BB"
        };
        var printed = await s.App.PostAsync(Print, body);
        var ids = printed.GetProperty("taskIds").EnumerateArray().Select(x => x.GetString()!).ToList();
        // printQuantity 2 gives two task ids, and taskId repeats the first of them.
        Assert.Equal(2, ids.Count);
        Assert.Equal(ids[0], printed.GetProperty("taskId").GetString());

        var tasks = host.Sql("SELECT Id, CopyIndex, BatchId, ClientRequestId, ProductId, Status, PrinterId, PrinterMac, PrintInputJson, TemplateProductDefaultValuesJson " +
                             "FROM fl_label_print_task WHERE LocationId = @s ORDER BY CopyIndex", ("@s", s.Store));
        var batch = printed.GetProperty("batchId").GetString();
        // Each expected row is the selected columns joined by "|": copy indexes 1 and 2 share one
        // batch and request id, start as CREATED, and keep both the print input and the template
        // defaults as JSON.
        Assert.Equal(new[]
        {
            $"{ids[0]}|1|{batch}|req{s.U}|{s.Milk}|CREATED|p1|AA:BB|{{\"note\":\"hello\"}}|{{\"note\":\"keep cold\"}}",
            $"{ids[1]}|2|{batch}|req{s.U}|{s.Milk}|CREATED|p1|AA:BB|{{\"note\":\"hello\"}}|{{\"note\":\"keep cold\"}}",
        }, tasks);
        var snapshot = JsonDocument.Parse(host.Sql("SELECT RenderTemplateJson FROM fl_label_print_task WHERE Id = @id", ("@id", ids[0]))[0]).RootElement;
        // The snapshot stored with the task has the template code as its Id.
        Assert.Equal(s.Template, snapshot.GetProperty("Id").GetString());
        // One data row per element with an id; the value is the rendered "text".
        Assert.Equal(new[] { $"e1|Milk {s.U}", "e2|<null>", "e3|hello" },
            host.Sql("SELECT ElementId, RenderValue FROM fl_label_print_data WHERE PrintTaskId = @id ORDER BY ElementId", ("@id", ids[1])));

        // The same clientRequestId with a different label and quantity 5 returns the first
        // request's tasks unchanged.
        var again = await s.App.PostAsync(Print, new { locationId = s.Store, labelCode = s.L2, printQuantity = 5, clientRequestId = "req" + s.U });
        Assert.Equal(ids, again.GetProperty("taskIds").EnumerateArray().Select(x => x.GetString()!));
        // The replayed response reports the first request's quantity of 2, not the 5 just sent.
        Assert.Equal(2, again.GetProperty("printQuantity").GetInt32());

        // There is no clientRequestId here, and a quantity of -3 is raised to 1.
        var one = await s.App.PostAsync(Print, new { locationId = s.Store, labelCode = s.L2, printQuantity = -3 });
        Assert.Equal(1, one.GetProperty("printQuantity").GetInt32());
        // 2 copies from the first print plus 1 from this one make 3; the replayed request added
        // none.
        Assert.Equal(3, host.Sql("SELECT Id FROM fl_label_print_task WHERE LocationId = @s", ("@s", s.Store)).Count);
    }

    [Fact]
    public async Task Print_log_shows_the_callers_tasks_of_the_store_and_an_admin_sees_everyones()
    {
        var s = await ShopAsync();
        // The member prints 2 copies of L1 and then 1 of L2, and the admin adds 1 more of L2
        // below; that makes 4 tasks for the store.
        await s.App.PostAsync(Print, new { locationId = s.Store, labelCode = s.L1, printQuantity = 2, printInputJson = new { note = "n" } });
        await s.App.PostAsync(Print, new { locationId = s.Store, labelCode = s.L2 });
        var admin = await AdminAsync(s.Portal, s.Store);
        await admin.PostAsync(Print, new { locationId = s.Store, labelCode = s.L2 });

        // The member sees only its own 3 tasks, so a page size of 2 leaves a single item for page
        // 2.
        var page = await s.App.PostAsync(PrintLog, new { locationId = s.Store, pageIndex = 1, pageSize = 2 });
        Assert.Equal(3, page.GetProperty("totalCount").GetInt32());
        // Items come newest first, so the member's L2 print leads page 1.
        var newest = page.GetProperty("items")[0];
        Assert.Equal(s.L2, newest.GetProperty("labelCode").GetString());
        Assert.Equal("Bread " + s.U, newest.GetProperty("productName").GetString());
        Assert.Equal("2x1inch", newest.GetProperty("labelSizeText").GetString());
        Assert.Equal("Store " + s.U, newest.GetProperty("locationName").GetString());
        var second = await s.App.PostAsync(PrintLog, new { locationId = s.Store, pageIndex = 2, pageSize = 2 });
        var last = Assert.Single(second.GetProperty("items").EnumerateArray());
        Assert.Equal(s.L1, last.GetProperty("labelCode").GetString());
        // printInputJson comes back as a JSON string rather than an object.
        Assert.Equal("{\"note\":\"n\"}", last.GetProperty("printInputJson").GetString());

        // The admin's list holds all 4 tasks of the store, with its own newest print first and
        // then the member's 3.
        var everyone = (await admin.PostAsync(PrintLog, new { locationId = s.Store, pageIndex = 1, pageSize = 10 })).GetProperty("items");
        var member = newest.GetProperty("operatorName").GetString();
        Assert.Equal(["admin", member, member, member], everyone.EnumerateArray().Select(x => x.GetProperty("operatorName").GetString()));
        var filtered = await s.App.PostAsync(PrintLog, new { locationId = s.Store, pageIndex = 1, pageSize = 10, labelCode = s.L1 });
        // The label code filter keeps only the two copies of L1.
        Assert.Equal(2, filtered.GetProperty("totalCount").GetInt32());
        // A begin time one day ahead and, on the next line, an end time one day back both exclude
        // every task printed during this test.
        Assert.Equal(0, (await s.App.PostAsync(PrintLog, new { locationId = s.Store, pageIndex = 1, pageSize = 10, beginTime = DateTime.Now.AddDays(1) })).GetProperty("totalCount").GetInt32());
        Assert.Equal(0, (await s.App.PostAsync(PrintLog, new { locationId = s.Store, pageIndex = 1, pageSize = 10, endTime = DateTime.Now.AddDays(-1) })).GetProperty("totalCount").GetInt32());
        // Store and Other keep separate logs, so Other has no tasks to show.
        Assert.Equal(0, (await s.App.PostAsync(PrintLog, new { locationId = s.Other, pageIndex = 1, pageSize = 10 })).GetProperty("totalCount").GetInt32());

        Assert.Equal("门店Id不能为空", await s.App.ErrorAsync(HttpMethod.Post, PrintLog, new { pageIndex = 1, pageSize = 10 }));
        // The portal client is refused here as well, so the log also needs the member sign-in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Portal.SendAsync(HttpMethod.Post, PrintLog, new { locationId = s.Store })).StatusCode);
    }

    [Fact]
    public async Task Reprint_copies_the_old_snapshot_and_the_reports_reprint_hands_on_to_it()
    {
        var s = await ShopAsync();
        // printQuantity is omitted, so the original print creates a single task.
        var old = (await s.App.PostAsync(Print, new
        {
            locationId = s.Store, labelCode = s.L1, baseTime = "2025-03-10T14:30:00", printInputJson = new { note = "hello" }, printerId = "p1", printerMac = "AA:BB"
        })).GetProperty("taskId").GetString()!;
        // The template changes after printing: the reprint keeps the old snapshot.
        await s.Portal.PutAsync($"/api/app/label-template/{s.Template}", new { templateName = "New", unit = "mm", width = 5, height = 5, state = true });

        // The reprint asks for 2 copies on printer p9 and sends its own clientRequestId, which the
        // replay below reuses.
        var again = await s.App.PostAsync(Reprint, new { locationId = s.Store, taskId = old, printQuantity = 2, printerId = "p9", clientRequestId = "rr" + s.U });
        var ids = again.GetProperty("taskIds").EnumerateArray().Select(x => x.GetString()!).ToList();
        Assert.Equal(2, ids.Count);
        // These columns must match the source task exactly: inputs, defaults, snapshot, label,
        // product and printer MAC are all copied over.
        const string cols = "BaseTime, PrintInputJson, TemplateProductDefaultValuesJson, RenderTemplateJson, LabelId, ProductId, PrinterMac";
        var source = host.Sql($"SELECT {cols} FROM fl_label_print_task WHERE Id = @id", ("@id", old))[0];
        foreach (var id in ids)
        {
            Assert.Equal(source, host.Sql($"SELECT {cols} FROM fl_label_print_task WHERE Id = @id", ("@id", id))[0]);
            // The new printerId "p9" replaces the old one, and each copy starts again as CREATED.
            Assert.Equal("p9|CREATED", host.Sql("SELECT PrinterId, Status FROM fl_label_print_task WHERE Id = @id", ("@id", id))[0]);
            // The data rows still hold the original rendering of Milk and "hello", even though the
            // template no longer has these elements.
            Assert.Equal(new[] { $"e1|Milk {s.U}", "e2|<null>", "e3|hello" },
                host.Sql("SELECT ElementId, RenderValue FROM fl_label_print_data WHERE PrintTaskId = @id ORDER BY ElementId", ("@id", id)));
        }

        // Reusing the reprint's clientRequestId returns its two tasks, and the quantity of 7 is
        // ignored.
        var replay = await s.App.PostAsync(Reprint, new { locationId = s.Store, taskId = old, printQuantity = 7, clientRequestId = "rr" + s.U });
        Assert.Equal(ids, replay.GetProperty("taskIds").EnumerateArray().Select(x => x.GetString()!));

        // An admin may reprint anyone's task, through the reports too; a quantity of 0 prints one.
        var admin = await AdminAsync(s.Portal, s.Store);
        // No printerId is sent here, so the task keeps "p1" from the source; the quantity of 0 is
        // raised to one copy.
        var byReports = await admin.PostAsync("/api/app/reports/reprint-print-log", new { locationId = s.Store, taskId = old, printQuantity = 0 });
        var reprinted = Assert.Single(byReports.GetProperty("taskIds").EnumerateArray()).GetString()!;
        Assert.Equal("p1", host.Sql("SELECT PrinterId FROM fl_label_print_task WHERE Id = @id", ("@id", reprinted))[0]);
        // 1 original, 2 from the reprint, none from the replay and 1 from the reports make 4.
        Assert.Equal(4, host.Sql("SELECT Id FROM fl_label_print_task WHERE LocationId = @s", ("@s", s.Store)).Count);
    }

    [Fact]
    public async Task Reprint_refuses_bad_input_unknown_tasks_other_users_tasks_other_stores_and_a_broken_snapshot()
    {
        var s = await ShopAsync();
        var task = (await s.App.PostAsync(Print, new { locationId = s.Store, labelCode = s.L1 })).GetProperty("taskId").GetString()!;
        // The colleague belongs to the same store, so the refusal below is about owning the task,
        // not about the store.
        var (_, email) = await Seed.MemberAsync(s.Portal, Password, [s.Store]);
        var colleague = host.Api(await Seed.TokenAsync(s.Portal, email, Password));

        Assert.Equal("入参不能为空", await s.App.ErrorAsync(HttpMethod.Post, Reprint, NullBody()));
        Assert.Equal("门店Id不能为空", await s.App.ErrorAsync(HttpMethod.Post, Reprint, new { taskId = task }));
        Assert.Equal("taskId不能为空", await s.App.ErrorAsync(HttpMethod.Post, Reprint, new { locationId = s.Store, taskId = " " }));
        // A task id that does not exist gives "打印任务不存在".
        Assert.Equal("打印任务不存在", await s.App.ErrorAsync(HttpMethod.Post, Reprint, new { locationId = s.Store, taskId = "nope" }));
        // A plain member cannot reprint another member's task, while the admin above could.
        Assert.Equal("无权限重打该任务", await colleague.ErrorAsync(HttpMethod.Post, Reprint, new { locationId = s.Store, taskId = task }));
        // The task belongs to Store, so asking for it under Other is refused.
        Assert.Equal("该任务不属于当前门店", await s.App.ErrorAsync(HttpMethod.Post, Reprint, new { locationId = s.Other, taskId = task }));
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Portal.SendAsync(HttpMethod.Post, Reprint, new { locationId = s.Store, taskId = task })).StatusCode);

        // Corrupting the stored snapshot makes reprint fail when it reads it, rather than
        // rendering again from the template.
        host.Sql("UPDATE fl_label_print_task SET RenderTemplateJson = 'not json' WHERE Id = @id", ("@id", task));
        Assert.Equal("历史任务渲染快照解析失败，无法重打", await s.App.ErrorAsync(HttpMethod.Post, Reprint, new { locationId = s.Store, taskId = task }));
        // Only the original task remains, so none of the refused reprints wrote a task.
        Assert.Single(host.Sql("SELECT Id FROM fl_label_print_task WHERE LocationId = @s", ("@s", s.Store)));
    }
}
