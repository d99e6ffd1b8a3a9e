// Stand-in for nopCommerce (not the real framework): event consumers and the event publisher.
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Services.Events;

public interface IConsumer<T>
{
    Task HandleEventAsync(T eventMessage);
}

public interface IEventPublisher
{
    Task PublishAsync<TEvent>(TEvent @event);
}

/// <summary>Hands the event to every IConsumer&lt;TEvent&gt; registered in the current scope, one after the other.</summary>
public class EventPublisher(IServiceProvider serviceProvider) : IEventPublisher
{
    public async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>())
            await consumer.HandleEventAsync(@event);
    }
}
