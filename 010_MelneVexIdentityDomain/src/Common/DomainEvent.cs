/*
 * Base record of every domain event that the aggregates raise: each carries its own id and the
 * moment it occurred. The application layer wraps them for MediatR after a save.
 */
namespace MelneVex.Identity.Domain.Common;

public abstract record DomainEvent
{
    public Guid EventId { get; init; } = Guid.NewGuid();
    public DateTimeOffset OccurredOn { get; init; } = DateTimeOffset.UtcNow;
}
