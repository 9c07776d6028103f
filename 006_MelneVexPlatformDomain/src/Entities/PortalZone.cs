/*
 * A named group on one user's portal page, with an optional icon and its position.
 */
namespace MelneVex.Platform.Domain.Entities;

public class PortalZone
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public int DisplayOrder { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
