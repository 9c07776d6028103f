/*
 * Declares the per-user inbox table operations that InboxService calls: batch upsert, listing
 * and single reads, unread counts, per-app last-seen times, and the read and archive marks.
 */
namespace BradeTro.Web.Services.Inbox;

/// <summary>
/// Storage of inbox messages, one row per recipient and event.
/// </summary>
public interface IInboxRepository
{
    Task<int> UpsertBatchAsync(IReadOnlyList<InboxMessage> messages, CancellationToken ct = default);

    Task<IReadOnlyList<InboxMessage>> ListAsync(
        string userId, InboxMessageStatus? status = null, int take = 100, string? appId = null, CancellationToken ct = default);

    /// <summary>Each app's newest unread messages for the user, at most perAppTake per app.</summary>
    Task<IReadOnlyDictionary<string, IReadOnlyList<InboxMessage>>> ListRecentUnreadByAppAsync(
        string userId, int perAppTake, CancellationToken ct = default);

    Task<InboxMessage?> GetAsync(Guid messageId, string userId, CancellationToken ct = default);

    Task<int> GetUnreadCountAsync(string userId, CancellationToken ct = default);

    Task<IReadOnlyDictionary<string, int>> GetUnreadByAppAsync(string userId, CancellationToken ct = default);

    Task<IReadOnlyDictionary<string, DateTime>> GetLastSeenByAppAsync(CancellationToken ct = default);

    Task<int> MarkAsReadAsync(Guid messageId, string userId, CancellationToken ct = default);

    Task<int> MarkAllAsReadAsync(string userId, CancellationToken ct = default);

    Task<int> ArchiveAsync(Guid messageId, string userId, CancellationToken ct = default);
}
