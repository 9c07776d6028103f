/*
 * Builds the signed-in user's "My Feedback" list. It takes the NameIdentifier claim as a plain
 * string, fetches up to 200 submissions filed by that user, and turns each into a FeedbackRow. For
 * each row it asks the deep-link resolver for two URLs: one for the source app and one for the
 * ticket. A failed lookup is logged and leaves the link null, and the row is still shown.
 */
using BradeTro.Web.Services.AppEvents;
using BradeTro.Web.Services.Inbox;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using System.Security.Claims;

namespace BradeTro.Web.Pages.Portal;

/// <summary>
/// Portal "My Feedback" page. Lists feedback submissions the
/// signed-in user has filed across every app.
/// </summary>
[Authorize]
public class FeedbackModel : PageModel
{
    private readonly IFeedbackSubmissionStore _store;
    private readonly InboxDeepLinkResolver _deepLinks;
    private readonly ILogger<FeedbackModel> _logger;

    /// <summary>
    /// Starts empty and is filled in the order the store returns submissions. It stays empty when
    /// the identity cannot be resolved.
    /// </summary>
    public List<FeedbackRow> Rows { get; private set; } = new();

    /// <summary>View model row — combines the stored submission with
    /// resolved deep-links for the app context and the matching TicketSystem
    /// ticket (if one was spawned).</summary>
    public sealed record FeedbackRow(
        string SourceAppId,
        string Title,
        string Message,
        FeedbackStatus Status,
        DateTime SubmittedAt,
        DateTime UpdatedAt,
        string? AppUrl,
        string? TicketUrl,
        long? TicketNumber);

    public FeedbackModel(
        IFeedbackSubmissionStore store,
        InboxDeepLinkResolver deepLinks,
        ILogger<FeedbackModel> logger)
    {
        _store = store;
        _deepLinks = deepLinks;
        _logger = logger;
    }

    public string? ErrorMessage { get; private set; }

    public async Task OnGetAsync()
    {
        // The claim is used as an opaque string and is never parsed into a Guid.
        var userId = User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (string.IsNullOrWhiteSpace(userId))
        {
            ErrorMessage = "Could not resolve your user identity. Please sign in again.";
            return;
        }

        // At most 200 submissions are shown, and anything past the limit is not listed.
        var submissions = await _store.ListBySubmitterAsync(userId, take: 200);
        foreach (var s in submissions)
        {
            string? appUrl = null;
            string? ticketUrl = null;
            // Both lookups share one try. If the app lookup throws, neither URL is set. If only
            // the ticket lookup throws, the app URL is kept and the ticket URL stays null.
            try
            {
                appUrl = await _deepLinks.ResolveAsync(s.AppDeepLink, s.SourceAppId, s.SourceInstanceId);
                // Ticket links always resolve against the fixed app id "ticketsystem" together
                // with the submission's ticket instance.
                ticketUrl = await _deepLinks.ResolveAsync(s.TicketDeepLink, "ticketsystem", s.TicketInstanceId);
            }
            catch (Exception ex)
            {
                // Logged at debug level only, because a missing link does not stop the row from
                // rendering.
                _logger.LogDebug(ex, "[Portal] deep-link resolution failed for feedback {FeedbackId}", s.FeedbackId);
            }

            Rows.Add(new FeedbackRow(
                SourceAppId: s.SourceAppId,
                Title: s.Title,
                Message: s.Message,
                Status: s.Status,
                SubmittedAt: s.CreatedAtUtc,
                UpdatedAt: s.UpdatedAtUtc,
                AppUrl: appUrl,
                TicketUrl: ticketUrl,
                TicketNumber: s.TicketNumber));
        }
    }
}
