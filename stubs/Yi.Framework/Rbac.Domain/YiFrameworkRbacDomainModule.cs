// Stand-in for Yi.Framework.Rbac.Domain: registers the managers and the captcha, and binds the
// JwtOptions and RbacOptions configuration sections.
using Lazy.Captcha.Core;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;
using Yi.Framework.Rbac.Domain.Managers;
using Yi.Framework.Rbac.Domain.Shared.Options;

namespace Yi.Framework.Rbac.Domain;

public class YiFrameworkRbacDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        Configure<JwtOptions>(configuration.GetSection("JwtOptions"));
        Configure<RbacOptions>(configuration.GetSection("RbacOptions"));
        context.Services.AddSingleton<IAccountManager, AccountManager>();
        context.Services.AddTransient<UserManager>();
        context.Services.AddSingleton<ICaptcha, NoImageCaptcha>();
    }
}
