/*
 * Serves the mobile app's authentication and self-service calls: e-mail or user-name login with an
 * optional image captcha, the user's bound store locations, a location detail view, a profile view
 * and password change. Login finds an active user and checks the salted hash. It then issues a
 * locally signed JWT plus a refresh token from the account manager, publishes a login event when a
 * request context exists, and returns the bound locations. Location bindings live in UserLocation
 * rows that hold user and location ids as text, so Guids are turned into strings before matching.
 * Each authorized method rejects calls whose CurrentUser has no Id. The display helpers turn
 * missing values into the placeholder "无" instead of null or empty.
 */
using System.Collections.Generic;
using System.Globalization;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Repositories;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using FoodLabeling.Domain.Entities;
using FoodLabeling.Application.Contracts.IServices;
using FoodLabeling.Application.Contracts.Dtos.UsAppAuth;
using Lazy.Captcha.Core;
using Mapster;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using SqlSugar;
using Volo.Abp.Application.Services;
using Volo.Abp.EventBus.Local;
using System;
using System.Linq;
using Volo.Abp;
using Volo.Abp.Security.Claims;
using Volo.Abp.Uow;
using Yi.Framework.Core.Helper;
using Yi.Framework.Rbac.Domain.Entities;
using Yi.Framework.Rbac.Domain.Managers;
using Yi.Framework.Rbac.Domain.Shared.Etos;
using Yi.Framework.Rbac.Domain.Shared.Options;
using Yi.Framework.SqlSugarCore.Abstractions;
using FoodLabeling.Application.Services.DbModels;

namespace FoodLabeling.Application.Services;

/// <summary>
/// 美国App认证服务
/// 处理移动端登录、位置绑定、个人信息与修改密码等功能
/// </summary>
public class UsAppAuthAppService : ApplicationService, IUsAppAuthAppService
{
    /// <summary>
    /// 账户管理器 - 用于创建刷新令牌等账户操作
    /// </summary>
    private readonly IAccountManager _accountManager;

    /// <summary>
    /// 用户仓储 - 用于查询用户数据
    /// </summary>
    private readonly ISqlSugarRepository<UserAggregateRoot, Guid> _userRepository;
    
    /// <summary>
    /// 数据库上下文 - 用于直接数据库操作
    /// </summary>
    private readonly ISqlSugarDbContext _dbContext;
    
    /// <summary>
    /// HTTP上下文访问器 - 用于获取请求信息
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    
    /// <summary>
    /// 图片验证码服务
    /// </summary>
    private readonly ICaptcha _captcha;
    
    /// <summary>
    /// 权限系统配置选项
    /// </summary>
    private readonly RbacOptions _rbacOptions;
    
    /// <summary>
    /// JWT配置选项
    /// </summary>
    private readonly JwtOptions _jwtOptions;

    /// <summary>
    /// 构造函数 - 依赖注入初始化
    /// </summary>
    /// <param name="accountManager">账户管理器</param>
    /// <param name="userRepository">用户仓储</param>
    /// <param name="dbContext">数据库上下文</param>
    /// <param name="httpContextAccessor">HTTP上下文访问器</param>
    /// <param name="captcha">图片验证码服务</param>
    /// <param name="jwtOptions">JWT配置选项</param>
    /// <param name="rbacOptions">权限系统配置选项</param>
    public UsAppAuthAppService(
        IAccountManager accountManager,
        ISqlSugarRepository<UserAggregateRoot, Guid> userRepository,
        ISqlSugarDbContext dbContext,
        IHttpContextAccessor httpContextAccessor,
        ICaptcha captcha,
        IOptions<JwtOptions> jwtOptions,
        IOptions<RbacOptions> rbacOptions)
    {
        // The options wrappers are unwrapped once here. The captcha switch and the JWT settings
        // are read from these copies for the life of the instance.
        _accountManager = accountManager;
        _userRepository = userRepository;
        _dbContext = dbContext;
        _httpContextAccessor = httpContextAccessor;
        _captcha = captcha;
        _jwtOptions = jwtOptions.Value;
        _rbacOptions = rbacOptions.Value;
    }

    /// <summary>
    /// 本地事件总线 - 用于发布登录事件
    /// </summary>
    protected ILocalEventBus LocalEventBus => LazyServiceProvider.LazyGetRequiredService<ILocalEventBus>();

    /// <summary>
    /// 美国App邮箱密码登录
    /// 独立于Portal登录，使用邮箱而非用户名，支持图片验证码验证
    /// </summary>
    /// <param name="input">登录输入参数，包含邮箱、密码、验证码等</param>
    /// <returns>登录结果，包含访问令牌、刷新令牌和绑定门店列表</returns>
    [AllowAnonymous]
    public virtual async Task<UsAppLoginOutputDto> LoginAsync(UsAppLoginInputVo input)
    {
        // Blank input is rejected before the captcha check and before any database work.
        if (string.IsNullOrWhiteSpace(input.Password) || string.IsNullOrWhiteSpace(input.Email))
        {
            throw new UserFriendlyException("请输入合理数据！");
        }

        // Runs before the user lookup, so when captcha is enabled a wrong code ends the request
        // before any password comparison.
        ValidationImageCaptcha(input.Uuid, input.Code);

        // The lookup matches this value against both e-mail and user name, so a user name typed
        // into the e-mail field can also log in.
        var user = await FindActiveUserByEmailAsync(input.Email.Trim());
        // Null covers unknown, soft-deleted and disabled accounts alike, because the lookup
        // filters on IsDeleted and State.
        if (user == null)
        {
            throw new UserFriendlyException("登录失败！用户名或密码错误！");
        }

        // The stored hash is the SHA2 of the supplied password with the user's own salt. An
        // unknown e-mail and a wrong password give the same message.
        if (user.EncryPassword.Password != MD5Helper.SHA2Encode(input.Password, user.EncryPassword.Salt))
        {
            throw new UserFriendlyException("登录失败！用户名或密码错误！");
        }

        // The access token is built in this class with app-specific claims, while the refresh
        // token comes from the account manager and is keyed only by the user id.
        var accessToken = CreateAppAccessToken(user);
        var refreshToken = _accountManager.CreateRefreshToken(user.Id);

        // Without an HTTP context, such as a call made outside a request, no login event is
        // published but the login still succeeds.
        if (_httpContextAccessor.HttpContext != null)
        {
            // Request details are collected into a login log entity and mapped with Mapster to the
            // event args. The authenticated user's name and id are then set on the result.
            var loginEto = new LoginLogAggregateRoot().GetInfoByHttpContext(_httpContextAccessor.HttpContext).Adapt<LoginEventArgs>();
            loginEto.UserName = user.UserName;
            loginEto.UserId = user.Id;
            // The true argument is ABP's onUnitOfWorkComplete flag, so handlers run when the
            // current unit of work completes rather than at once.
            await LocalEventBus.PublishAsync(loginEto, true);
        }

        // Loaded last; a user with no bindings still logs in and receives an empty list.
        var locations = await LoadBoundLocationsAsync(user.Id);

        return new UsAppLoginOutputDto
        {
            Token = accessToken,
            RefreshToken = refreshToken,
            Locations = locations
        };
    }

    /// <summary>
    /// 获取当前登录用户已绑定的门店列表
    /// </summary>
    /// <returns>绑定门店列表</returns>
    [Authorize]
    public virtual async Task<List<UsAppBoundLocationDto>> GetMyLocationsAsync()
    {
        // CurrentUser is built from the token's claims, and a token without a user id claim is
        // refused here.
        if (!CurrentUser.Id.HasValue)
        {
            throw new UserFriendlyException("用户未登录");
        }

        return await LoadBoundLocationsAsync(CurrentUser.Id.Value);
    }

    /// <summary>
    /// 按绑定位置的 LocationId 查询门店信息，仅允许查询当前用户已绑定的门店。
    /// </summary>
    /// <param name="locationId">位置ID</param>
    /// <returns>门店详情，包含地址、电话、管理员信息等</returns>
    [Authorize]
    public virtual async Task<UsAppLocationDetailOutputDto> GetLocationDetailAsync(string locationId)
    {
        if (!CurrentUser.Id.HasValue)
        {
            throw new UserFriendlyException("用户未登录");
        }

        // A null id becomes empty and is refused. Trimming lets a padded Guid parse. The trimmed
        // text is compared exactly with the stored LocationId text, while the location row itself
        // is fetched by the parsed Guid.
        var lid = (locationId ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(lid) || !Guid.TryParse(lid, out var locationGuid))
        {
            throw new UserFriendlyException("无效的门店标识");
        }

        var userIdStr = CurrentUser.Id.Value.ToString();
        // This is the access gate: only a binding that is not soft-deleted, for this user and this
        // location, allows the details to be read.
        var bindOk = await _dbContext.SqlSugarClient.Queryable<UserLocationDbEntity>()
            .AnyAsync(x => !x.IsDeleted && x.UserId == userIdStr && x.LocationId == lid);
        if (!bindOk)
        {
            throw new UserFriendlyException("当前账号未绑定该门店，无法查看");
        }

        // A binding can outlive its location; a soft-deleted or missing location yields null here
        // and an error instead of details.
        var locRows = await _dbContext.SqlSugarClient.Queryable<LocationAggregateRoot>()
            .Where(x => !x.IsDeleted && x.Id == locationGuid)
            .ToListAsync();
        var loc = locRows.FirstOrDefault();
        if (loc == null)
        {
            throw new UserFriendlyException("门店不存在或已删除");
        }

        // Looks through every user bound to the same location and returns placeholders, never an
        // error, when no manager qualifies.
        var (managerName, managerPhone) = await TryResolveStoreManagerAsync(lid);

        // OperatingHours is always the placeholder, because no location field is read for it. A
        // blank LocationName also falls back to the placeholder.
        var output = new UsAppLocationDetailOutputDto
        {
            LocationId = loc.Id.ToString(),
            LocationName = string.IsNullOrWhiteSpace(loc.LocationName) ? "无" : loc.LocationName.Trim(),
            FullAddress = BuildFullAddress(loc),
            StorePhone = FormatStorePhoneDisplay(loc.Phone),
            OperatingHours = "无",
            ManagerName = managerName,
            ManagerPhone = managerPhone
        };

        return output;
    }

    /// <summary>
    /// My Profile：当前登录用户信息与角色（展示「无」所有空白字段）
    /// </summary>
    /// <returns>我的个人资料，包含姓名、邮箱、电话、员工ID、角色等</returns>
    [Authorize]
    public virtual async Task<UsAppMyProfileOutputDto> GetMyProfileAsync()
    {
        if (!CurrentUser.Id.HasValue)
        {
            throw new UserFriendlyException("用户未登录");
        }

        var userId = CurrentUser.Id.Value;
        var user = await _userRepository.GetByIdAsync(userId);
        // A still-valid token can belong to a user who has since been deleted or disabled, so the
        // row is checked again.
        if (user == null || user.IsDeleted || !user.State)
        {
            throw new UserFriendlyException("用户不存在或已停用");
        }

        // Only roles that are active and not deleted are returned, ordered by OrderNum, so the
        // first row is the role with the lowest order number.
        var roleRows = await _dbContext.SqlSugarClient.Ado.SqlQueryAsync<MyProfileRoleRow>(
            @"SELECT r.RoleName, r.RoleCode
              FROM UserRole ur
              INNER JOIN Role r ON ur.RoleId = r.Id
              WHERE ur.UserId = @UserId AND r.IsDeleted = 0 AND r.State = 1
              ORDER BY r.OrderNum ASC",
            new { UserId = userId });

        // Blank names are left out of the display, but their rows still count for the primary
        // code. Example: names [null, "Cashier"] with codes ["ADM", "CSH"] give RoleDisplay
        // "Cashier" and PrimaryRoleCode "ADM".
        var roleNames = roleRows
            .Select(x => x.RoleName?.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();
        var roleDisplay = roleNames.Count == 0 ? "无" : string.Join(", ", roleNames);

        var primaryCode = roleRows.FirstOrDefault()?.RoleCode?.Trim();

        // Uses the first non-blank of Name, Nick and UserName. A blank UserName then yields an
        // empty FullName, not the placeholder.
        var fullName = !string.IsNullOrWhiteSpace(user.Name?.Trim())
            ? user.Name!.Trim()
            : !string.IsNullOrWhiteSpace(user.Nick?.Trim())
                ? user.Nick!.Trim()
                : user.UserName.Trim();

        // EmployeeId shows the login user name. PrimaryRoleCode is null rather than the
        // placeholder when no code exists.
        return new UsAppMyProfileOutputDto
        {
            FullName = fullName,
            Email = string.IsNullOrWhiteSpace(user.Email) ? "无" : user.Email!.Trim(),
            Phone = FormatPhoneDisplay(user.Phone),
            EmployeeId = string.IsNullOrWhiteSpace(user.UserName) ? "无" : user.UserName.Trim(),
            RoleDisplay = roleDisplay,
            PrimaryRoleCode = string.IsNullOrWhiteSpace(primaryCode) ? null : primaryCode
        };
    }

    /// <summary>
    /// 修改当前用户密码
    /// </summary>
    /// <param name="input">修改密码输入，包含当前密码、新密码、确认密码</param>
    [Authorize]
    [UnitOfWork]
    public virtual async Task ChangePasswordAsync(UsAppChangePasswordInputVo input)
    {
        if (input == null)
        {
            throw new UserFriendlyException("入参不能为空");
        }

        if (!CurrentUser.Id.HasValue)
        {
            throw new UserFriendlyException("用户未登录");
        }

        // Nulls become empty strings so the single whitespace check below covers null and blank
        // alike. All input checks run before any database access.
        var current = input.CurrentPassword ?? string.Empty;
        var newPwd = input.NewPassword ?? string.Empty;
        var confirm = input.ConfirmNewPassword ?? string.Empty;

        if (string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(newPwd) ||
            string.IsNullOrWhiteSpace(confirm))
        {
            throw new UserFriendlyException("请填写当前密码、新密码与确认密码");
        }

        // Ordinal comparison, so case matters: "Abc1!xyz" and "abc1!xyz" count as different.
        if (!string.Equals(newPwd, confirm, StringComparison.Ordinal))
        {
            throw new UserFriendlyException("新密码与确认密码不一致");
        }

        // Compares the typed current password with the new one; the stored hash is only checked
        // further down.
        if (string.Equals(current, newPwd, StringComparison.Ordinal))
        {
            throw new UserFriendlyException("新密码不能与当前密码相同");
        }

        // Complexity is checked before the user is loaded, so a weak password fails without a
        // database call.
        ValidateAppPasswordComplexity(newPwd);

        var userId = CurrentUser.Id.Value;
        var user = await _userRepository.GetByIdAsync(userId);
        if (user == null || user.IsDeleted || !user.State)
        {
            throw new UserFriendlyException("用户不存在或已停用");
        }

        // The entity's own JudgePassword checks the typed current password; nothing changes unless
        // it matches.
        if (!user.JudgePassword(current))
        {
            throw new UserFriendlyException("登录失败！用户名或密码错误！");
        }

        // Order matters: the new password is set on EncryPassword.Password, BuildPassword runs on
        // the entity, and only then is the user saved. The [UnitOfWork] attribute commits that
        // update when the method ends.
        user.EncryPassword.Password = newPwd;
        user.BuildPassword();
        await _userRepository.UpdateAsync(user);
    }

    /// <summary>
    /// 格式化手机号显示：International（+1 + 区号 + 号码）或 E.164；空为「无」
    /// </summary>
    /// <param name="phone">手机号（long类型）</param>
    /// <returns>格式化后的手机号字符串</returns>
    private static string FormatPhoneDisplay(long? phone)
    {
        if (phone == null)
        {
            return "无";
        }

        // Abs drops a minus sign, and the invariant culture keeps the digits ASCII. The length is
        // counted on the stored number, so any leading zero is already gone. Example: 5551234567
        // has 10 digits and becomes "+1 (555) 123-4567".
        var digits = Math.Abs(phone.Value).ToString(CultureInfo.InvariantCulture);
        if (digits.Length == 10)
        {
            return $"+1 ({digits.Substring(0, 3)}) {digits.Substring(3, 3)}-{digits.Substring(6, 4)}";
        }

        // Eleven digits starting with 1 already include the country code: 15551234567 also becomes
        // "+1 (555) 123-4567".
        if (digits.Length == 11 && digits.StartsWith("1", StringComparison.Ordinal))
        {
            return $"+1 ({digits.Substring(1, 3)}) {digits.Substring(4, 3)}-{digits.Substring(7, 4)}";
        }

        // Any other length is shown raw with a plus sign, for example 447911123456 becomes
        // "+447911123456".
        return "+" + digits;
    }

    /// <summary>
    /// 格式化门店座机显示：空、null 或全空白 → 「无」
    /// </summary>
    /// <param name="phone">电话字符串</param>
    /// <returns>格式化后的电话字符串</returns>
    private static string FormatStorePhoneDisplay(string phone)
    {
        // Only trims the value; store phone numbers are not reformatted the way user phones are.
        var t = phone?.Trim();
        return string.IsNullOrEmpty(t) ? "无" : t;
    }

    /// <summary>
    /// 按绑定门店解析 Store Manager（UserLocation × 角色含 Manager）
    /// </summary>
    /// <param name="locationIdTrimmed">门店ID</param>
    /// <returns>管理员姓名与电话的元组</returns>
    private async Task<(string managerName, string managerPhone)> TryResolveStoreManagerAsync(string locationIdTrimmed)
    {
        // Reads the distinct user ids bound to the location, as stored text. Entries that do not
        // parse as a Guid are dropped before the SQL query.
        var userIdStrs = await _dbContext.SqlSugarClient.Queryable<UserLocationDbEntity>()
            .Where(x => !x.IsDeleted && x.LocationId == locationIdTrimmed)
            .Select(x => x.UserId)
            .Distinct()
            .ToListAsync();

        var guids = userIdStrs
            .Select(s => Guid.TryParse(s, out var g) ? (Guid?)g : null)
            .Where(g => g.HasValue)
            .Select(g => g!.Value)
            .ToList();
        // With no usable ids the role query is skipped and both fields get the placeholder.
        if (guids.Count == 0)
        {
            return ("无", "无");
        }

        // A user qualifies when any active, non-deleted role has "manager" in its code or name,
        // ignoring case. Rows are sorted by Name, so the first name in order wins when several
        // users match.
        var rows = await _dbContext.SqlSugarClient.Ado.SqlQueryAsync<LocationManagerRow>(
            @"SELECT u.Name, u.Nick, u.UserName, u.Phone
              FROM User u
              INNER JOIN UserRole ur ON u.Id = ur.UserId
              INNER JOIN Role r ON ur.RoleId = r.Id
              WHERE u.IsDeleted = 0
                AND u.State = 1
                AND r.IsDeleted = 0
                AND r.State = 1
                AND (LOWER(r.RoleCode) LIKE '%manager%' OR LOWER(r.RoleName) LIKE '%manager%')
                AND u.Id IN (@UserIds)
              ORDER BY u.Name ASC",
            new { UserIds = guids });

        // A user with two manager roles appears twice, but only the first row is used.
        var first = rows.FirstOrDefault();
        if (first == null)
        {
            return ("无", "无");
        }

        string displayName;
        // Uses the same Name, Nick, UserName order as the profile, except that a null UserName
        // here gives the placeholder.
        if (!string.IsNullOrWhiteSpace(first.Name?.Trim()))
        {
            displayName = first.Name.Trim();
        }
        else if (!string.IsNullOrWhiteSpace(first.Nick?.Trim()))
        {
            displayName = first.Nick.Trim();
        }
        else
        {
            displayName = first.UserName?.Trim() ?? "无";
        }

        var phone = FormatPhoneDisplay(first.Phone);
        return (displayName, phone);
    }

    /// <summary>
    /// 构建完整地址：街道 + 城市 + 州代码 + 邮编，空值显示「无」
    /// </summary>
    /// <param name="loc">LocationAggregateRoot实体对象</param>
    /// <returns>格式化后的完整地址</returns>
    private static string BuildFullAddress(LocationAggregateRoot loc)
    {
        // Example: Street "12 Main St", City "Austin", State "TX", Zip "78701" gives "12 Main St,
        // Austin, TX 78701". With only Zip "78701" the result is "78701", and with nothing at all
        // it is the placeholder.
        var street = loc.Street?.Trim();
        var city = loc.City?.Trim();
        var state = loc.StateCode?.Trim();
        var zip = loc.ZipCode?.Trim();

        var cityState = new List<string>();
        if (!string.IsNullOrEmpty(city))
        {
            cityState.Add(city);
        }

        if (!string.IsNullOrEmpty(state))
        {
            cityState.Add(state);
        }

        var regionLine = cityState.Count > 0 ? string.Join(", ", cityState) : string.Empty;
        if (!string.IsNullOrEmpty(zip))
        {
            // The zip is joined with a space, not a comma, and stands alone when there is no city
            // or state.
            regionLine = string.IsNullOrEmpty(regionLine) ? zip : $"{regionLine} {zip}";
        }

        var parts = new List<string>();
        if (!string.IsNullOrEmpty(street))
        {
            parts.Add(street);
        }

        if (!string.IsNullOrEmpty(regionLine))
        {
            parts.Add(regionLine);
        }

        return parts.Count > 0 ? string.Join(", ", parts) : "无";
    }

    /// <summary>
    /// MyProfile页面查询用户角色时使用的数据库行结构
    /// </summary>
    private sealed class MyProfileRoleRow
    {
        /// <summary>
        /// 角色显示名称
        /// </summary>
        public string? RoleName { get; set; }
        
        /// <summary>
        /// 角色编码
        /// </summary>
        public string? RoleCode { get; set; }
    }

    /// <summary>
    /// 门店管理人员查询结果结构
    /// </summary>
    private sealed class LocationManagerRow
    {
        /// <summary>
        /// 用户姓名
        /// </summary>
        public string? Name { get; set; }
        
        /// <summary>
        /// 用户昵称
        /// </summary>
        public string? Nick { get; set; }
        
        /// <summary>
        /// 用户名/工号
        /// </summary>
        public string? UserName { get; set; }
        
        /// <summary>
        /// 手机号（long类型）
        /// </summary>
        public long? Phone { get; set; }
    }

    /// <summary>
    /// 修改密码时验证新密码复杂度
    /// 至少8个字符，包含大写、小写、数字、特殊字符各至少一个
    /// </summary>
    /// <param name="password">待验证的新密码</param>
    /// <exception cref="UserFriendlyException">密码不符合复杂度要求时抛出</exception>
    private static void ValidateAppPasswordComplexity(string password)
    {
        // Checks run in this order and only the first failure is reported. Letter and digit tests
        // are Unicode-aware. "Special" means any character that is neither a letter nor a digit, a
        // space included. Example: "Passw0rd" passes the first four checks and fails the last.
        if (password.Length < 8)
        {
            throw new UserFriendlyException("新密码至少 8 位");
        }

        if (!password.Any(char.IsUpper))
        {
            throw new UserFriendlyException("新密码需包含大写字母");
        }

        if (!password.Any(char.IsLower))
        {
            throw new UserFriendlyException("新密码需包含小写字母");
        }

        if (!password.Any(char.IsDigit))
        {
            throw new UserFriendlyException("新密码需包含至少一个数字");
        }

        if (!password.Any(c => !char.IsLetterOrDigit(c)))
        {
            throw new UserFriendlyException("新密码需包含至少一个特殊字符");
        }
    }

    /// <summary>
    /// 验证图片验证码
    /// </summary>
    /// <param name="uuid">验证码唯一标识</param>
    /// <param name="code">用户输入的验证码</param>
    /// <exception cref="UserFriendlyException">验证码错误时抛出</exception>
    private void ValidationImageCaptcha(string uuid, string code)
    {
        // With captcha disabled, uuid and code are ignored entirely, even when null.
        if (!_rbacOptions.EnableCaptcha)
        {
            return;
        }

        // The id issued with the captcha image is checked against the code the user typed.
        if (!_captcha.Validate(uuid, code, true, true))
        {
            throw new UserFriendlyException("验证码错误");
        }
    }

    /// <summary>
    /// 根据邮箱（或用户名）查询活跃用户，邮箱匹配优先
    /// </summary>
    /// <param name="email">邮箱地址</param>
    /// <returns>用户实体，未找到返回null</returns>
    private async Task<UserAggregateRoot?> FindActiveUserByEmailAsync(string email)
    {
        // Lowercased here and compared with SqlFunc.ToLower on the database side, so e-mail and
        // user-name matching ignore case.
        var normalized = email.Trim().ToLowerInvariant();
        var users = await _userRepository._DbQueryable
            .Where(u => !u.IsDeleted && u.State == true)
            .Where(u => (u.Email != null && SqlFunc.ToLower(u.Email) == normalized) ||
                        SqlFunc.ToLower(u.UserName) == normalized)
            .ToListAsync();

        // An e-mail match wins over a user-name match. Among several matches of the same kind, the
        // order the query returns decides.
        return users.FirstOrDefault(u =>
                u.Email != null && string.Equals(u.Email.Trim(), normalized, StringComparison.OrdinalIgnoreCase)) ??
            users.FirstOrDefault();
    }

    /// <summary>
    /// 生成应用端JWT访问令牌
    /// </summary>
    /// <param name="user">用户实体</param>
    /// <returns>JWT访问令牌字符串</returns>
    private string CreateAppAccessToken(UserAggregateRoot user)
    {
        // The token is signed with HMAC-SHA256 over the UTF-8 bytes of the configured SecurityKey,
        // so whatever validates these tokens needs the same key.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jwtOptions.SecurityKey));
        var signingCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);
        var claims = new List<Claim>
        {
            new(AbpClaimTypes.UserId, user.Id.ToString()),
            new(AbpClaimTypes.UserName, user.UserName),
            new("client_kind", "us-app")
        };

        // The e-mail claim is added only when the user has a non-blank e-mail.
        if (!string.IsNullOrWhiteSpace(user.Email))
        {
            claims.Add(new Claim(AbpClaimTypes.Email, user.Email!));
        }

        // Valid from now until ExpiresMinuteTime minutes later; with 30, the token expires 30
        // minutes after it is issued.
        var token = new JwtSecurityToken(_jwtOptions.Issuer, _jwtOptions.Audience, claims, DateTime.Now,
            DateTime.Now.AddMinutes(_jwtOptions.ExpiresMinuteTime), signingCredentials);
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    /// <summary>
    /// 加载用户已绑定的门店列表
    /// </summary>
    /// <param name="userId">用户ID</param>
    /// <returns>绑定门店列表</returns>
    private async Task<List<UsAppBoundLocationDto>> LoadBoundLocationsAsync(Guid userId)
    {
        // Binding rows hold the user id as text, so the Guid is converted to its default string
        // form to compare.
        var userIdStr = userId.ToString();
        var locationIds = await _dbContext.SqlSugarClient.Queryable<UserLocationDbEntity>()
            .Where(x => !x.IsDeleted && x.UserId == userIdStr)
            .Select(x => x.LocationId)
            .ToListAsync();
        // Returning here skips the location query when there are no bindings.
        if (locationIds.Count == 0)
        {
            return new List<UsAppBoundLocationDto>();
        }

        // Duplicate bindings collapse into one id, and location ids are compared in their string
        // form.
        var wanted = locationIds.Distinct().ToList();
        var locations = await _dbContext.SqlSugarClient.Queryable<LocationAggregateRoot>()
            .Where(x => !x.IsDeleted)
            .Where(x => wanted.Contains(x.Id.ToString()))
            .ToListAsync();
        // Sorted in memory by OrderNum, then LocationName. Soft-deleted locations are left out
        // even when bound, so the list can be shorter than the bindings.
        var ordered = locations.OrderBy(x => x.OrderNum).ThenBy(x => x.LocationName).ToList();
        // A null code or name becomes an empty string here, unlike the placeholder used in the
        // detail view.
        return ordered.Select(x => new UsAppBoundLocationDto
        {
            Id = x.Id.ToString(),
            LocationCode = x.LocationCode ?? string.Empty,
            LocationName = x.LocationName ?? string.Empty,
            FullAddress = BuildFullAddress(x),
            State = x.State
        }).ToList();
    }
}
