/*
 * A flat, read-only copy of one audit record that is returned to callers and serialized by the
 * export.
 */
namespace MelneVex.Identity.Application.Audit.DTOs;

public sealed class AuditLogDto
{
    public Guid Id { get; init; }
    public string Action { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    /// <summary>
    /// The actor and target fields may be null.
    /// </summary>
    public string? ActorUserId { get; init; }
    public string? ActorEmail { get; init; }
    public string? TargetType { get; init; }
    public string? TargetId { get; init; }
    public string? Details { get; init; }
    public string IpAddress { get; init; } = string.Empty;
    public string UserAgent { get; init; } = string.Empty;
    public DateTimeOffset Timestamp { get; init; }
}
