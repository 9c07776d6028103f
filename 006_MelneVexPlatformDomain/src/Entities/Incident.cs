/*
 * An incident raised for one app instance (crash loop, unhealthy, stuck, down): kind and severity
 * as text, the reason and detail, first and last sighting, and when and how it was resolved. The
 * id is set at creation so copies of the same incident update one row.
 */
namespace MelneVex.Platform.Domain.Entities;

public class Incident
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string InstanceId { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Severity { get; set; } = "error";
    public string? ReasonCode { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Detail { get; set; }
    public int? ExitCode { get; set; }
    public int RestartCount { get; set; }
    public DateTime FirstSeenUtc { get; set; } = DateTime.UtcNow;
    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
    public DateTime? ResolvedAtUtc { get; set; }
    public string? ResolvedNote { get; set; }
}
