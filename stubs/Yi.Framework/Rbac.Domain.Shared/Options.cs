// Stand-in for Yi.Framework.Rbac.Domain.Shared: the options bound from "JwtOptions" and "RbacOptions".
namespace Yi.Framework.Rbac.Domain.Shared.Options;

public class JwtOptions
{
    public string SecurityKey { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string Audience { get; set; } = string.Empty;
    public long ExpiresMinuteTime { get; set; }
}

public class RbacOptions
{
    public bool EnableCaptcha { get; set; }
}
