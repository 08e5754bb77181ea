// Stand-in for Volo.Abp.Ddd.Application: the base class of every application service.
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.Timing;
using Volo.Abp.Users;

namespace Volo.Abp.Application.Services;

/// <summary>
/// Carries only the user, clock, GUID generator and logger helpers of ABP's ApplicationService.
/// </summary>
public abstract class ApplicationService : IApplicationService, ITransientDependency
{
    private ILogger? _logger;

    public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = null!;

    protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();

    protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();

    protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();

    protected ILogger Logger =>
        _logger ??= LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>().CreateLogger(GetType().FullName!);
}
