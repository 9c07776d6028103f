/*
 * Settings of the outgoing alert webhook: target URL, optional signing secret, which events
 * trigger it, and delivery statistics.
 */
namespace MelneVex.Platform.Domain.Entities;

public class WebhookConfig
{
    public int Id { get; set; }
    public string Url { get; set; } = string.Empty;
    public string? Secret { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool TriggerOnError { get; set; } = true;
    public bool TriggerOnWarning { get; set; }
    public bool TriggerOnBackupFailure { get; set; } = true;
    public bool TriggerOnContainerDown { get; set; } = true;
    public bool TriggerOnSecurityEvent { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
    public DateTime? LastTriggeredAt { get; set; }
    public int TriggerCount { get; set; }
}
