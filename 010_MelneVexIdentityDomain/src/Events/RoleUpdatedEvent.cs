/*
 * Describes the event raised when a role changes. Its payload carries the role's identifier, name,
 * optional description and permission list.
 */
namespace MelneVex.Identity.Domain.Events;

public record RoleUpdatedEvent : ISsoEvent
{
    public Guid EventId { get; init; } = Guid.NewGuid();
    public string EventType => "RoleUpdated";
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Data defaults to null, so it must be set on init.
    /// </summary>
    public RoleUpdatedData Data { get; init; } = default!;
}

public record RoleUpdatedData
{
    public Guid RoleId { get; init; }
    public string RoleName { get; init; } = string.Empty;
    public string? Description { get; init; }
    public List<string> Permissions { get; init; } = new();
}
