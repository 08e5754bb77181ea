// Stand-in for Volo.Abp.Uow: marks a method as one unit of work. Every application-service request
// already runs in one (see Volo.Abp.AspNetCore.Mvc.UnitOfWorkFilter).
namespace Volo.Abp.Uow;

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public class UnitOfWorkAttribute : Attribute
{
}
