using MelneVex.Platform.Domain.Entities;
using BradeTro.Web.Services.Portal;

namespace BradeTro.Web.Pages.Portal;

/// <summary>
/// Denormalized view for one app card: the catalog entry annotated with its
/// unread count, strip tiles, and zone-chip state, so the card markup stays
/// render-only.
/// </summary>
public sealed record AppCardView(
    UserAppEntry App,
    bool IsPinned,
    int Unread,
    string? UnreadTitle,
    IReadOnlyList<InboxEventTile> Strip,
    IReadOnlyList<PortalZone>? Zones,
    Guid? ZoneId,
    string? Sort,
    string? Density,
    int StripMax)
{
    public int Overflow => Math.Max(0, Unread - Strip.Count);
    public bool HasUrgent => Strip.Any(t => t.Severity == MelneVex.Identity.Application.Common.Interfaces.InboxMessageSeverity.Urgent);
    public string Domain => PortalFormat.DisplayDomain(App);
}
