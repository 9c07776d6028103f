/*
 * Delivers inbox notifications to a user's live browser connections through the SignalR hub
 * context, sending to the group whose name InboxHub.GroupName derives from the user id. Both
 * methods refuse a blank id or the literal "*" and swallow send errors after logging them. Callers
 * such as InboxService can therefore discard the returned task without faults escaping.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using BradeTro.Web.Hubs;
using Microsoft.AspNetCore.SignalR;

namespace BradeTro.Web.Services.Inbox;

/// <summary>
/// SignalR-backed implementation of <see cref="IInboxSink"/>.
///
/// Pushes target the per-user group maintained by <see cref="InboxHub"/>.
/// Every open browser tab for the user receives the payload.
/// </summary>
public sealed class InboxSink : IInboxSink
{
    private readonly IHubContext<InboxHub> _hubContext;
    private readonly ILogger<InboxSink> _logger;

    public InboxSink(IHubContext<InboxHub> hubContext, ILogger<InboxSink> logger)
    {
        _hubContext = hubContext;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task PushToUserAsync(string userId, InboxMessagePush message)
    {
        // The literal "*" is rejected along with blank ids, so only a concrete user's group is
        // ever targeted.
        if (string.IsNullOrWhiteSpace(userId) || userId == "*") {
            _logger.LogWarning(
                "[InboxSink] refused push: userId='{UserId}'. A real userId is required.",
                userId);
            return;
        }
        try
        {
            // "InboxNewMessage" is the client method name, and browser code must subscribe under
            // exactly this name to receive the payload.
            await _hubContext.Clients
                .Group(InboxHub.GroupName(userId))
                .SendAsync("InboxNewMessage", message);

            _logger.LogInformation(
                "[InboxSink] pushed to {UserId}: {Title} ({AppId}/{EventType})",
                userId, message.Title, message.AppId, message.EventType);
        }
        catch (Exception ex)
        {
            // Treat as non-fatal — the row has already been persisted, so the
            // bell will surface it on the next /notifications visit even if
            // the live push fails (no clients connected, hub not registered…).
            _logger.LogWarning(ex,
                "[InboxSink] SignalR push failed for {UserId} ({MessageId}); persisted row is still queryable.",
                userId, message.MessageId);
        }
    }

    /// <inheritdoc />
    public async Task PushUnreadCountAsync(string userId, int unreadCount)
    {
        if (string.IsNullOrWhiteSpace(userId) || userId == "*")
            return;
        try
        {
            await _hubContext.Clients
                .Group(InboxHub.GroupName(userId))
                .SendAsync("InboxUnreadCount", unreadCount);
        }
        catch (Exception ex)
        {
            // Unread-count failures are logged only at Debug, whereas message pushes log at
            // Warning.
            _logger.LogDebug(ex, "[InboxSink] SignalR unread-count push failed for {UserId}.", userId);
        }
    }
}
