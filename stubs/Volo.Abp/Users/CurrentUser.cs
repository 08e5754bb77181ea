// Stand-in for Volo.Abp.Users (Volo.Abp.Security): the signed-in user, read from the request's claims.
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Volo.Abp.Security.Claims;

namespace Volo.Abp.Users;

/// <summary>
/// This is a subset of ABP's ICurrentUser, which also has IsAuthenticated, Email, TenantId,
/// IsInRole and more.
/// </summary>
public interface ICurrentUser
{
    Guid? Id { get; }
    string? UserName { get; }
    string[] Roles { get; }
    Claim? FindClaim(string claimType);
    Claim[] FindClaims(string claimType);
}

public class CurrentUser(IHttpContextAccessor httpContextAccessor) : ICurrentUser
{
    public Guid? Id => Guid.TryParse(FindClaim(AbpClaimTypes.UserId)?.Value, out var id) ? id : null;

    public string? UserName => FindClaim(AbpClaimTypes.UserName)?.Value;

    public string[] Roles => FindClaims(AbpClaimTypes.Role).Select(c => c.Value).Distinct().ToArray();

    public Claim? FindClaim(string claimType) => httpContextAccessor.HttpContext?.User.FindFirst(claimType);

    public Claim[] FindClaims(string claimType) =>
        httpContextAccessor.HttpContext?.User.FindAll(claimType).ToArray() ?? [];
}
