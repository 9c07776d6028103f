/*
 * One identity audit record: what was done (action, category), by whom, to what, from where and
 * when. Records are only appended.
 */
namespace MelneVex.Identity.Domain.Audit;

public class AuditLog
{
    public Guid Id { get; private set; }
    public string Action { get; private set; } = string.Empty;
    public string Category { get; private set; } = string.Empty;
    public string? ActorUserId { get; private set; }
    public string? ActorEmail { get; private set; }
    public string? TargetType { get; private set; }
    public string? TargetId { get; private set; }
    public string? Details { get; private set; }
    public string IpAddress { get; private set; } = string.Empty;
    public string UserAgent { get; private set; } = string.Empty;
    public DateTimeOffset Timestamp { get; private set; }

    /// <summary>
    /// Outside code can build a record only through Create; with every setter private, code outside
    /// the class cannot change a record afterwards.
    /// </summary>
    private AuditLog() { }

    /// <summary>
    /// Create sets a new Guid and the current UTC time itself, so callers supply neither. A null
    /// ipAddress or userAgent is stored as an empty string, which keeps those two fields non-null.
    /// The other optional arguments are stored as given, null included.
    /// </summary>
    public static AuditLog Create(
        string action,
        string category,
        string? actorUserId,
        string? actorEmail,
        string? targetType,
        string? targetId,
        string? details,
        string? ipAddress,
        string? userAgent) => new()
    {
        Id = Guid.NewGuid(),
        Action = action,
        Category = category,
        ActorUserId = actorUserId,
        ActorEmail = actorEmail,
        TargetType = targetType,
        TargetId = targetId,
        Details = details,
        IpAddress = ipAddress ?? string.Empty,
        UserAgent = userAgent ?? string.Empty,
        Timestamp = DateTimeOffset.UtcNow
    };
}
