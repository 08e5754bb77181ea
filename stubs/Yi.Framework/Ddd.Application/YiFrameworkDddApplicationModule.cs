// Stand-in for Yi.Framework.Ddd.Application: the module that brings ABP's web layer, the SqlSugar
// store and the RBAC domain.
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Modularity;
using Yi.Framework.Rbac.Domain;
using Yi.Framework.SqlSugarCore;

namespace Yi.Framework.Ddd.Application;

[DependsOn(typeof(AbpAspNetCoreMvcModule), typeof(YiFrameworkSqlSugarCoreModule), typeof(YiFrameworkRbacDomainModule))]
public class YiFrameworkDddApplicationModule : AbpModule
{
}
