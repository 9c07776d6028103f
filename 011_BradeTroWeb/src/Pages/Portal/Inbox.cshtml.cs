/*
 * Backs the user's message inbox. The GET handler resolves the user, parses the filter and app
 * query values, loads up to 200 messages and the unread count, and exposes them for the view. The
 * POST handlers open, mark read, mark all read or archive a single user's messages. Each one
 * resolves the user again and answers Forbid when no identity is found. A service failure is
 * logged and the handler still redirects. Helper methods format times and severity badges for the
 * view.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using BradeTro.Web.Services.Inbox;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using System.Security.Claims;

namespace BradeTro.Web.Pages.Portal;

[Authorize]
public class InboxModel : PageModel
{
    private readonly IInboxService _inbox;
    private readonly InboxDeepLinkResolver _deepLinks;
    private readonly ILogger<InboxModel> _logger;

    public IReadOnlyList<InboxMessage> Messages { get; private set; } = [];
    public int TotalUnread { get; private set; }
    /// <summary>
    /// Defaults to All until a GET parses the query value.
    /// </summary>
    public InboxMessageFilter Filter { get; private set; }
    public string? AppFilter { get; private set; }
    public string? ErrorMessage { get; private set; }
    public string? SuccessMessage { get; private set; }
    /// <summary>
    /// Marked non-null but set only after OnGetAsync resolves an identity, so it is still null when
    /// the identity check fails.
    /// </summary>
    public string UserId { get; private set; } = null!;

    public InboxModel(IInboxService inbox, InboxDeepLinkResolver deepLinks, ILogger<InboxModel> logger)
    {
        _inbox = inbox;
        _deepLinks = deepLinks;
        _logger = logger;
    }

    public async Task OnGetAsync(string? filter = null, string? app = null)
    {
        if (!TryResolveUserId(out var userId))
        {
            ErrorMessage = "Could not resolve your user identity. Please sign in again.";
            return;
        }

        UserId = userId;
        Filter = ParseFilter(filter);
        // Blank or whitespace app values mean "all apps". Any other value is trimmed, so " crm "
        // becomes "crm".
        AppFilter = string.IsNullOrWhiteSpace(app) ? null : app.Trim();

        // Only the Archived filter becomes a status argument. Unread and All both pass a null
        // status.
        Messages = await _inbox.ListAsync(
            userId,
            status: Filter == InboxMessageFilter.Archived ? InboxMessageStatus.Archived : null,
            take: 200,
            appId: AppFilter);
        // The unread count is fetched separately and takes no app filter, so it covers every app.
        TotalUnread = await _inbox.GetUnreadCountAsync(userId);
    }

    public async Task<IActionResult> OnPostOpenAsync(Guid messageId)
    {
        if (!TryResolveUserId(out var userId))
            return Forbid();

        // The lookup is scoped to the user, so a message id that is unknown or belongs to someone
        // else returns null and sends the user back to the list.
        var msg = await _inbox.GetAsync(messageId, userId);
        if (msg is null)
            return RedirectToPage(new { filter = Filter.ToString(), app = AppFilter });

        string? url = null;
        try
        {
            // A resolution failure is only logged, and the fallback URL below is used instead.
            url = await _deepLinks.ResolveAsync(msg.DeepLink, msg.AppId, msg.InstanceId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to resolve deep link for inbox message {MessageId}.", msg.Id);
        }

        try
        {
            // The message is marked read after the link is resolved. A failure here is logged and
            // does not stop the redirect.
            await _inbox.MarkAsReadAsync(messageId, userId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to mark inbox message {MessageId} as read.", messageId);
        }

        // If no link resolved, the user goes to the inbox filtered to the message's app. The app
        // id is escaped, so "my app" becomes "app=my%20app".
        return Redirect(url ?? $"/Inbox?app={Uri.EscapeDataString(msg.AppId)}");
    }

    public async Task<IActionResult> OnPostMarkAsReadAsync(Guid messageId)
    {
        if (!TryResolveUserId(out var userId))
            return Forbid();

        try
        {
            await _inbox.MarkAsReadAsync(messageId, userId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to mark inbox message {MessageId} as read.", messageId);
            ErrorMessage = "Failed to mark as read.";
        }

        return RedirectToPage(new { filter = Filter.ToString(), app = AppFilter });
    }

    public async Task<IActionResult> OnPostMarkAllReadAsync()
    {
        if (!TryResolveUserId(out var userId))
            return Forbid();

        try
        {
            // Marks every message for the user, with no filter or app applied.
            await _inbox.MarkAllAsReadAsync(userId);
            SuccessMessage = "Marked all messages as read.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to mark all inbox messages as read for {UserId}.", userId);
            ErrorMessage = "Failed to mark all as read.";
        }

        return RedirectToPage(new { filter = Filter.ToString(), app = AppFilter });
    }

    public async Task<IActionResult> OnPostArchiveAsync(Guid messageId)
    {
        if (!TryResolveUserId(out var userId))
            return Forbid();

        try
        {
            await _inbox.ArchiveAsync(messageId, userId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to archive inbox message {MessageId}.", messageId);
            ErrorMessage = "Failed to archive the message.";
        }

        return RedirectToPage(new { filter = Filter.ToString(), app = AppFilter });
    }

    /// <summary>
    /// Treats the value as UTC without converting it. For example, 90 minutes ago gives
    /// TotalMinutes 90, which passes the minutes threshold, then TotalHours 1.5 truncates to "1h
    /// ago". A future time gives a negative delta and shows "just now". Anything 7 days old or more
    /// shows as a date.
    /// </summary>
    public string RelativeTime(DateTime utc)
    {
        var delta = DateTime.UtcNow - DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        if (delta.TotalSeconds < 60) return "just now";
        if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes}m ago";
        if (delta.TotalHours < 24) return $"{(int)delta.TotalHours}h ago";
        if (delta.TotalDays < 7) return $"{(int)delta.TotalDays}d ago";
        return DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Any severity other than Urgent or Actionable falls back to the FYI style. SeverityLabel
    /// below maps its labels the same way.
    /// </summary>
    public string SeverityBadgeClass(InboxMessageSeverity severity) => severity switch
    {
        InboxMessageSeverity.Urgent => "sev-urgent",
        InboxMessageSeverity.Actionable => "sev-actionable",
        _ => "sev-fyi",
    };

    public string SeverityLabel(InboxMessageSeverity severity) => severity switch
    {
        InboxMessageSeverity.Urgent => "Urgent",
        InboxMessageSeverity.Actionable => "Actionable",
        _ => "FYI",
    };

    /// <summary>
    /// Tries the sources in order: the NameIdentifier claim, then the standard Email claim, then a
    /// raw "email" claim, then Identity.Name. The first non-empty value wins, so the user id may be
    /// an email address or a name rather than an id.
    /// </summary>
    private bool TryResolveUserId(out string userId)
    {
        var claim = User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (!string.IsNullOrEmpty(claim))
        {
            userId = claim;
            return true;
        }

        var email = User.FindFirstValue(ClaimTypes.Email)
            ?? User.FindFirstValue("email");
        if (!string.IsNullOrEmpty(email))
        {
            userId = email;
            return true;
        }

        var name = User.Identity?.Name;
        if (!string.IsNullOrEmpty(name))
        {
            userId = name;
            return true;
        }

        // An empty string with false tells callers to show an error or return Forbid.
        userId = "";
        return false;
    }

    /// <summary>
    /// Matching is case-insensitive, so "ARCHIVED" maps to Archived. Null or unknown values give
    /// All.
    /// </summary>
    private static InboxMessageFilter ParseFilter(string? filter) => filter?.ToLowerInvariant() switch
    {
        "unread" => InboxMessageFilter.Unread,
        "archived" => InboxMessageFilter.Archived,
        _ => InboxMessageFilter.All,
    };
}
