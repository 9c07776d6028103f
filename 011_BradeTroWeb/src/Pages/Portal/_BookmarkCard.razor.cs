/*
 * Pairs a portal bookmark with its card's display settings and derives the card's preference key,
 * its address without a scheme, and a fallback icon class.
 */
using Microsoft.AspNetCore.Components;

namespace BradeTro.Web.Pages.Portal;

public sealed record BookmarkCardView(MelneVex.Platform.Domain.Entities.PortalBookmark Bookmark, bool IsCompany, bool IsPinned, IReadOnlyList<MelneVex.Platform.Domain.Entities.PortalZone> Zones, Guid? ZoneId, string Sort, string Density)
{
    public string TargetId => MelneVex.Platform.Domain.Entities.PortalPreferenceKeys.ForBookmark(Bookmark.Id);
    public string Domain => Bookmark.Url.Replace("https://", string.Empty).Replace("http://", string.Empty);

    public string IconClass => string.IsNullOrEmpty(Bookmark.Icon) ? "bi-bookmark-star" : Bookmark.Icon;
}
