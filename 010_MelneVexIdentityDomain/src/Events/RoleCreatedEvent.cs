/*
 * Describes the event raised when a role is created. Its payload carries the role's identifier,
 * name, optional description and permission names.
 */
namespace MelneVex.Identity.Domain.Events;

public record RoleCreatedEvent : ISsoEvent
{
    public Guid EventId { get; init; } = Guid.NewGuid();
    public string EventType => "RoleCreated";
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Data defaults to null, so it must be set on init.
    /// </summary>
    public RoleCreatedData Data { get; init; } = default!;
}

public record RoleCreatedData
{
    public Guid RoleId { get; init; }
    public string RoleName { get; init; } = string.Empty;
    public string? Description { get; init; }
    public List<string> Permissions { get; init; } = new();
}
