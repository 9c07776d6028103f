/*
 * One row of the audit log: what was done, to which resource, by whom, from where and when (UTC).
 */
namespace MelneVex.Platform.Domain.Entities;

public class AuditLogEntry
{
    public int Id { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string Action { get; set; } = string.Empty;
    public string ResourceType { get; set; } = string.Empty;
    public string? ResourceId { get; set; }
    public string? Details { get; set; }
    public string? UserId { get; set; }
    public string? IpAddress { get; set; }
}
