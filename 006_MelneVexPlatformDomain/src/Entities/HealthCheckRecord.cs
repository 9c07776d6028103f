/*
 * Result of one health probe of a platform service: when it finished, whether the service
 * answered, how long the probe took and, on failure, a message.
 */
namespace MelneVex.Platform.Domain.Entities;

public class HealthCheckRecord
{
    public int Id { get; set; }
    public DateTime CheckedAt { get; set; } = DateTime.UtcNow;
    public string ServiceName { get; set; } = string.Empty;
    public bool IsHealthy { get; set; }
    public int ResponseTimeMs { get; set; }
    public string? ErrorMessage { get; set; }
}
