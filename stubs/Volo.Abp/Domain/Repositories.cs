// Stand-in for Volo.Abp.Ddd.Domain: the repository marker (the namespace is imported).
namespace Volo.Abp.Domain.Repositories;

public interface IRepository
{
}
