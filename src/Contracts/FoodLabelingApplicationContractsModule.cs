using Volo.Abp.Modularity;

namespace FoodLabeling.Application.Contracts;

/// <summary>
/// ABP module marker for the contracts layer, with no dependencies or configuration.
/// </summary>
public class FoodLabelingApplicationContractsModule : AbpModule
{
}
