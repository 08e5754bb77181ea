/*
 * Shapes for the app's sign-in and account screens. Login takes an email and password with a
 * captcha id and code, and returns an access token, a refresh token and the user's bound
 * locations. The file also covers store detail, the user's own profile and a password change.
 */
namespace FoodLabeling.Application.Contracts.Dtos.UsAppAuth;

public class UsAppLoginInputVo
{
    public string? Email { get; set; }
    public string? Password { get; set; }
    /// <summary>
    /// Uuid and Code default to empty strings, unlike the nullable Email and Password.
    /// </summary>
    public string Uuid { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
}

public class UsAppLoginOutputDto
{
    public string Token { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public List<UsAppBoundLocationDto> Locations { get; set; } = new();
}

public class UsAppBoundLocationDto
{
    public string Id { get; set; } = string.Empty;
    public string LocationCode { get; set; } = string.Empty;
    public string LocationName { get; set; } = string.Empty;
    public string FullAddress { get; set; } = string.Empty;
    public bool State { get; set; }
}

public class UsAppLocationDetailOutputDto
{
    public string LocationId { get; set; } = string.Empty;
    public string LocationName { get; set; } = string.Empty;
    public string FullAddress { get; set; } = string.Empty;
    public string StorePhone { get; set; } = string.Empty;
    public string OperatingHours { get; set; } = string.Empty;
    public string ManagerName { get; set; } = string.Empty;
    public string ManagerPhone { get; set; } = string.Empty;
}

public class UsAppMyProfileOutputDto
{
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// Every field of the profile is non-null text, so absent values come out as empty strings;
    /// Phone is text here, though the team-member DTOs use a long.
    /// </summary>
    public string Phone { get; set; } = string.Empty;
    public string EmployeeId { get; set; } = string.Empty;
    public string RoleDisplay { get; set; } = string.Empty;
    public string? PrimaryRoleCode { get; set; }
}

public class UsAppChangePasswordInputVo
{
    /// <summary>
    /// Nothing in this type checks that NewPassword and ConfirmNewPassword match.
    /// </summary>
    public string? CurrentPassword { get; set; }
    public string? NewPassword { get; set; }
    public string? ConfirmNewPassword { get; set; }
}
