/*
 * Wraps a domain event of part 010 as a MediatR notification, so that handlers subscribe to
 * INotificationHandler<DomainEventNotification<TEvent>> for the event type they care about.
 */
using MelneVex.Identity.Domain.Common;
using MediatR;

namespace MelneVex.Identity.Application.Common.DomainEvents;

public sealed class DomainEventNotification<TDomainEvent> : INotification
    where TDomainEvent : DomainEvent
{
    public TDomainEvent DomainEvent { get; }

    public DomainEventNotification(TDomainEvent domainEvent)
    {
        DomainEvent = domainEvent;
    }
}
