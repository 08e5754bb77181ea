// Stand-in for Yi.Framework.Ddd.Application: its services namespace (imported, no type used).
using Volo.Abp.Application.Services;

namespace Yi.Framework.Ddd.Application.Services;

public interface IYiCrudAppService : IApplicationService
{
}
