/*
 * Defines a relay grant from a source app to a target instance, and the rule that decides whether
 * it authorizes a given event.
 */
namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// One admin-managed cross-app relay grant. Source is the publishing
/// app, <c>*</c>-able topic filter and target instance are the
/// subscribers. Revoked grants stay as audit rows (RevokedAtUtc set).
/// </summary>
public sealed record AppEventRelayGrant
{
    public long Id { get; init; }
    public string SourceAppId { get; init; } = "";
    public string EventTypeFilter { get; init; } = "";
    public string TargetInstanceId { get; init; } = "";
    /// <summary>
    /// When not set explicitly, this defaults to the moment the record is constructed.
    /// </summary>
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
    public string CreatedBy { get; init; } = "";
    public DateTime? RevokedAtUtc { get; init; }

    /// <summary>
    /// Whether the grant (case-insensitively on the app side) authorizes
    /// an event of <paramref name="eventType"/> published by
    /// <paramref name="sourceAppId"/> across an apps boundary.
    /// </summary>
    public bool Matches(string sourceAppId, string eventType)
    {
        // A revoked grant never matches, whatever its filters are.
        if (RevokedAtUtc.HasValue)
        {
            return false;
        }
        // "*" matches anything on either side. The app id ignores case but the event type must
        // match exactly, so source "Billing" matches "billing", while the filter "Invoice.Paid"
        // does not match "invoice.paid".
        return (SourceAppId == "*" || string.Equals(SourceAppId, sourceAppId, StringComparison.OrdinalIgnoreCase))
            && (EventTypeFilter == "*" || string.Equals(EventTypeFilter, eventType, StringComparison.Ordinal));
    }
}
