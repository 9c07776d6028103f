/*
 * Builds the activity dashboard in OnGetAsync. It first clamps the window to 7 or 30 days and
 * resolves a user id from the claims. It then runs two independent fetches, each in its own try
 * block: the inbox summary and the user's app catalog. If one fails, the other still fills in. A
 * summary failure sets ErrorMessage and substitutes an empty summary for the same window, while an
 * app-catalog failure only logs. The view then calls AppName, SeverityBadgeClass and RelativeTime
 * for each item to format labels.
 */
using BradeTro.Web.Services.Inbox;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Security.Claims;

namespace BradeTro.Web.Pages.Portal;

/// <summary>
/// Inbox activity dashboard: "What have I been notified about this week?". Default window is 7 days,
/// with a 30-day toggle via the <c>?days=30</c> query string. Aggregates inbox messages over the
/// window via <see cref="IInboxActivitySummaryService"/>.
///
/// Kept fail-soft: if the inbox upstream is down, renders an empty summary and logs the error rather
/// than 500-ing the portal page.
/// </summary>
[Authorize]
public class ActivityModel : PageModel
{
    private readonly IInboxActivitySummaryService _activity;
    private readonly UserAppPortalService _portalService;
    private readonly ILogger<ActivityModel> _logger;

    public ActivityModel(
        IInboxActivitySummaryService activity,
        UserAppPortalService portalService,
        ILogger<ActivityModel> logger)
    {
        _activity = activity;
        _portalService = portalService;
        _logger = logger;
    }

    /// <summary>
    /// Days is 7 until OnGetAsync runs.
    /// </summary>
    public int Days { get; private set; } = 7;
    public InboxActivitySummary? Summary { get; private set; }
    public string? ErrorMessage { get; private set; }

    /// <summary>
    /// app_id → display name, populated from the apps available to the user. Empty on failure —
    /// the view falls back to the app_id on lookup miss.
    /// </summary>
    public IReadOnlyDictionary<string, string> AppNames { get; private set; } =
        new Dictionary<string, string>();

    /// <summary>
    /// Values such as ?days=14 or ?days=0 become 7.
    /// </summary>
    public async Task OnGetAsync(int? days = null)
    {
        // Accept 7 and 30 only — anything else falls back to 7d to keep the UI predictable.
        Days = days == 30 ? 30 : 7;

        // Sessions from LoginModel carry the user id as NameIdentifier (beside "sub"). For a
        // session without it, the "email" fallback below supplies the value used as the user id.
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (string.IsNullOrEmpty(userId))
        {
            // Fall back to the email claim when NameIdentifier is missing.
            userId = User.FindFirstValue(ClaimTypes.Email)
                     ?? User.FindFirstValue("email");
        }

        if (string.IsNullOrEmpty(userId))
        {
            // On this early return Summary stays null and AppNames stays empty.
            ErrorMessage = "Could not resolve your user identity. Please sign in again.";
            return;
        }

        try
        {
            Summary = await _activity.GetSummaryAsync(userId, Days);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Activity dashboard: failed to build summary for {UserId}", userId);
            ErrorMessage = "Failed to load your activity. Please try again.";
            // The empty summary is built for the current time and the chosen window, so the page
            // still renders its layout beside the error.
            Summary = InboxActivitySummarizer.Summarize(
                Array.Empty<InboxMessage>(), DateTime.UtcNow, Days);
        }

        try
        {
            var apps = await _portalService.GetAppsForUserAsync(User);
            // Keys compare case-insensitively, so "Mail" and "mail" resolve to the same name. Ids
            // that collide under that comparison make ToDictionary throw, which lands in the catch
            // below.
            AppNames = apps.ToDictionary(a => a.AppId, a => a.DisplayName,
                StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Activity dashboard: could not resolve app display names");
            AppNames = new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Resolves an app display name; falls back to the app_id when it is not in the catalog.
    /// </summary>
    public string AppName(string appId) =>
        AppNames.TryGetValue(appId, out var name) ? name : appId;

    /// <summary>
    /// CSS class for the severity badge.
    /// </summary>
    public string SeverityBadgeClass(MelneVex.Identity.Application.Common.Interfaces.InboxMessageSeverity severity) =>
        severity switch
        {
            MelneVex.Identity.Application.Common.Interfaces.InboxMessageSeverity.Urgent => "sev-urgent",
            MelneVex.Identity.Application.Common.Interfaces.InboxMessageSeverity.Actionable => "sev-actionable",
            _ => "sev-fyi"
        };

    /// <summary>
    /// The input is treated as UTC. For example, 90 minutes gives "1h ago" and 3.5 days gives "3d
    /// ago". A future time gives a negative delta and reads "just now". From 7 days on, the result
    /// is the month and day in the server's local zone.
    /// </summary>
    public string RelativeTime(DateTime utc)
    {
        var delta = DateTime.UtcNow - utc;
        if (delta.TotalMinutes < 1) return "just now";
        if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes}m ago";
        if (delta.TotalHours < 24) return $"{(int)delta.TotalHours}h ago";
        if (delta.TotalDays < 7) return $"{(int)delta.TotalDays}d ago";
        return utc.ToLocalTime().ToString("MMM d");
    }
}
