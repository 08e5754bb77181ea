// Stand-in for Volo.Abp.Security: the claim types the login writes and ICurrentUser reads. Plain JWT
// names, so they come back unchanged through a token read with MapInboundClaims = false.
namespace Volo.Abp.Security.Claims;

public static class AbpClaimTypes
{
    public const string UserId = "sub";
    public const string UserName = "unique_name";
    public const string Email = "email";
    public const string Role = "role";
}
