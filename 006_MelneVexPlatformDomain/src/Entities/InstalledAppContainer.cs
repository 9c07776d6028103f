/*
 * Records that a container belongs to an installed app instance, with its compose project and
 * image, when it was first recorded and last seen.
 */
namespace MelneVex.Platform.Domain.Entities;

public class InstalledAppContainer
{
    public int Id { get; set; }
    public string InstanceId { get; set; } = string.Empty;
    public string AppId { get; set; } = string.Empty;
    public string ContainerId { get; set; } = string.Empty;
    public string ContainerName { get; set; } = string.Empty;
    public string? ComposeProject { get; set; }
    public string? Image { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastSeenAt { get; set; } = DateTime.UtcNow;
}
