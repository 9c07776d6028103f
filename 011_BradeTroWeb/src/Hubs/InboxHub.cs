/*
 * The portal's live inbox channel. Each connection of a signed-in user joins that user's group,
 * named by GroupName, so InboxSink can push new messages and unread counts to every open tab.
 * The user id is resolved the way the inbox page does: NameIdentifier, then e-mail, then name.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace BradeTro.Web.Hubs;

/// <summary>
/// SignalR hub mapped at /apps/hubs/inbox. Clients only listen ("InboxNewMessage",
/// "InboxUnreadCount"); they call nothing.
/// </summary>
[Authorize]
public sealed class InboxHub : Hub
{
    /// <summary>The group that holds every connection of one user.</summary>
    public static string GroupName(string userId) => "inbox:" + userId;

    public override async Task OnConnectedAsync()
    {
        var userId = ResolveUserId(Context.User);
        if (!string.IsNullOrEmpty(userId))
            await Groups.AddToGroupAsync(Context.ConnectionId, GroupName(userId));
        await base.OnConnectedAsync();
    }

    private static string? ResolveUserId(ClaimsPrincipal? user)
    {
        if (user is null) return null;
        var id = user.FindFirstValue(ClaimTypes.NameIdentifier);
        if (!string.IsNullOrEmpty(id)) return id;
        var email = user.FindFirstValue(ClaimTypes.Email) ?? user.FindFirstValue("email");
        if (!string.IsNullOrEmpty(email)) return email;
        return user.Identity?.Name;
    }
}
