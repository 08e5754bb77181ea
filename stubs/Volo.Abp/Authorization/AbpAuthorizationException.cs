// Stand-in for Volo.Abp.Authorization: its exception for a refused call (the namespace is imported).
namespace Volo.Abp.Authorization;

public class AbpAuthorizationException(string? message = null) : Exception(message);
