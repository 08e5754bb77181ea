// Stand-in for Yi.Framework.Rbac.Domain.Shared: the login event.
namespace Yi.Framework.Rbac.Domain.Shared.Etos;

public class LoginEventArgs
{
    public Guid UserId { get; set; }
    public string? UserName { get; set; }
    public string? LoginIp { get; set; }
    public string? Browser { get; set; }
}
