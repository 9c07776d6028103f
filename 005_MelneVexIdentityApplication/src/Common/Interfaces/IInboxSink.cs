/*
 * Pushes a message or an unread count to one user, identified by a string id.
 */
namespace MelneVex.Identity.Application.Common.Interfaces;

/// <summary>
/// Live-push sink for inbox messages and unread counts.
/// </summary>
public interface IInboxSink
{
    Task PushToUserAsync(string userId, InboxMessagePush message);
    Task PushUnreadCountAsync(string userId, int unreadCount);
}
