/*
 * Exercises the team-member, role, menu and role-menu endpoints end to end against the shared
 * host. Each test seeds its own stores, roles and members with unique names. Lists are filtered by
 * a per-test tag or name prefix so rows from other tests don't change the expected order. Helpers
 * at the bottom build request bodies, create fixtures, build Excel workbooks in memory with
 * ClosedXML, and flatten JSON replies into pipe-joined strings or sorted id lists, so each
 * assertion is one comparison. One test runs against a derived host with overridden batch-import
 * settings.
 */
using System.Text.Json;
using ClosedXML.Excel;
using FoodLabeling.Application.Options;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace FoodLabeling.Tests;

/// <summary>Team and access: TeamMemberAppService, RbacRoleAppService, RbacMenuAppService, RbacRoleMenuAppService.</summary>
[Collection("host")]
public class TeamAccessTests(HostFixture host)
{
    /// <summary>
    /// Used by MemberAsync and the first test, so sign-in checks can reuse it.
    /// </summary>
    private const string Password = "Secret123!";
    private const string Members = "/api/app/team-member";
    private const string Import = Members + "/import-team-members-batch";
    private const string Bulk = Members + "/team-members-bulk";
    private const string Template = Members + "/download-team-member-import-template";
    private const string Roles = "/api/app/rbac-role";
    private const string Menus = "/api/app/rbac-menu";
    private const string RoleMenus = "/api/app/rbac-role-menu";

    [Fact]
    public async Task Member_is_created_updated_and_deleted_and_signs_in_with_its_password()
    {
        var api = host.Api();
        // Three stores so the update can swap the set from s1,s2 to s2,s3 and the last update can
        // shrink it to s3.
        var (s1, s2, s3) = (await Seed.StoreAsync(api), await Seed.StoreAsync(api), await Seed.StoreAsync(api));
        var role = await RoleAsync(api, Seed.Unique("Runner "));
        var user = Seed.Unique("tm");
        // Name and user name are padded with spaces; the reply shows them trimmed.
        var created = await api.PostAsync(Members, Body(" Ann Tate ", $" {user} ", $"{user}@example.com", Password, role, [s1, s2], 5550123));
        var id = created.GetProperty("id").GetString()!;
        Assert.Equal($"Ann Tate|{user}|{role}|5550123", Props(created, "fullName", "userName", "roleId", "phone"));
        // Stores and Sorted both sort the ids, so the check ignores the order in which the server
        // returns stores.
        Assert.Equal(Sorted(s1, s2), Stores(created));
        await Seed.TokenAsync(api, $"{user}@example.com", Password);

        // Updates with a new email, an empty password and no role.
        var updated = await api.PutAsync($"{Members}/{id}", Body("Ann Tull", user, $"{user}@test.com", "", null, [s3, s2]));
        // The reply's roleId is JSON null, which JsonElement.ToString prints as an empty string.
        Assert.Equal("", Props(updated, "roleId"));
        Assert.Equal(Sorted(s2, s3), Strings(updated.GetProperty("locationIds")).Order());
        // The first password still signs in under the new email, so an empty password on update
        // leaves the password unchanged.
        await Seed.TokenAsync(api, $"{user}@test.com", Password);
        // A non-empty password on update replaces the old one. The old one then gets the same
        // login error as any wrong password.
        await api.PutAsync($"{Members}/{id}", Body("Ann Tull", user, $"{user}@test.com", "Other123!", role, [s3]));
        Assert.Equal("登录失败！用户名或密码错误！", await LoginErrorAsync(api, $"{user}@test.com", Password));
        await Seed.TokenAsync(api, $"{user}@test.com", "Other123!");

        await api.DeleteAsync($"{Members}/{id}");
        Assert.Equal("成员不存在", await api.ErrorAsync(HttpMethod.Get, $"{Members}/{id}"));
        // Once deleted, the member can't sign in and gets the same error as a bad password.
        Assert.Equal("登录失败！用户名或密码错误！", await LoginErrorAsync(api, $"{user}@test.com", "Other123!"));
        await api.DeleteAsync($"{Members}/{id}");
    }

    [Fact]
    public async Task Member_list_filters_sorts_and_pages()
    {
        var api = host.Api();
        var (a, b) = (await Seed.StoreAsync(api), await Seed.StoreAsync(api));
        var role = await RoleAsync(api, Seed.Unique("Lister "));
        var tag = Seed.Unique("lst");
        // Created in the order Ann, Bob, Cy. Ann has a role and both stores, Bob is inactive in
        // store b only, and Cy has store a only.
        var ann = await MemberAsync(api, "Ann", tag + "a", role, [a, b]);
        var bob = await MemberAsync(api, "Bob", tag + "b", null, [b], state: false);
        var cy = await MemberAsync(api, "Cy", tag + "c", null, [a]);
        // skipCount acts as a page number here: page 1 with a page size of 10 holds all three
        // members.
        async Task<JsonElement> List(string query) => await api.GetAsync($"{Members}?skipCount=1&maxResultCount=10&keyword={tag}{query}");
        static string[] Ids(JsonElement page) => Strings(page.GetProperty("items"), "id");

        // With no sorting the newest member comes first: Cy, Bob, Ann.
        Assert.Equal([cy, bob, ann], Ids(await List("")));
        Assert.Equal([bob], Ids(await List("&state=false")));
        Assert.Equal([ann], Ids(await List($"&roleId={role}")));
        var inB = await List($"&locationId={b}");
        Assert.Equal([bob, ann], Ids(inB));
        // items[1] is Ann, who has stores a and b, yet only b is listed. A store filter narrows
        // the stores shown, unlike the unfiltered page below.
        Assert.Equal([b], Stores(inB.GetProperty("items")[1]));
        Assert.Equal([ann, bob, cy], Ids(await List("&sorting=Name")));
        // Name%3B decodes to "Name;". With it the list keeps the default newest-first order.
        Assert.Equal([cy, bob, ann], Ids(await List("&sorting=Name%3B")));

        // Page 2 of size 2 over Cy, Bob, Ann holds only Ann. That gives pageIndex 2, totalCount 3
        // and totalPages 2.
        var page2 = await api.GetAsync($"{Members}?skipCount=2&maxResultCount=2&keyword={tag}");
        Assert.Equal([ann], Ids(page2));
        Assert.Equal("2|3|2", Props(page2, "pageIndex", "totalCount", "totalPages"));
        Assert.Equal(Sorted(a, b), Stores(page2.GetProperty("items")[0]));
    }

    [Fact]
    public async Task Member_with_no_or_unknown_stores_is_refused_and_a_refused_update_changes_nothing()
    {
        var api = host.Api();
        var store = await Seed.StoreAsync(api);
        var user = Seed.Unique("bad");
        // Neither refused create saves anything, so the same user name is still free for the
        // member made below.
        Assert.Equal("成员必须至少分配一个门店", await api.ErrorAsync(HttpMethod.Post, Members, Body("X", user, null, Password, null, [])));
        // One unknown store id refuses the whole request, even though the other store exists.
        Assert.Equal("存在无效门店，请刷新后重试", await api.ErrorAsync(HttpMethod.Post, Members, Body("X", user, null, Password, null, [store, Guid.NewGuid().ToString()])));

        var role = await RoleAsync(api, Seed.Unique("Keeper "));
        var url = $"{Members}/{await MemberAsync(api, "Kim", user, role, [store])}";
        // A null store list is refused with the same message as an empty one.
        Assert.Equal("成员必须至少分配一个门店", await api.ErrorAsync(HttpMethod.Put, url, Body("Y", user, null, "", null, null)));
        // An unknown member id is reported as not found even when the store list is valid.
        Assert.Equal("成员不存在", await api.ErrorAsync(HttpMethod.Put, $"{Members}/{Guid.NewGuid()}", Body("Y", user, null, "", null, [store])));
        Assert.Equal("存在无效门店，请刷新后重试", await api.ErrorAsync(HttpMethod.Put, url, Body("Yan", user, null, "", null, ["nope"])));
        // After the refused updates the name, role and stores are as first saved. Props prints the
        // locationIds array as raw JSON text.
        var kept = await api.GetAsync(url);
        Assert.Equal($"Kim|{role}|[\"{store}\"]", Props(kept, "fullName", "roleId", "locationIds"));
        Assert.Equal("成员不存在", await api.ErrorAsync(HttpMethod.Get, $"{Members}/{Guid.NewGuid()}"));
    }

    [Fact]
    public async Task Member_whose_store_rows_are_gone_is_shown_no_stores()
    {
        var api = host.Api();
        var id = await MemberAsync(api, "Lee", Seed.Unique("gone"), null, [await Seed.StoreAsync(api)]);
        // Soft-deletes the member's store links directly in the database, going round the API.
        host.Sql("UPDATE userlocation SET IsDeleted = 1 WHERE UserId = @u", ("@u", id));

        var member = await api.GetAsync($"{Members}/{id}");
        // Both the id list and the store details come back as empty arrays, so links flagged
        // deleted are not shown.
        Assert.Equal("[]|[]", Props(member, "locationIds", "assignedLocations"));
    }

    [Fact]
    public async Task Import_template_download_is_the_shipped_workbook()
    {
        // The template is fetched with POST, not GET.
        var response = await host.Api().SendAsync(HttpMethod.Post, Template);
        Assert.Equal("Team-Member-批量导入模板.xlsx", response.Content.Headers.ContentDisposition!.FileNameStar);
        var root = host.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath;
        // The reply must match, byte for byte, the file in the batchImportOfFiles folder under the
        // content root.
        Assert.Equal(File.ReadAllBytes(Path.Combine(root, "batchImportOfFiles", "Team-Member-批量导入模板.xlsx")), await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task Import_creates_members_with_the_default_password_and_reports_bad_rows()
    {
        var api = host.Api();
        // The local StoreAsync also returns the store code, which the spreadsheet rows refer to.
        var ((a, codeA), b) = (await StoreAsync(api, "Pier"), await Seed.StoreAsync(api));
        var roleName = Seed.Unique("Line Cook ");
        var role = await RoleAsync(api, roleName);
        var tag = Seed.Unique("imp");
        var missing = Guid.NewGuid();
        // Rows are numbered from the header as row 1: Eve 2, Fay 3, the empty row 4, Bad 5, Gus 6,
        // Hal 7. Eve's role is the name upper-cased with spaces removed and still matches. Her
        // stores mix a "code - name" entry and a bare id, split by a semicolon.
        var result = await ImportAsync(api, Workbook(
            ["Name", "Email", "Username", "Password", "Phone", "Role", "Locations", "Status"],
            ["Eve", $"eve{tag}@example.com", "", "", "+1 (555) 010-2000", roleName.ToUpperInvariant().Replace(" ", ""), $"{codeA} - Pier; {b}", ""],
            ["Fay", $"fay{tag}@example.com", $"fay{tag}", "Own12345!", "", roleName, b, "No"],
            [],
            ["Bad", "", "", "", "abc", "Nobody", "", ""],
            ["Gus", $"gus{tag}@example.com", "", "", "", roleName, "NOPE" + tag, ""],
            ["Hal", $"hal{tag}@example.com", "", "", "", roleName, missing.ToString(), ""]));

        // failCount counts error entries, not rows: five for row 5 plus one each for rows 6 and 7
        // gives 7. The empty row 4 adds neither a success nor an error.
        Assert.Equal("2|7", Props(result, "successCount", "failCount"));
        Assert.Equal([
            "5 第 5 行：Email 不能为空", "5 第 5 行：登录账号不能为空（可填 UserName 列，否则使用 Email）", "5 第 5 行：Phone 格式不正确（需为数字）",
            "5 第 5 行：未找到角色「Nobody」，请与系统角色名称一致", "5 第 5 行：Assigned Locations 不能为空（多个门店可用分号、竖线或换行分隔）",
            $"6 未找到门店编码：NOPE{tag}", $"7 无效门店 Id：{missing}"], Errors(result));

        var list = (await api.GetAsync($"{Members}?skipCount=1&maxResultCount=10&keyword={tag}&sorting=Name")).GetProperty("items");
        // Eve had no user name, password or status. Her user name falls back to the email, her
        // phone keeps only its digits, and the blank status makes her active.
        Assert.Equal($"Eve|eve{tag}@example.com|15550102000|{role}|True", Props(list[0], "fullName", "userName", "phone", "roleId", "state"));
        Assert.Equal(Sorted(a, b), Stores(list[0]));
        // The status "No" makes Fay inactive.
        Assert.Equal($"Fay|fay{tag}|False", Props(list[1], "fullName", "userName", "state"));

        // Eve was imported without a password, so she signs in with the configured default.
        var password = host.Services.GetRequiredService<IOptions<FoodLabelingBatchImportOptions>>().Value.TeamMemberImportDefaultPassword;
        await Seed.TokenAsync(api, $"eve{tag}@example.com", password);
    }

    [Fact]
    public async Task Import_refuses_missing_wrong_or_big_files_and_bad_headers()
    {
        var api = host.Api();
        // An empty form has no file field at all.
        Assert.Equal("请上传 Excel 文件（form 字段名：file）", await api.ErrorAsync(HttpMethod.Post, Import, new MultipartFormDataContent()));
        // The content is a valid .xlsx workbook, so this refusal comes from the .xls file name.
        Assert.Equal("仅支持 .xlsx 格式的 Excel 文件", await api.ErrorAsync(HttpMethod.Post, Import, Upload(Workbook(["Name", "Email"]), "old.xls")));
        // The limit is 10 × 1024 × 1024 bytes, and this upload is one byte over it.
        Assert.Equal("文件过大，最大允许 10 MB", await api.ErrorAsync(HttpMethod.Post, Import, Upload(new byte[10 * 1024 * 1024 + 1], "big.xlsx")));

        // An empty first array leaves row 1 blank, which is reported as an empty header on row 1.
        Assert.Equal(["1 表头为空"], Errors(await ImportAsync(api, Workbook([], ["Ann", "a@example.com"]))));
        // Headers that are neither Name and Email nor accepted synonyms fail the file as one error
        // on row 1. That one error is the single failure counted.
        var noColumns = await ImportAsync(api, Workbook(["Full Name", "Mail"], ["Ann", "a@example.com"]));
        Assert.Equal(["1 未找到「Name」与「Email」列（或同义表头），请使用官方模板"], Errors(noColumns));
        Assert.Equal("0|1", Props(noColumns, "successCount", "failCount"));
    }

    [Fact]
    public async Task Limits_template_and_default_password_follow_the_settings()
    {
        const string section = "FoodLabeling:BatchImport:";
        // Builds a derived host with a one-row import limit, a one-item bulk limit and a template
        // folder that doesn't exist. The using disposes it when the test ends.
        using var limited = host.WithWebHostBuilder(b => b.UseSetting(section + "MaxImportRows", "1")
            .UseSetting(section + "MaxBulkUpdateItems", "1").UseSetting(section + "TemplateDirectory", "/no-such-folder"));
        var api = new Api(limited.CreateClient());
        var store = await Seed.StoreAsync(api);
        var roleName = Seed.Unique("Limit ");
        await RoleAsync(api, roleName);
        var tag = Seed.Unique("lim");
        var rows = Workbook(["Name", "Email", "Role", "Locations"], ["One", $"one{tag}@example.com", roleName, store], ["Two", $"two{tag}@example.com", roleName, store]);

        // Two data rows meet a limit of 1: row 2 is imported, and row 3, the first one over,
        // carries the error.
        var result = await ImportAsync(api, rows);
        Assert.Equal("1", Props(result, "successCount"));
        Assert.Equal(["3 已超过单次导入上限 1 行，后续行已忽略"], Errors(result));
        // The limit error comes back instead of per-item results, even though neither random id
        // exists.
        Assert.Equal("单次批量编辑最多允许 1 条，请分批提交", await api.ErrorAsync(HttpMethod.Put, Bulk, new { items = new[] { new { id = Guid.NewGuid() }, new { id = Guid.NewGuid() } } }));
        Assert.Equal("模板文件不存在：/no-such-folder/Team-Member-批量导入模板.xlsx", await api.ErrorAsync(HttpMethod.Post, Template));

        var config = limited.Services.GetRequiredService<IConfiguration>();
        // Changing configuration on the running host shows on the next request, and a value of
        // only whitespace counts as not configured.
        config[section + "TemplateDirectory"] = " ";
        Assert.Equal("未配置批量导入模板目录 FoodLabeling:BatchImport:TemplateDirectory", await api.ErrorAsync(HttpMethod.Post, Template));
        config[section + "TeamMemberImportDefaultPassword"] = " ";
        // The missing default password is reported once, as row 0, with no per-row errors, though
        // this workbook was imported above.
        Assert.Equal(["0 未配置默认导入密码 FoodLabeling:BatchImport:TeamMemberImportDefaultPassword"], Errors(await ImportAsync(api, rows)));
    }

    [Fact]
    public async Task Bulk_update_saves_each_member_and_reports_failures()
    {
        var api = host.Api();
        var store = await Seed.StoreAsync(api);
        var role = await RoleAsync(api, Seed.Unique("Bulk "));
        var user = Seed.Unique("blk");
        var (one, two) = (await MemberAsync(api, "One", user + "1", null, [store]), await MemberAsync(api, "Two", user + "2", null, [store]));

        // Items are numbered from 1 by position, counting the null and empty-id entries, so the
        // failures land on items 3, 4 and 6.
        var result = await api.PutAsync(Bulk, new
        {
            items = new object?[]
            {
                new { id = one, fullName = "One Renamed", userName = user + "1", state = true, roleId = role, locationIds = new[] { store } },
                null,
                new { id = two },
                new { id = Guid.NewGuid(), locationIds = new[] { store } },
                new { id = Guid.Empty },
                new { id = two, fullName = "Two Renamed", userName = user + "2", state = true, locationIds = new[] { Guid.NewGuid() } }
            }
        });
        // The null item 2 and the Guid.Empty item 5 are skipped without an error, which leaves 1
        // success and 3 failures.
        Assert.Equal("1|3", Props(result, "successCount", "failCount"));
        Assert.Equal(["3 成员必须至少分配一个门店", "4 成员不存在", "6 存在无效门店，请刷新后重试"], Errors(result));
        // Item 6 was refused, so Two keeps its name.
        Assert.Equal("Two", Props(await api.GetAsync($"{Members}/{two}"), "fullName"));
        var renamed = await api.GetAsync($"{Members}/{one}");
        Assert.Equal($"One Renamed|{role}", Props(renamed, "fullName", "roleId"));

        Assert.Equal("请至少提交一条编辑数据（items 不能为空）", await api.ErrorAsync(HttpMethod.Put, Bulk, new { items = Array.Empty<object>() }));
        // A list made only of null items and empty ids is refused as a whole, unlike the mixed
        // list above.
        Assert.Equal("没有有效的成员 Id（请为待保存行填写 id）", await api.ErrorAsync(HttpMethod.Put, Bulk, new { items = new object?[] { null, new { id = Guid.Empty } } }));
    }

    [Fact]
    public async Task Export_pdf_shows_the_filtered_members_as_a_table()
    {
        var api = host.Api();
        var (store, code) = await StoreAsync(api, "Harbor");
        var roleName = Seed.Unique("R");
        var role = await RoleAsync(api, roleName);
        var tag = Seed.Unique("pdf");
        await MemberAsync(api, "Pdf Ann", tag + "a", role, [store], 5550199);
        // Bob has no phone and no role, to show how empty cells print.
        await MemberAsync(api, "Pdf Bob", tag + "b", null, [store], state: false);

        // Sorting by Name desc puts Bob before Ann.
        var response = await api.SendAsync(HttpMethod.Post, $"{Members}/export-team-members-pdf?keyword={tag}&sorting=Name%20desc");
        Assert.Equal("application/pdf", response.Content.Headers.ContentType!.MediaType);
        // The file name carries a timestamp as year-month-day_hour-minute-second.
        Assert.Matches(@"^team-members_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.pdf$", response.Content.Headers.ContentDisposition!.FileNameStar);
        // PdfText.Runs gives the text runs in order; trimming removes the padding around each run.
        var lines = PdfText.Runs(await response.Content.ReadAsByteArrayAsync()).Select(x => x.Trim()).ToArray();

        // The first seven runs are the title and the six column headers. After them, Bob's empty
        // phone and role print the same placeholder text, and state prints as Active or Inactive.
        Assert.Equal(["Team Members", "Name", "Email", "Phone", "Role", "Assigned Locations", "Status"], lines[..7]);
        // Cells that wrap come as several runs, so the rows are compared as one text.
        Assert.Equal(string.Concat("Pdf Bob", $"{tag}b@example.com", "无", "无", $"{code} - Harbor", "Inactive",
            "Pdf Ann", $"{tag}a@example.com", "5550199", roleName, $"{code} - Harbor", "Active"), string.Concat(lines[7..]));
    }

    [Fact]
    public async Task Roles_are_listed_read_updated_deleted_and_checked()
    {
        var api = host.Api();
        var tag = Seed.Unique("role");
        // The padded name, code and remark come back trimmed.
        var created = await api.PostAsync(Roles, new { roleName = $" {tag} Chef ", roleCode = $" {tag}chef ", remark = " hot ", dataScope = 2, state = true, orderNum = 5 });
        var chef = created.GetProperty("id").GetString()!;
        Assert.Equal($"{tag} Chef|{tag}chef|hot|2", Props(created, "roleName", "roleCode", "remark", "dataScope"));
        var porter = (await api.PostAsync(Roles, new { roleName = $"{tag} Porter", roleCode = $"{tag}porter", state = false, orderNum = 1 })).GetProperty("id").GetString()!;
        // Role lists are filtered on the tag in the role name, which keeps other tests' roles out.
        async Task<string[]> List(string query) => Strings((await api.GetAsync($"{Roles}?skipCount=1&maxResultCount=10&roleName={tag}{query}")).GetProperty("items"), "id");

        // Porter, with order 1, is listed ahead of Chef, with order 5.
        Assert.Equal([porter, chef], await List(""));
        Assert.Equal([porter], await List("&state=false"));
        // A partial code matches: "{tag}ch" finds only Chef.
        Assert.Equal([chef], await List($"&roleCode={tag}ch"));
        // Both skipCount/maxResultCount and pageNum/pageSize are sent. With a size of 1, page 2 of
        // the two roles holds Chef.
        var page = await api.GetAsync($"{Roles}?skipCount=2&maxResultCount=1&roleName={tag}&pageNum=2&pageSize=1");
        Assert.Equal([chef], Strings(page.GetProperty("items"), "id"));
        Assert.Equal("2|2|1", Props(page, "totalCount", "pageIndex", "pageSize"));

        var menu = await MenuAsync(api, Seed.Unique("Menu "));
        await api.PostAsync($"{RoleMenus}/set", new { roleId = chef, menuIds = new[] { menu } });
        Assert.Equal([menu], Strings((await api.GetAsync($"{Roles}/{chef}")).GetProperty("menuIds")));
        // The update body carries no menuIds, yet the reply still lists the menu granted before.
        var updated = await api.PutAsync($"{Roles}/{chef}", new { roleName = $"{tag} Head Chef", roleCode = $"{tag}head", dataScope = 1, state = false, orderNum = 9 });
        Assert.Equal($"{tag} Head Chef|{tag}head|9|[\"{menu}\"]", Props(updated, "roleName", "roleCode", "orderNum", "menuIds"));

        var member = await MemberAsync(api, "Cook", Seed.Unique("rm"), chef, [await Seed.StoreAsync(api)]);
        // The id list names Chef twice, and the delete is still accepted.
        await api.CallAsync(HttpMethod.Delete, Roles, new[] { chef, chef });
        Assert.Equal("角色不存在", await api.ErrorAsync(HttpMethod.Get, $"{Roles}/{chef}"));
        Assert.Equal([porter], await List(""));
        // Deleting the role also clears its menu grants and removes it from the member.
        Assert.Equal(0, (await api.GetAsync($"{RoleMenus}/menu-ids?roleId={chef}")).GetArrayLength());
        Assert.Equal("", Props(await api.GetAsync($"{Members}/{member}"), "roleId"));
        // A deleted role's code still counts as taken.
        Assert.Equal("角色名称或编码已存在", await api.ErrorAsync(HttpMethod.Post, Roles, new { roleName = "Other " + tag, roleCode = $"{tag}head" }));

        var own = $"{Roles}/{porter}";
        Assert.Equal("角色名称不能为空", await api.ErrorAsync(HttpMethod.Post, Roles, new { roleName = " ", roleCode = tag + "x" }));
        Assert.Equal("角色编码不能为空", await api.ErrorAsync(HttpMethod.Post, Roles, new { roleName = tag + " X", roleCode = " " }));
        // Takes the code tag+"x", so Porter can't switch to it below.
        await RoleAsync(api, tag + " X", tag + "x");
        Assert.Equal("角色名称或编码已存在", await api.ErrorAsync(HttpMethod.Put, own, new { roleName = tag + " Porter", roleCode = tag + "x" }));
        // Saving a role with its own current name and code is not counted as a clash.
        await api.PutAsync(own, new { roleName = tag + " Porter", roleCode = tag + "porter", remark = "same name and code" });
        Assert.Equal("角色不存在", await api.ErrorAsync(HttpMethod.Put, $"{Roles}/{Guid.NewGuid()}", new { roleName = "Y", roleCode = "y" }));
    }

    [Fact]
    public async Task Menus_are_managed_and_built_into_a_tree()
    {
        var api = host.Api();
        var tag = Seed.Unique("mn");
        // A blank parentId is stored as "0", and the name and permission code are trimmed.
        var created = await api.PostAsync(Menus, new { menuName = $" {tag} Root ", parentId = " ", permissionCode = " root:view ", orderNum = 2 });
        var root = created.GetProperty("id").GetString()!;
        Assert.Equal($"{tag} Root|0|root:view", Props(created, "menuName", "parentId", "permissionCode"));
        var low = await MenuAsync(api, $"{tag} Low", root, 1);
        var high = await MenuAsync(api, $"{tag} High", root, 8);
        // A parent that doesn't exist and the empty GUID both leave the menu at the top of the
        // tree below.
        var orphan = await MenuAsync(api, $"{tag} Orphan", Guid.NewGuid().ToString(), 3);
        var zero = await MenuAsync(api, $"{tag} Zero", Guid.Empty.ToString(), 4);
        // Keeps only this test's menus, picked by name prefix, in reply order.
        async Task<JsonElement[]> Mine(string url) => (await api.GetAsync(url)).EnumerateArray().Where(m => m.GetProperty("menuName").GetString()!.StartsWith(tag)).ToArray();

        // The flat list runs in ascending order number: 1, 2, 3, 4, 8.
        Assert.Equal([low, root, orphan, zero, high], (await Mine(Menus)).Select(m => m.GetProperty("id").GetString()));
        var tree = await Mine($"{Menus}/tree");
        // The tree runs the other way, highest order number first: Zero 4, Orphan 3 and Root 2 at
        // the top, and High 8 before Low 1 under Root.
        Assert.Equal([zero, orphan, root], tree.Select(n => n.GetProperty("id").GetString()));
        Assert.Equal([high, low], Strings(tree[2].GetProperty("children"), "id"));

        // An empty parentId moves Low to the top level, now with order 6.
        var moved = await api.PutAsync($"{Menus}/{low}", new { menuName = $"{tag} Moved", parentId = "", menuType = 2, orderNum = 6, state = false });
        Assert.Equal($"0|{tag} Moved|6", Props(moved, "parentId", "menuName", "orderNum"));
        // The list also holds the same id padded with spaces and an empty id, and it is accepted.
        await api.CallAsync(HttpMethod.Delete, Menus, new[] { high, $" {high} ", "" });
        Assert.Equal("权限不存在", await api.ErrorAsync(HttpMethod.Get, $"{Menus}/{high}"));
        tree = await Mine($"{Menus}/tree");
        // Low, now order 6, heads the top level, and Root has no children left.
        Assert.Equal([low, zero, orphan, root], tree.Select(n => n.GetProperty("id").GetString()));
        Assert.Equal("[]", Props(tree[3], "children"));

        Assert.Equal("权限名称不能为空", await api.ErrorAsync(HttpMethod.Post, Menus, new { menuName = "  " }));
        Assert.Equal("权限名称不能为空", await api.ErrorAsync(HttpMethod.Put, $"{Menus}/{root}", new { menuName = "" }));
        // Updating the deleted menu gives not found.
        Assert.Equal("权限不存在", await api.ErrorAsync(HttpMethod.Put, $"{Menus}/{high}", new { menuName = "X" }));
    }

    [Fact]
    public async Task Role_menus_are_set_read_and_removed()
    {
        var api = host.Api();
        var role = await RoleAsync(api, Seed.Unique("Granted "));
        var (m1, m2, gone) = (await MenuAsync(api, "Grant 1"), await MenuAsync(api, "Grant 2"), await MenuAsync(api, "Grant gone"));
        await api.CallAsync(HttpMethod.Delete, Menus, new[] { gone });
        async Task<IEnumerable<string>> Granted(string id) => Strings(await api.GetAsync($"{RoleMenus}/menu-ids?roleId={id}")).Order();

        // Duplicates, a deleted menu and an unknown id are all sent, yet only the two live menus
        // end up granted.
        await api.PostAsync($"{RoleMenus}/set", new { roleId = role, menuIds = new[] { m1, m2, gone, m1, Guid.NewGuid().ToString() } });
        Assert.Equal(Sorted(m1, m2), await Granted(role));
        await api.CallAsync(HttpMethod.Delete, RoleMenus, new { roleId = role, menuIds = new[] { m2 } });
        Assert.Equal([m1], await Granted(role));
        // Removing an empty list changes nothing, while setting an empty list below clears every
        // grant.
        await api.CallAsync(HttpMethod.Delete, RoleMenus, new { roleId = role, menuIds = Array.Empty<string>() });
        Assert.Equal([m1], await Granted(role));
        await api.PostAsync($"{RoleMenus}/set", new { roleId = role, menuIds = Array.Empty<string>() });
        Assert.Empty(await Granted(role));

        var unknown = Guid.NewGuid().ToString();
        Assert.Equal("角色不存在", await api.ErrorAsync(HttpMethod.Post, $"{RoleMenus}/set", new { roleId = unknown, menuIds = new[] { m1 } }));
        Assert.Equal("角色不存在", await api.ErrorAsync(HttpMethod.Delete, RoleMenus, new { roleId = unknown, menuIds = new[] { m1 } }));
        // Reading grants for an unknown role gives an empty list rather than an error.
        Assert.Empty(await Granted(unknown));
    }

    /// <summary>
    /// Builds the body the member endpoints take. phone is numeric, and a null store list is sent
    /// as JSON null.
    /// </summary>
    private static object Body(string name, string user, string? email, string? password, string? roleId, string[]? stores, long? phone = null, bool state = true) =>
        new { fullName = name, userName = user, email, password, phone, state, roleId, locationIds = stores };

    private static async Task<string> MemberAsync(Api api, string name, string user, string? roleId, string[] stores, long? phone = null, bool state = true) =>
        (await api.PostAsync(Members, Body(name, user, $"{user}@example.com", Password, roleId, stores, phone, state))).GetProperty("id").GetString()!;

    /// <summary>
    /// Makes a store with only a few fields and also returns its code, because imports and the PDF
    /// refer to stores by code.
    /// </summary>
    private static async Task<(string Id, string Code)> StoreAsync(Api api, string name)
    {
        var code = Seed.Unique("S");
        var store = await api.PostAsync("/api/app/location", new { locationCode = code, locationName = name, city = "Austin", country = "US", state = true });
        return (store.GetProperty("id").GetString()!, code);
    }

    /// <summary>
    /// With no code given, a unique one is generated, so the test only chooses the name.
    /// </summary>
    private static async Task<string> RoleAsync(Api api, string name, string? code = null) =>
        (await api.PostAsync(Roles, new { roleName = name, roleCode = code ?? Seed.Unique("code"), state = true })).GetProperty("id").GetString()!;

    private static async Task<string> MenuAsync(Api api, string name, string? parentId = null, int order = 0) =>
        (await api.PostAsync(Menus, new { menuName = name, parentId, menuType = 1, orderNum = order, state = true })).GetProperty("id").GetString()!;

    /// <summary>
    /// Returns the error text for a refused login. Unlike Seed.LoginAsync, it sends no uuid or
    /// code.
    /// </summary>
    private static Task<string> LoginErrorAsync(Api api, string email, string password) =>
        api.ErrorAsync(HttpMethod.Post, "/api/app/us-app-auth/login", new { email, password });

    /// <summary>
    /// Joins the named properties with "|" using JsonElement.ToString. Strings print as their
    /// value, null as empty, true as "True" and arrays as raw JSON.
    /// </summary>
    private static string Props(JsonElement e, params string[] names) => string.Join("|", names.Select(n => e.GetProperty(n).ToString()));

    private static IEnumerable<string> Stores(JsonElement member) => Strings(member.GetProperty("assignedLocations"), "id").Order();

    private static IEnumerable<string> Sorted(params string[] ids) => ids.Order();

    /// <summary>
    /// With no property name, each array element is itself read as a string.
    /// </summary>
    private static string[] Strings(JsonElement array, string? property = null) =>
        array.EnumerateArray().Select(x => (property == null ? x : x.GetProperty(property)).GetString()!).ToArray();

    /// <summary>
    /// Each error becomes "rowNumber message", so an error on row 3 reads "3 " followed by its
    /// message.
    /// </summary>
    private static string[] Errors(JsonElement result) =>
        result.GetProperty("errors").EnumerateArray().Select(e => $"{e.GetProperty("rowNumber")} {e.GetProperty("message")}").ToArray();

    /// <summary>
    /// Writes each string array as one row from A1, the first array being the header; an empty
    /// array leaves a blank row.
    /// </summary>
    private static byte[] Workbook(params string[][] rows)
    {
        using var book = new XLWorkbook();
        book.AddWorksheet().Cell(1, 1).InsertData(rows);
        var stream = new MemoryStream();
        book.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Sends the bytes under the form field "file" with the given file name, whose extension the
    /// import checks.
    /// </summary>
    private static MultipartFormDataContent Upload(byte[] file, string name) => new() { { new ByteArrayContent(file), "file", name } };

    /// <summary>
    /// Always uploads as members.xlsx, so only the content varies between calls.
    /// </summary>
    private static Task<JsonElement> ImportAsync(Api api, byte[] workbook) => api.PostAsync(Import, Upload(workbook, "members.xlsx"));
}
