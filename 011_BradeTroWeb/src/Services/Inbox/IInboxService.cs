/*
 * Declares the inbox operations that the app-event pipeline and the portal pages call: ingesting
 * an app event into its recipients' inboxes, and reading and marking one user's messages.
 */
namespace BradeTro.Web.Services.Inbox;

/// <summary>
/// Per-user inbox fed by app events.
/// </summary>
public interface IInboxService
{
    /// <summary>Delivers the event to every resolved recipient; returns how many inboxes got it.</summary>
    Task<int> IngestAsync(AppEventPayload evt, CancellationToken ct = default);

    Task<IReadOnlyList<InboxMessage>> ListAsync(
        string userId, InboxMessageStatus? status = null, int take = 100, string? appId = null, CancellationToken ct = default);

    Task<IReadOnlyDictionary<string, IReadOnlyList<InboxMessage>>> GetRecentUnreadByAppAsync(
        string userId, int perAppTake, CancellationToken ct = default);

    Task<InboxMessage?> GetAsync(Guid messageId, string userId, CancellationToken ct = default);

    Task<int> GetUnreadCountAsync(string userId, CancellationToken ct = default);

    Task<IReadOnlyDictionary<string, int>> GetUnreadByAppAsync(string userId, CancellationToken ct = default);

    Task<IReadOnlyDictionary<string, DateTime>> GetLastSeenByAppAsync(CancellationToken ct = default);

    Task MarkAsReadAsync(Guid messageId, string userId, CancellationToken ct = default);

    Task MarkAllAsReadAsync(string userId, CancellationToken ct = default);

    Task ArchiveAsync(Guid messageId, string userId, CancellationToken ct = default);
}
