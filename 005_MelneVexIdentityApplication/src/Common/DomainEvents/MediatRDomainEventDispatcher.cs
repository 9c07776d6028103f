/*
 * IDomainEventDispatcher over MediatR: each domain event is wrapped in a
 * DomainEventNotification of its runtime type and published to every matching handler.
 */
using MelneVex.Identity.Domain.Common;
using MediatR;

namespace MelneVex.Identity.Application.Common.DomainEvents;

public sealed class MediatRDomainEventDispatcher : IDomainEventDispatcher
{
    private readonly IPublisher _publisher;

    public MediatRDomainEventDispatcher(IPublisher publisher)
    {
        _publisher = publisher;
    }

    public Task DispatchAsync(DomainEvent domainEvent, CancellationToken cancellationToken = default)
    {
        var notificationType = typeof(DomainEventNotification<>).MakeGenericType(domainEvent.GetType());
        var notification = (INotification)Activator.CreateInstance(notificationType, domainEvent)!;
        return _publisher.Publish(notification, cancellationToken);
    }

    public async Task DispatchAllAsync(IEnumerable<DomainEvent> domainEvents, CancellationToken cancellationToken = default)
    {
        foreach (var domainEvent in domainEvents.ToList())
            await DispatchAsync(domainEvent, cancellationToken);
    }
}
