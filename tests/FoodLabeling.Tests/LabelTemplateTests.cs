/*
 * Exercises the label template endpoint end to end through the shared in-process host. Each test
 * builds its own stores, products and label types under tags from Seed.Unique, sends anonymous
 * JSON bodies, and checks the JSON answers. Through host.Sql it also checks the template row and
 * its element, location and product-default child tables. Routes take the template code, while the
 * child tables are keyed by the row's own database Id, which FullTemplateAsync reads back by SQL.
 */
using System.Text.Json;

namespace FoodLabeling.Tests;

/// <summary>Label templates: LabelTemplateAppService, whose writes span four tables in one unit of work.</summary>
[Collection("host")]
public class LabelTemplateTests(HostFixture host)
{
    private const string Url = "/api/app/label-template";

    [Fact]
    public async Task Template_is_created_with_its_elements_and_stores_and_read_by_code()
    {
        var api = host.Api();
        // Two stores, so the location list can be checked for padding, duplicates and blanks.
        var (s1, s2) = (await Seed.StoreAsync(api), await Seed.StoreAsync(api));
        var code = Seed.Unique("TPL");

        // Code and name are padded, and the store ids include a padded copy of s1, an exact
        // duplicate and a blank, so the expected stores reduce to { s1, s2 }; the elements are
        // posted out of order.
        var created = await api.PostAsync(Url, new
        {
            templateCode = $" {code} ", templateName = " Basic ", labelType = "door-tag", width = 2, height = 3,
            appliedLocationType = "SPECIFIED", appliedLocationIds = new[] { " " + s1, s1, "", s2 }, state = true,
            elements = new[] { Element("b", " Second ", 2, new { text = "hi", fontSize = 12 }), Element("a", "First", 1) }
        });
        // Answers return the code as id; unit was not sent and comes back as "inch", and a new
        // template starts at version 1.
        Assert.Equal((code, "Basic", "inch", 1), (Text(created, "id"), Text(created, "templateName"), Text(created, "unit"), created.GetProperty("versionNo").GetInt32()));
        // Both sides are sorted because only membership is checked, not order.
        Assert.Equal(new[] { s1, s2 }.Order(), Values(created, "appliedLocationIds").Order());
        Assert.Empty(Values(created, "templateProductDefaults"));

        var elements = (await api.GetAsync($"{Url}/{code}")).GetProperty("elements");
        // Read back by orderNum, so "a" (1) comes before "b" (2) even though it was posted second.
        Assert.Equal(["a", "b"], Values(elements, "id"));
        var b = elements[1];
        // Fields the request left out come back with these defaults, and the name is trimmed.
        Assert.Equal(("Second", "horizontal", "none", "FIXED"), (Text(b, "elementName"), Text(b, "rotation"), Text(b, "borderType"), Text(b, "valueSourceType")));
        // configJson is returned as a JSON object, not as a string, with its properties unchanged.
        Assert.Equal("""{"text":"hi","fontSize":12}""", b.GetProperty("configJson").GetRawText());
        // An unknown code is refused with 403 rather than 404.
        Assert.Equal("模板不存在", await api.ErrorAsync(HttpMethod.Get, $"{Url}/nope"));
    }

    [Fact]
    public async Task List_shows_live_templates_newest_edit_first_narrowed_by_keyword_and_paged()
    {
        var api = host.Api();
        var tag = Seed.Unique("L");
        // Both codes share the tag prefix, so a Keyword of the tag matches both; older is created
        // first.
        var (older, newer) = ($"{tag}A", $"{tag}B");
        await api.PostAsync(Url, new { templateCode = older, templateName = "Older" });
        await api.PostAsync(Url, new { templateCode = newer, templateName = "Newer" });

        // SkipCount acts as a 1-based page number: page 1 of size 10 holds both templates, newest
        // first.
        Assert.Equal([newer, older], Values((await api.GetAsync($"{Url}?SkipCount=1&MaxResultCount=10&Keyword={tag}")).GetProperty("items"), "id"));
        // The keyword ending in A does not match newer's code, which ends in B.
        Assert.Equal([older], Values((await api.GetAsync($"{Url}?Keyword={older}")).GetProperty("items"), "templateCode"));
        var page = await api.GetAsync($"{Url}?SkipCount=2&MaxResultCount=1&Keyword={tag}");
        // Page 2 of size 1 is the second item, older, and totalCount still counts both.
        Assert.Equal((2, 2L, older), (page.GetProperty("pageIndex").GetInt32(), page.GetProperty("totalCount").GetInt64(), Text(page.GetProperty("items")[0], "id")));
        await api.DeleteAsync($"{Url}/{newer}");
        Assert.Equal([older], Values((await api.GetAsync($"{Url}?Keyword={tag}")).GetProperty("items"), "id"));
    }

    [Fact]
    public async Task Update_rebuilds_elements_stores_and_product_defaults_and_bumps_the_version()
    {
        var api = host.Api();
        var (store, product, type) = await RefsAsync(api);
        var (code, renamed) = (Seed.Unique("TPL"), Seed.Unique("TPL"));
        // Starts with one element "a", which the update replaces.
        await api.PostAsync(Url, new { templateCode = code, templateName = "Basic", elements = new[] { Element("a", "A", 1) } });

        // Renames the code, pads unit and the first productId, and sends two product defaults, the
        // second with an explicit orderNum; "other" is not one of the created products.
        var updated = await api.PutAsync($"{Url}/{code}", new
        {
            templateCode = renamed, unit = " mm ", appliedLocationType = "SPECIFIED", appliedLocationIds = new[] { store },
            elements = new[] { Element("b", "B", 1), Element("c", "C", 2) },
            templateProductDefaults = new object[] { new { productId = $" {product} ", labelTypeId = type, defaultValues = new { price = 2 } }, new { productId = "other", labelTypeId = type, orderNum = 7 } }
        });
        // templateName was not sent and keeps "Basic"; unit is trimmed; the update takes versionNo
        // from 1 to 2.
        Assert.Equal((renamed, "Basic", "mm", 2), (Text(updated, "id"), Text(updated, "templateName"), Text(updated, "unit"), updated.GetProperty("versionNo").GetInt32()));
        Assert.Equal(["b", "c"], Values(updated.GetProperty("elements"), "id"));
        Assert.Equal([store], Values(updated, "appliedLocationIds"));
        var defaults = updated.GetProperty("templateProductDefaults");
        Assert.Equal([product, "other"], Values(defaults, "productId"));
        // The default sent without orderNum comes back as 1, and the other keeps its 7.
        Assert.Equal([1, 7], defaults.EnumerateArray().Select(d => d.GetProperty("orderNum").GetInt32()));
        Assert.Equal(2, defaults[0].GetProperty("defaultValues").GetProperty("price").GetInt32());
        // After the rename, the old code no longer resolves.
        Assert.Equal("模板不存在", await api.ErrorAsync(HttpMethod.Get, $"{Url}/{code}"));

        // Sends only a name, ALL and a store: the omitted elements are cleared, ALL drops the
        // stores even though one was sent, the omitted product defaults stay, and unit carries
        // over.
        var again = await api.PutAsync($"{Url}/{renamed}", new { templateName = "Again", appliedLocationType = "ALL", appliedLocationIds = new[] { store } });
        Assert.Equal(("Again", "mm", 3), (Text(again, "templateName"), Text(again, "unit"), again.GetProperty("versionNo").GetInt32()));
        Assert.Empty(Values(again, "elements"));
        Assert.Empty(Values(again, "appliedLocationIds"));
        Assert.Equal(2, again.GetProperty("templateProductDefaults").GetArrayLength());
        // An explicit empty list clears the product defaults, unlike an omitted one.
        Assert.Empty(Values(await api.PutAsync($"{Url}/{renamed}", new { templateProductDefaults = Array.Empty<object>() }), "templateProductDefaults"));
    }

    [Fact]
    public async Task Delete_is_refused_while_a_label_uses_the_template_else_soft_deletes_it_and_drops_its_children()
    {
        var api = host.Api();
        var (store, product, type) = await RefsAsync(api);
        var code = Seed.Unique("TPL");
        // A template with one row in each child table; id is its database Id.
        var id = await FullTemplateAsync(api, code, store, product, type);
        var category = Text(await api.PostAsync("/api/app/label-category", new { categoryCode = Seed.Unique("C"), categoryName = Seed.Unique("C") }), "id");
        // A label that points at the template by code blocks the template's deletion.
        var label = Text(await api.PostAsync("/api/app/label",
            new { labelName = "Uses it", productIds = new[] { product }, templateCode = code, locationId = store, labelCategoryId = category, labelTypeId = type }), "id");

        Assert.Equal("该模板已被标签引用，无法删除", await api.ErrorAsync(HttpMethod.Delete, $"{Url}/{code}"));
        // The refused delete changed none of the child rows (element|location|product_default).
        Assert.Equal("1|1|1", Children(id));
        // Removing the label first lets the template delete go through.
        await api.DeleteAsync($"/api/app/label/{label}");
        await api.DeleteAsync($"{Url}/{code}");
        // Deleting an already deleted template still answers with success.
        await api.DeleteAsync($"{Url}/{code}");
        Assert.Equal("模板不存在", await api.ErrorAsync(HttpMethod.Get, $"{Url}/{code}"));
        // The child rows are removed outright, while the template row stays and is flagged
        // IsDeleted.
        Assert.Equal("0|0|0", Children(id));
        Assert.Equal("1", Scalar("SELECT IsDeleted FROM fl_label_template WHERE Id = @c", id));
        // The code of a deleted template can be used again, and the new template starts over at
        // version 1.
        Assert.Equal(1, (await api.PostAsync(Url, new { templateCode = code, templateName = "Reborn" })).GetProperty("versionNo").GetInt32());
    }

    [Fact]
    public async Task Create_and_update_refuse_bad_codes_names_elements_stores_and_product_defaults()
    {
        var api = host.Api();
        var (taken, code) = (Seed.Unique("TPL"), Seed.Unique("TPL"));
        await api.PostAsync(Url, new { templateCode = taken, templateName = "Taken" });
        await api.PostAsync(Url, new { templateCode = code, templateName = "Mine" });
        // These local helpers expect a 403 and return its message; Update targets code unless
        // another id is given.
        async Task<string> Create(object body) => await api.ErrorAsync(HttpMethod.Post, Url, body);
        async Task<string> Update(object body, string? id = null) => await api.ErrorAsync(HttpMethod.Put, $"{Url}/{id ?? code}", body);
        // Builds a body holding only product defaults, one (productId, labelTypeId) pair per row.
        object Defaults(params (string P, string T)[] rows) => new { templateProductDefaults = rows.Select(x => new { productId = x.P, labelTypeId = x.T }) };

        Assert.Equal("模板编码不能为空", await Create(new { templateCode = " ", templateName = "x" }));
        Assert.Equal("模板名称不能为空", await Create(new { templateCode = "x", templateName = " " }));
        // The padded code is trimmed before the uniqueness check, so it collides with taken.
        Assert.Equal("模板编码已存在", await Create(new { templateCode = $" {taken} ", templateName = "x" }));
        Assert.Equal("组件名字不能为空", await Create(new { templateCode = Seed.Unique("TPL"), templateName = "x", elements = new[] { Element("a", " ", 1) } }));
        // Lowercase "specified" counts as SPECIFIED, and a list holding only blank ids counts as
        // no store.
        Assert.Equal("指定门店模板必须至少选择一个门店",
            await Create(new { templateCode = Seed.Unique("TPL"), templateName = "x", appliedLocationType = "specified", appliedLocationIds = new[] { " " } }));

        Assert.Equal("模板不存在", await Update(new { templateName = "x" }, "nope"));
        Assert.Equal("模板编码已存在", await Update(new { templateCode = taken }));
        Assert.Equal("组件名字不能为空", await Update(new { elements = new[] { Element("a", null, 1) } }));
        // The template holds no stores, so switching it to SPECIFIED without ids fails.
        Assert.Equal("指定门店模板必须至少选择一个门店", await Update(new { appliedLocationType = "SPECIFIED" }));
        // ("p1","t1") and (" P1","T1 ") count as one binding once they are trimmed and compared
        // without regard to case.
        Assert.Equal("模板默认值绑定重复：产品[P1]与标签类型[T1]只能存在一条", await Update(Defaults(("p1", "t1"), (" P1", "T1 "))));
        Assert.Equal("模板默认值绑定中，产品Id不能为空", await Update(Defaults((" ", "t1"))));
        Assert.Equal("模板默认值绑定中，标签类型Id不能为空", await Update(Defaults(("p1", ""))));
    }

    [Fact]
    public async Task A_write_that_fails_part_way_rolls_back_every_table_it_touched()
    {
        var api = host.Api();
        var (store, product, type) = await RefsAsync(api);
        var code = Seed.Unique("TPL");
        // Starts from a template with a row in every child table, so any partial write would show
        // in the snapshot.
        var id = await FullTemplateAsync(api, code, store, product, type);
        var before = Snapshot(id);
        async Task<string> Update(object body) => await api.ErrorAsync(HttpMethod.Put, $"{Url}/{code}", body);

        // Each fails after the template row was rewritten and some child rows deleted or inserted.
        Assert.Equal("指定门店模板必须至少选择一个门店",
            await Update(new { templateCode = Seed.Unique("TPL"), templateName = "Changed", appliedLocationType = "SPECIFIED", elements = new[] { Element("x", "X", 1) } }));
        // The first element is valid; the second has a blank name.
        Assert.Equal("组件名字不能为空", await Update(new { templateName = "Changed", elements = new[] { Element("x", "X", 1), Element("y", "", 2) } }));
        Assert.Equal("模板默认值绑定中，产品Id不能为空",
            await Update(new { templateName = "Changed", appliedLocationType = "ALL", templateProductDefaults = new[] { new { productId = "", labelTypeId = type } } }));
        // After all three failures, the text of the template row and of all three child tables is
        // the same, versionNo included.
        Assert.Equal(before, Snapshot(id));

        // A table-wide count, because the failed create never gets an Id to filter by.
        var elements = Scalar("SELECT COUNT(*) FROM fl_label_template_element");
        var failed = Seed.Unique("TPL");
        Assert.Equal("指定门店模板必须至少选择一个门店", await api.ErrorAsync(HttpMethod.Post, Url,
            new { templateCode = failed, templateName = "Never", appliedLocationType = "SPECIFIED", elements = new[] { Element("x", "X", 1) } }));
        // No row remains for the refused code, not even a soft-deleted one.
        Assert.Equal("0", Scalar("SELECT COUNT(*) FROM fl_label_template WHERE TemplateCode = @c", failed));
        // The element posted with the refused template did not stay.
        Assert.Equal(elements, Scalar("SELECT COUNT(*) FROM fl_label_template_element"));
    }

    /// <summary>
    /// Builds a TEXT_STATIC element body; a null config sends configJson as null.
    /// </summary>
    private static object Element(string id, string? name, int order, object? config = null) =>
        new { id, elementType = "TEXT_STATIC", elementName = name, orderNum = order, configJson = config };

    /// <summary>
    /// Throws if the property is missing or is not a string.
    /// </summary>
    private static string Text(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    /// <summary>The strings of an array property, or of one property of each object in an array.</summary>
    private static List<string?> Values(JsonElement e, string name) => e.ValueKind == JsonValueKind.Array
        ? e.EnumerateArray().Select(x => x.GetProperty(name).GetString()).ToList()
        : e.GetProperty(name).EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : x.GetRawText()).ToList();

    /// <summary>
    /// Creates a product, a label type and a store under one tag and returns their ids.
    /// </summary>
    private static async Task<(string Store, string Product, string Type)> RefsAsync(Api api)
    {
        var tag = Seed.Unique("");
        var product = await api.PostAsync("/api/app/product", new { productName = "Milk" + tag, productCode = "M" + tag, state = true });
        var type = await api.PostAsync("/api/app/label-type", new { typeCode = "T" + tag, typeName = "Day" + tag, state = true });
        return (await Seed.StoreAsync(api), Text(product, "id"), Text(type, "id"));
    }

    /// <summary>A template with one element, one store and one product default; returns its database id.</summary>
    private async Task<string> FullTemplateAsync(Api api, string code, string store, string product, string type)
    {
        // POST and then PUT, so the template ends at version 2 with all three kinds of child row.
        await api.PostAsync(Url, new { templateCode = code, templateName = "Kept" });
        await api.PutAsync($"{Url}/{code}", new
        {
            appliedLocationType = "SPECIFIED", appliedLocationIds = new[] { store }, elements = new[] { Element("a", "A", 1) },
            templateProductDefaults = new[] { new { productId = product, labelTypeId = type, defaultValues = new { price = 1 } } }
        });
        // This is the database Id that the child tables store as TemplateId, unlike the id in
        // answers, which is the code.
        return Scalar("SELECT Id FROM fl_label_template WHERE TemplateCode = @c", code);
    }

    /// <summary>
    /// Counts for each child table, joined in the order element|location|product_default, for
    /// example "1|1|1".
    /// </summary>
    private string Children(string templateId) => string.Join("|", new[] { "element", "location", "product_default" }
        .Select(t => Scalar($"SELECT COUNT(*) FROM fl_label_template_{t} WHERE TemplateId = @c", templateId)));

    /// <summary>Every column of the template row and of its child rows, as text.</summary>
    private string Snapshot(string templateId) => string.Join("\n", host.Sql("SELECT * FROM fl_label_template WHERE Id = @c", ("@c", templateId))
        .Concat(new[] { "element", "location", "product_default" }.SelectMany(t => host.Sql($"SELECT * FROM fl_label_template_{t} WHERE TemplateId = @c ORDER BY Id", ("@c", templateId)))));

    private string Scalar(string sql, string? value = null) => string.Join("\n", host.Sql(sql, ("@c", value)));
}
