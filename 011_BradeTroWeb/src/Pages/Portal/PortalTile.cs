using MelneVex.Platform.Domain.Entities;
using BradeTro.Web.Services.Portal;

namespace BradeTro.Web.Pages.Portal;

/// <summary>
/// Display shape for a dock or launchpad tile. One record so both surfaces are a
/// single <c>foreach</c> over built-in apps and bookmarks alike.
/// </summary>
public sealed record PortalTile(UserAppEntry? App, PortalBookmark? Bookmark, bool IsCompany = false)
{
    /// <summary>True when this tile is a bookmark rather than a built-in app.</summary>
    public bool IsBookmark => Bookmark is not null;

    /// <summary>Identifies the tile to JS: the app id, or the bookmark-prefixed target key.</summary>
    public string TargetId => IsBookmark
        ? PortalPreferenceKeys.ForBookmark(Bookmark!.Id)
        : App!.AppId;

    /// <summary>The label shown on the tile, before any per-user rename.</summary>
    public string DisplayName => IsBookmark ? Bookmark!.Name : App!.DisplayName;

    public static PortalTile ForApp(UserAppEntry app) => new(app, null);
    public static PortalTile ForBookmark(PortalBookmark bookmark, bool isCompany) => new(null, bookmark, isCompany);
}
