/*
 * A durable deployment job: its command type (DeploymentCommandType), JSON payload, status
 * (DeploymentJobStatus), timing, accumulated output, error, and the resources kept after a failed
 * install that still need cleaning up.
 */
namespace MelneVex.Platform.Domain.Entities;

public class DeploymentJob
{
    public long Id { get; set; }
    public string CommandType { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = "{}";
    public string Status { get; set; } = DeploymentJobStatus.Pending;
    public bool KeepOnFailure { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public string? OutputText { get; set; }
    public int OutputLineCount { get; set; }
    public bool NeedsCleanup { get; set; }
    public string? KeptInstanceId { get; set; }
    public string? KeptContainerName { get; set; }
}
