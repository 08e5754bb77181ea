// Stand-in for Volo.Abp.Guids: the id generator application services use.
namespace Volo.Abp.Guids;

public interface IGuidGenerator
{
    Guid Create();
}

public class GuidGenerator : IGuidGenerator
{
    public Guid Create() => Guid.NewGuid();
}
