// Stand-in for Volo.Abp.EventBus: the in-process event bus; events go to the registered handlers at once.
using Microsoft.Extensions.DependencyInjection;

namespace Volo.Abp.EventBus.Local;

public interface ILocalEventHandler<in TEvent>
{
    Task HandleEventAsync(TEvent eventData);
}

public interface ILocalEventBus
{
    Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class;
}

public class LocalEventBus(IServiceProvider serviceProvider) : ILocalEventBus
{
    public async Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class
    {
        foreach (var handler in serviceProvider.GetServices<ILocalEventHandler<TEvent>>())
        {
            await handler.HandleEventAsync(eventData);
        }
    }
}
