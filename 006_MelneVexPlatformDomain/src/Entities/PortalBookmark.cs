/*
 * A link tile on the portal page: name, URL and optional icon.
 */
namespace MelneVex.Platform.Domain.Entities;

public class PortalBookmark
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
