/*
 * Host ABP module; its DependsOn list brings the application layer, SqlSugar data access and
 * ASP.NET Core MVC into startup.
 */
using FoodLabeling.Application;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Modularity;
using Yi.Framework.SqlSugarCore;

namespace FoodLabeling.Host;

[DependsOn(
    typeof(FoodLabelingApplicationModule),
    typeof(YiFrameworkSqlSugarCoreModule),
    typeof(AbpAspNetCoreMvcModule)
)]
public class FoodLabelingHostModule : AbpModule
{
}
