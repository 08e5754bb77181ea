/*
 * Exercises the app sign-in and account endpoints over HTTP against the shared host of the "host"
 * collection. Each test seeds its own stores, roles, menus and members through an admin client
 * from host.Api(), then signs in through Seed and calls the endpoints with a client carrying that
 * member's token. Refusals are checked by the message that ErrorAsync reads from the error answer,
 * and missing sign-in by the 401 status that a client built without a token gets.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using Volo.Abp.Security.Claims;

namespace FoodLabeling.Tests;

/// <summary>App sign-in and account: UsAppAuthAppService and AuthSessionAppService.</summary>
[Collection("host")]
public class AuthTests(HostFixture host)
{
    /// <summary>
    /// Every seeded member gets this password. At ten characters with upper case, lower case,
    /// digits and a special character, it passes each rule that the change-password test checks, so
    /// it can also serve as the current password there.
    /// </summary>
    private const string Password = "Secret123!";

    [Fact]
    public async Task Login_by_email_or_user_name_gives_a_token_with_the_users_claims_and_bound_stores()
    {
        var api = host.Api();
        var store = await Seed.StoreAsync(api, "Downtown");
        var (userId, email) = await Seed.MemberAsync(api, Password, [store]);

        // Surrounding spaces and an upper-cased email expect login to trim its input and to match
        // the email regardless of case.
        var login = await Seed.LoginAsync(api, "  " + email.ToUpperInvariant() + " ", Password);
        // The token is only read here, not validated, so that its claims can be inspected; "sub"
        // and "email" are the AbpClaimTypes names.
        var jwt = new JwtSecurityTokenHandler().ReadJwtToken(login.GetProperty("token").GetString());
        Assert.Equal(userId, jwt.Claims.Single(c => c.Type == AbpClaimTypes.UserId).Value);
        Assert.Equal(email, jwt.Claims.Single(c => c.Type == AbpClaimTypes.Email).Value);
        Assert.Equal("us-app", jwt.Claims.Single(c => c.Type == "client_kind").Value);
        // Exactly one store is expected, the one the member was bound to in MemberAsync.
        var bound = Assert.Single(login.GetProperty("locations").EnumerateArray());
        Assert.Equal(store, bound.GetProperty("id").GetString());
        Assert.Equal("Downtown", bound.GetProperty("locationName").GetString());

        // Expects the email's part before '@' to serve as the user name, which the profile test
        // below also shows as employeeId.
        var byUserName = await Seed.LoginAsync(api, email.Split('@')[0], Password);
        Assert.False(string.IsNullOrEmpty(byUserName.GetProperty("token").GetString()));
    }

    [Fact]
    public async Task Login_refuses_blank_input_unknown_email_and_wrong_password()
    {
        var api = host.Api();
        var (_, email) = await Seed.MemberAsync(api, Password, [await Seed.StoreAsync(api)]);
        // LoginAsync on UsAppAuthAppService maps here by convention: the service name becomes
        // "us-app-auth", and "Login" matches no verb prefix, so the action is a POST with segment
        // "login".
        const string url = "/api/app/us-app-auth/login";

        Assert.Equal("请输入合理数据！", await api.ErrorAsync(HttpMethod.Post, url, new { email = " ", password = Password }));
        // An unknown email and a wrong password give the same message, so the answer does not
        // reveal which of the two failed.
        Assert.Equal("登录失败！用户名或密码错误！", await api.ErrorAsync(HttpMethod.Post, url, new { email = "nobody@example.com", password = Password }));
        Assert.Equal("登录失败！用户名或密码错误！", await api.ErrorAsync(HttpMethod.Post, url, new { email, password = "Wrong123!" }));
    }

    [Fact]
    public async Task My_stores_and_a_store_detail_with_its_manager()
    {
        var admin = host.Api();
        var store = await Seed.StoreAsync(admin, "Uptown");
        var other = await Seed.StoreAsync(admin);
        var role = await admin.PostAsync("/api/app/rbac-role", new { roleName = "Store Manager", roleCode = Seed.Unique("mgr"), state = true, orderNum = 1 });
        // This first member holds the Store Manager role at the store; the detail below expects
        // that member's name as the manager.
        await Seed.MemberAsync(admin, Password, [store], role.GetProperty("id").GetString());
        var (_, email) = await Seed.MemberAsync(admin, Password, [store]);
        // The caller is the second member, who has no role and is bound only to store, so other
        // stays unbound.
        var api = host.Api(await Seed.TokenAsync(admin, email, Password));

        var mine = await api.GetAsync("/api/app/us-app-auth/my-locations");
        var only = Assert.Single(mine.EnumerateArray());
        Assert.Equal(store, only.GetProperty("id").GetString());
        // This relies on the address that Seed.StoreAsync gives to each store.
        Assert.Contains("Austin", only.GetProperty("fullAddress").GetString());

        var detail = await api.GetAsync($"/api/app/us-app-auth/location-detail/{store}");
        Assert.Equal("Uptown", detail.GetProperty("locationName").GetString());
        Assert.Equal("Ann Baker", detail.GetProperty("managerName").GetString());
        // Operating hours are never set, so the answer is expected to show the none marker instead
        // of a blank.
        Assert.Equal("无", detail.GetProperty("operatingHours").GetString());

        Assert.Equal("当前账号未绑定该门店，无法查看", await api.ErrorAsync(HttpMethod.Get, $"/api/app/us-app-auth/location-detail/{other}"));
        // A value that is not a Guid is expected to come back with the service's own refusal
        // message.
        Assert.Equal("无效的门店标识", await api.ErrorAsync(HttpMethod.Get, "/api/app/us-app-auth/location-detail/not-a-guid"));
        // A fresh client without a token is expected to be stopped by authentication with 401, not
        // by the error answer.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Api().SendAsync(HttpMethod.Get, "/api/app/us-app-auth/my-locations")).StatusCode);
    }

    [Fact]
    public async Task My_profile_shows_name_roles_and_blank_fields_as_none()
    {
        var admin = host.Api();
        var role = await admin.PostAsync("/api/app/rbac-role", new { roleName = "Cook", roleCode = "cook", state = true, orderNum = 3 });
        var (_, email) = await Seed.MemberAsync(admin, Password, [await Seed.StoreAsync(admin)], role.GetProperty("id").GetString());

        var profile = await host.Api(await Seed.TokenAsync(admin, email, Password)).GetAsync("/api/app/us-app-auth/my-profile");
        Assert.Equal("Ann Baker", profile.GetProperty("fullName").GetString());
        Assert.Equal(email, profile.GetProperty("email").GetString());
        Assert.Equal(email.Split('@')[0], profile.GetProperty("employeeId").GetString());
        // With a single role, both the display text and the primary code are expected to come from
        // that role.
        Assert.Equal("Cook", profile.GetProperty("roleDisplay").GetString());
        Assert.Equal("cook", profile.GetProperty("primaryRoleCode").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Api().SendAsync(HttpMethod.Get, "/api/app/us-app-auth/my-profile")).StatusCode);
    }

    [Fact]
    public async Task Change_password_checks_its_rules_in_order_then_only_the_new_password_signs_in()
    {
        var admin = host.Api();
        var (_, email) = await Seed.MemberAsync(admin, Password, [await Seed.StoreAsync(admin)]);
        var api = host.Api(await Seed.TokenAsync(admin, email, Password));
        const string url = "/api/app/us-app-auth/change-password";
        async Task<string> Refused(string current, string next, string confirm) =>
            await api.ErrorAsync(HttpMethod.Post, url, new { currentPassword = current, newPassword = next, confirmNewPassword = confirm });

        // Each case breaks only the rule at its position and passes every earlier one; for
        // example, "Ab1!" has both confirmations equal and differs from the current password, so
        // it first fails the 8-character rule.
        Assert.Equal("请填写当前密码、新密码与确认密码", await Refused(Password, "", ""));
        Assert.Equal("新密码与确认密码不一致", await Refused(Password, "Newpass1!", "Newpass2!"));
        Assert.Equal("新密码不能与当前密码相同", await Refused(Password, Password, Password));
        Assert.Equal("新密码至少 8 位", await Refused(Password, "Ab1!", "Ab1!"));
        Assert.Equal("新密码需包含大写字母", await Refused(Password, "newpass1!", "newpass1!"));
        Assert.Equal("新密码需包含小写字母", await Refused(Password, "NEWPASS1!", "NEWPASS1!"));
        Assert.Equal("新密码需包含至少一个数字", await Refused(Password, "Newpass!!", "Newpass!!"));
        Assert.Equal("新密码需包含至少一个特殊字符", await Refused(Password, "Newpass12", "Newpass12"));
        // A wrong current password is reported only after a new password that passes all of its
        // rules, so this check comes after the format checks.
        Assert.Equal("登录失败！用户名或密码错误！", await Refused("Wrong123!", "Newpass1!", "Newpass1!"));

        await api.PostAsync(url, new { currentPassword = Password, newPassword = "Newpass1!", confirmNewPassword = "Newpass1!" });
        Assert.False(string.IsNullOrEmpty(await Seed.TokenAsync(admin, email, "Newpass1!")));
        // After the change, the old password has to fail the same way an unknown one does.
        Assert.Equal("登录失败！用户名或密码错误！",
            await admin.ErrorAsync(HttpMethod.Post, "/api/app/us-app-auth/login", new { email, password = Password }));
    }

    [Fact]
    public async Task My_menus_come_through_my_role_as_a_tree_and_logout_answers_true()
    {
        var admin = host.Api();
        // Creates a menu and returns its id; a null parentId makes it a top-level menu.
        async Task<string> Menu(string name, string? parentId, int order, string code) =>
            (await admin.PostAsync("/api/app/rbac-menu", new { menuName = name, parentId, menuType = 1, menuSource = 0, permissionCode = code, orderNum = order, state = true }))
            .GetProperty("id").GetString()!;
        var root = await Menu("Labels", null, 1, "label:view");
        var childLow = await Menu("Print", root, 1, "label:print");
        var childHigh = await Menu("Design", root, 9, "label:design");
        // This top-level menu is never granted to the role, so it must not appear in the member's
        // codes or tree.
        await Menu("Not granted", null, 5, "secret:view");
        var role = (await admin.PostAsync("/api/app/rbac-role", new { roleName = "Staff", roleCode = Seed.Unique("staff"), state = true }))
            .GetProperty("id").GetString();
        await admin.PostAsync("/api/app/rbac-role-menu/set", new { roleId = role, menuIds = new[] { root, childLow, childHigh } });
        var (userId, email) = await Seed.MemberAsync(admin, Password, [await Seed.StoreAsync(admin)], role);
        var api = host.Api(await Seed.TokenAsync(admin, email, Password));

        var menus = await api.GetAsync("/api/app/auth-session/my-menus");
        Assert.Equal(userId, menus.GetProperty("user").GetProperty("id").GetString());
        // Only the three granted menus count, and their codes are expected in this alphabetical
        // order.
        Assert.Equal(["label:design", "label:print", "label:view"],
            menus.GetProperty("permissionCodes").EnumerateArray().Select(x => x.GetString()));
        var tree = Assert.Single(menus.GetProperty("menus").EnumerateArray());
        // A single root is expected, and its children Design (orderNum 9) before Print (orderNum
        // 1), that is, by descending orderNum.
        Assert.Equal(["Design", "Print"], tree.GetProperty("children").EnumerateArray().Select(x => x.GetProperty("menuName").GetString()));

        Assert.True((await api.PostAsync("/api/app/auth-session/logout")).GetBoolean());
        // The 401 comes from a new client with no token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Api().SendAsync(HttpMethod.Get, "/api/app/auth-session/my-menus")).StatusCode);
    }
}
