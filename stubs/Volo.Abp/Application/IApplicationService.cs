// Stand-in for Volo.Abp.Ddd.Application.Contracts: the marker every application service carries.
using Volo.Abp;

namespace Volo.Abp.Application.Services;

public interface IApplicationService : IRemoteService
{
}
