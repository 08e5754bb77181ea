// Stand-in for Volo.Abp.EventBus: the in-process event bus. Nothing in this tree handles an event, so
// publishing one has nothing to call.
namespace Volo.Abp.EventBus.Local;

public interface ILocalEventBus
{
    Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class;
}

public class LocalEventBus : ILocalEventBus
{
    public Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class => Task.CompletedTask;
}
