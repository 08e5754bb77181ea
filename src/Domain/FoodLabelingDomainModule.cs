using Volo.Abp.Modularity;

namespace FoodLabeling.Domain;

/// <summary>
/// ABP module marker for the domain layer, with no dependencies or configuration.
/// </summary>
public class FoodLabelingDomainModule : AbpModule
{
}
