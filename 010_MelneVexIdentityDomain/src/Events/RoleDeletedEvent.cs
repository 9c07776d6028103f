/*
 * Describes the event raised when a role is deleted. Its payload carries only the role identifier.
 */
namespace MelneVex.Identity.Domain.Events;

public record RoleDeletedEvent : ISsoEvent
{
    public Guid EventId { get; init; } = Guid.NewGuid();
    public string EventType => "RoleDeleted";
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    public RoleDeletedData Data { get; init; } = default!;
}

public record RoleDeletedData
{
    public Guid RoleId { get; init; }
}
