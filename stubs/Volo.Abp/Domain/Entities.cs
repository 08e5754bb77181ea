// Stand-in for Volo.Abp.Ddd.Domain: the entity key interface and the helper that sets a new key.
namespace Volo.Abp.Domain.Entities;

public interface IEntity<TKey>
{
    TKey Id { get; }
}

public static class EntityHelper
{
    public static void TrySetId<TKey>(IEntity<TKey> entity, Func<TKey> idFactory, bool checkForDisableIdGenerationAttribute)
    {
        if (EqualityComparer<TKey>.Default.Equals(entity.Id, default))
        {
            entity.GetType().GetProperty(nameof(entity.Id))!.GetSetMethod(true)!.Invoke(entity, [idFactory()]);
        }
    }
}
