/*
 * One user's portal layout at a point in time: recently launched and pinned keys in order, which
 * zone each key is filed under and its place there, and the user's zones.
 */
namespace MelneVex.Platform.Domain.Entities;

public sealed record PortalPreferenceSnapshot(
    IReadOnlyList<string> Recents,
    IReadOnlyList<string> Pinned,
    IReadOnlyDictionary<string, Guid> ZoneAssignments,
    IReadOnlyDictionary<string, int> ZoneOrders,
    IReadOnlyList<PortalZone> Zones)
{
    public static PortalPreferenceSnapshot Empty { get; } = new(
        Array.Empty<string>(),
        Array.Empty<string>(),
        new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase),
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
        Array.Empty<PortalZone>());
}
