// Stand-in for Yi.Framework.Rbac.Domain: the RBAC entities, on the tables User, Role, UserRole,
// RoleMenu, RoleDept and Menu.
using Microsoft.AspNetCore.Http;
using SqlSugar;
using Volo.Abp.Domain.Entities;
using Yi.Framework.Core.Helper;
using Yi.Framework.Rbac.Domain.Shared.Enums;

namespace Yi.Framework.Rbac.Domain.Entities;

[SugarTable("User")]
public class UserAggregateRoot
{
    public UserAggregateRoot() => EncryPassword = new EncryPasswordValueObject(this);

    [SugarColumn(IsPrimaryKey = true)]
    public Guid Id { get; set; }
    public bool IsDeleted { get; set; }
    public bool State { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Nick { get; set; }
    public string? Email { get; set; }
    public string? Icon { get; set; }
    public long? Phone { get; set; }
    public UserSexEnum UserSex { get; set; }
    public bool IsAdmin { get; set; }
    public DateTime CreationTime { get; set; }

    // The hash and salt columns; EncryPassword is the view the callers use.
    public string Password { get; set; } = string.Empty;
    public string Salt { get; set; } = string.Empty;

    [SugarColumn(IsIgnore = true)]
    public EncryPasswordValueObject EncryPassword { get; }

    // Replaces the plain password in EncryPassword.Password with its hash under a new salt.
    public void BuildPassword()
    {
        Salt = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        Password = MD5Helper.SHA2Encode(Password, Salt);
    }

    public bool JudgePassword(string password) => Password == MD5Helper.SHA2Encode(password, Salt);
}

public class EncryPasswordValueObject(UserAggregateRoot user)
{
    public string Password
    {
        get => user.Password;
        set => user.Password = value;
    }

    public string Salt => user.Salt;
}

[SugarTable("Role")]
public class RoleAggregateRoot : IEntity<Guid>, Volo.Abp.ISoftDelete
{
    [SugarColumn(IsPrimaryKey = true)]
    public Guid Id { get; set; }
    public string? RoleName { get; set; }
    public string? RoleCode { get; set; }
    public string? Remark { get; set; }
    public DataScopeEnum DataScope { get; set; }
    public bool State { get; set; }
    public int OrderNum { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreationTime { get; set; }
}

[SugarTable("UserRole")]
public class UserRoleEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid RoleId { get; set; }
}

// Shares the RoleMenu table with the project's RoleMenuDbEntity, which reads the ids as text.
[SugarTable("RoleMenu")]
public class RoleMenuEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public Guid Id { get; set; }
    public Guid RoleId { get; set; }
    public Guid MenuId { get; set; }
}

[SugarTable("RoleDept")]
public class RoleDeptEntity
{
    [SugarColumn(IsPrimaryKey = true)]
    public Guid Id { get; set; }
    public Guid RoleId { get; set; }
}

// Shares the Menu table with the project's MenuDbEntity, which reads the id as text.
[SugarTable("Menu")]
public class MenuAggregateRoot
{
    [SugarColumn(IsPrimaryKey = true)]
    public Guid Id { get; set; }
    public bool IsDeleted { get; set; }
}

// A login record taken from the request.
public class LoginLogAggregateRoot
{
    public string? LoginIp { get; set; }
    public string? Browser { get; set; }

    public LoginLogAggregateRoot GetInfoByHttpContext(HttpContext context)
    {
        LoginIp = context.Connection.RemoteIpAddress?.ToString();
        Browser = context.Request.Headers.UserAgent.ToString();
        return this;
    }
}
