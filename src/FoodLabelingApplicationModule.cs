/*
 * Registers the food-labeling application layer with the module system, declaring the contract,
 * domain and framework DDD application modules it depends on, and binds batch-import options from
 * configuration while services are configured.
 */
using FoodLabeling.Application.Contracts;
using FoodLabeling.Application.Options;
using FoodLabeling.Domain;
using Microsoft.Extensions.Configuration;
using Volo.Abp.Modularity;
using Yi.Framework.Ddd.Application;

namespace FoodLabeling.Application;

[DependsOn(
    typeof(FoodLabelingApplicationContractsModule),
    typeof(FoodLabelingDomainModule),
    typeof(YiFrameworkDddApplicationModule)
)]
public class FoodLabelingApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // The options are filled from the configuration section named by SectionName, so changing
        // those settings changes the bound batch-import behaviour.
        Configure<FoodLabelingBatchImportOptions>(context.Services.GetConfiguration().GetSection(FoodLabelingBatchImportOptions.SectionName));
    }
}
