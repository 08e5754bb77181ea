// Stand-in for Volo.Abp.AspNetCore.Mvc: ABP's web layer. Application services become MVC controllers
// on ABP's conventional routes, get their LazyServiceProvider from DI, and run in one unit of work.
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Volo.Abp.Application.Services;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Guids;
using Volo.Abp.Modularity;
using Volo.Abp.Timing;
using Volo.Abp.Users;

namespace Volo.Abp.AspNetCore.Mvc;

public class AbpAspNetCoreMvcModule : AbpModule
{
    private readonly List<Type> _appServiceTypes = [];

    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        services.AddHttpContextAccessor();
        services.AddSingleton<ICurrentUser, CurrentUser>();
        services.AddSingleton<IClock, Clock>();
        services.AddSingleton<IGuidGenerator, GuidGenerator>();
        services.AddTransient<ILocalEventBus, LocalEventBus>();
        services.AddSingleton(typeof(IDistributedCache<,>), typeof(MemoryDistributedCache<,>));
        services.AddControllers(options =>
            {
                options.Conventions.Add(new AppServiceConvention());
                options.Filters.Add<UnitOfWorkFilter>();
                options.Filters.Add<AbpExceptionFilter>();
                // A string result is written as JSON, like every other result.
                options.OutputFormatters.RemoveType<StringOutputFormatter>();
            })
            .ConfigureApplicationPartManager(m => m.FeatureProviders.Add(new AppServiceControllerFeatureProvider(_appServiceTypes)));
        services.Replace(ServiceDescriptor.Transient<IControllerActivator, ServiceBasedControllerActivator>());
    }

    // Runs after every module registered its services: each registration of an application service
    // becomes a factory that also sets LazyServiceProvider, and the services become the controllers.
    public override void PostConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        for (var i = 0; i < services.Count; i++)
        {
            var d = services[i];
            if (d.IsKeyedService || d.ImplementationType is not { IsAbstract: false } type ||
                !type.IsAssignableTo(typeof(ApplicationService)))
            {
                continue;
            }

            services[i] = new ServiceDescriptor(d.ServiceType, Factory(type), d.Lifetime);
            if (!_appServiceTypes.Contains(type))
            {
                _appServiceTypes.Add(type);
            }
        }

        foreach (var type in _appServiceTypes)
        {
            services.TryAddTransient(type, Factory(type));
        }
    }

    private static Func<IServiceProvider, object> Factory(Type type)
    {
        var create = ActivatorUtilities.CreateFactory(type, Type.EmptyTypes);
        return sp =>
        {
            var service = (ApplicationService)create(sp, null);
            service.LazyServiceProvider = sp.GetRequiredService<IAbpLazyServiceProvider>();
            return service;
        };
    }
}
