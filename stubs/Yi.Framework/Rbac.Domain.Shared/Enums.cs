// Stand-in for Yi.Framework.Rbac.Domain.Shared: the RBAC enums (stored as numbers).
namespace Yi.Framework.Rbac.Domain.Shared.Enums;

public enum UserSexEnum
{
    Male,
    Woman
}

public enum DataScopeEnum
{
    All
}
