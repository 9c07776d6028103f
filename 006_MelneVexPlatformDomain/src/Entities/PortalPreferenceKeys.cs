/*
 * Builds and recognises the keys under which portal preferences are stored: an app is kept under
 * its trimmed id, a bookmark under "bookmark:" and its id.
 */
namespace MelneVex.Platform.Domain.Entities;

public static class PortalPreferenceKeys
{
    public const string BookmarkPrefix = "bookmark:";

    public static string ForApp(string appId) => (appId ?? string.Empty).Trim();

    public static string ForBookmark(Guid bookmarkId) => BookmarkPrefix + bookmarkId.ToString("D");

    public static bool IsBookmark(string? key)
        => key is not null && key.Trim().StartsWith(BookmarkPrefix, StringComparison.OrdinalIgnoreCase);
}
