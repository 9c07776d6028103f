/*
 * One user's preferences for one portal tile (an app or a bookmark, by its preference key): pin
 * state and order, zone membership and order, and launch history.
 */
namespace MelneVex.Platform.Domain.Entities;

public class PortalAppPreference
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public string AppId { get; set; } = string.Empty;
    public bool Pinned { get; set; }
    public int PinnedOrder { get; set; }
    public Guid? ZoneId { get; set; }
    public int ZoneOrder { get; set; }
    public DateTime? LastLaunchedAt { get; set; }
    public int LaunchCount { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
