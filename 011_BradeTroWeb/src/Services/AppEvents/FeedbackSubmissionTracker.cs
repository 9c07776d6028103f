/*
 * Turns app event envelopes into feedback submission records: feedback.created inserts or
 * refreshes a row through the store, and ticket.created, ticket.resolved and ticket.closed move
 * the matching row's status and fill ticket details. Payloads are read with JsonDocument through a
 * path helper that tolerates missing or mistyped fields, and exceptions from parsing or the store
 * are logged at Debug level rather than passed to the caller.
 */
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// Observes locally-delivered app events and records one submission row per
/// <c>feedback.created</c>, plus keeps status/ticket fields fresh from <c>ticket.*</c> echoes.
/// </summary>
public sealed class FeedbackSubmissionTracker
{
    private readonly IFeedbackSubmissionStore _store;
    private readonly ILogger<FeedbackSubmissionTracker> _logger;

    public FeedbackSubmissionTracker(IFeedbackSubmissionStore store, ILogger<FeedbackSubmissionTracker> logger)
    {
        _store = store;
        _logger = logger;
    }

    /// <summary>Process one event. Safe to call for every event type — it ignores anything
    /// that isn't Feedback. Never throws: failures are logged and swallowed.</summary>
    public async Task ObserveAsync(string appId, string eventType, string instanceId, string rawJson, CancellationToken ct = default)
    {
        // Malformed JSON from JsonDocument.Parse and store failures both land in the catch below,
        // so a bad event never throws out of this method.
        try
        {
            if (string.Equals(eventType, "feedback.created", StringComparison.Ordinal))
            {
                await ObserveFeedbackCreatedAsync(appId, instanceId, rawJson, ct);
                return;
            }
            // Other ticket.* types also pass here and are dropped later when they map to no
            // status.
            if (eventType.StartsWith("ticket.", StringComparison.Ordinal))
            {
                await ObserveTicketEchoAsync(appId, eventType, instanceId, rawJson, ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[FeedbackTracker] observe failed for {AppId}/{EventType} — non-fatal", appId, eventType);
        }
    }

    private async Task ObserveFeedbackCreatedAsync(string appId, string instanceId, string rawJson, CancellationToken ct)
    {
        // An empty or whitespace payload parses as an empty object, which then fails the
        // required-field check and is skipped.
        using var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(rawJson) ? "{}" : rawJson);
        var root = doc.RootElement;

        var feedbackId = TryGetString(root, "data", "feedbackId");
        var submitter = TryGetString(root, "data", "submitterUserId");
        // The feedback id is half of the row key and the submitter id is what the list query
        // filters on, so a row without either is not stored.
        if (string.IsNullOrWhiteSpace(feedbackId) || string.IsNullOrWhiteSpace(submitter))
        {
            _logger.LogDebug("[FeedbackTracker] feedback.created from {AppId} missing data.feedbackId/submitterUserId — not tracked", appId);
            return;
        }

        // Title falls back to an empty string for the NOT NULL column; the timestamps set here are
        // not written, because the store stamps created_at and updated_at itself.
        await _store.UpsertSubmittedAsync(new FeedbackSubmission(
            FeedbackId: feedbackId,
            SourceAppId: appId,
            SourceInstanceId: instanceId,
            SubmitterUserId: submitter,
            Title: TryGetString(root, "title") ?? "",
            Message: TryGetString(root, "body"),
            AppDeepLink: TryGetString(root, "deepLink"),
            Status: FeedbackStatus.Submitted,
            TicketDeepLink: null,
            TicketNumber: null,
            CreatedAtUtc: DateTime.UtcNow,
            UpdatedAtUtc: DateTime.UtcNow), ct);
        _logger.LogInformation("[FeedbackTracker] tracking feedback {FeedbackId} from {AppId} (submitter {Submitter})",
            feedbackId, appId, submitter);
    }

    private async Task ObserveTicketEchoAsync(string appId, string eventType, string instanceId, string rawJson, CancellationToken ct)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(rawJson) ? "{}" : rawJson);
        var root = doc.RootElement;

        // The ticket event carries the feedback it was created from. data.sourceAppId is the
        // preferred scope; the envelope app id is only a fallback.
        var feedbackId = TryGetString(root, "data", "feedbackId");
        if (string.IsNullOrWhiteSpace(feedbackId)) return;

        // Only these three types change state; any other ticket type maps to null and returns
        // without touching the store.
        var status = eventType switch
        {
            "ticket.created"  => FeedbackStatus.Ticketed,
            "ticket.resolved" => FeedbackStatus.Resolved,
            "ticket.closed"   => FeedbackStatus.Closed,
            _ => (FeedbackStatus?)null,
        };
        if (status is null) return;

        var scopeApp = TryGetString(root, "data", "sourceAppId") ?? appId;
        // Because TryGetString returns a number's raw text, both 42 and "42" give 42, while 4.5 or
        // a missing field gives null, which keeps any stored number.
        var number = TryGetLong(root, "data", "ticketNumber");
        var deepLink = TryGetString(root, "deepLink");
        // The instance that delivered this ticket event is stored as ticket_instance_id.
        var updated = await _store.UpdateTicketAsync(scopeApp, feedbackId, status.Value, deepLink, number, instanceId, ct);
        if (!updated)
            _logger.LogDebug("[FeedbackTracker] ticket echo {EventType} for unknown feedback {FeedbackId} — ignored", eventType, feedbackId);
    }

    /// <summary>
    /// Walks the path one property at a time, returning null once a step is not an object or lacks
    /// the key; a final string yields its value, a number or boolean its raw JSON text (true gives
    /// "true"), and null, arrays or objects give null.
    /// </summary>
    private static string? TryGetString(System.Text.Json.JsonElement root, params string[] path)
    {
        var el = root;
        foreach (var p in path)
        {
            if (el.ValueKind != System.Text.Json.JsonValueKind.Object || !el.TryGetProperty(p, out el))
                return null;
        }
        return el.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => el.GetString(),
            System.Text.Json.JsonValueKind.Number => el.GetRawText(),
            System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False => el.GetRawText(),
            _ => null,
        };
    }

    private static long? TryGetLong(System.Text.Json.JsonElement root, params string[] path)
    {
        var s = TryGetString(root, path);
        return long.TryParse(s, out var v) ? v : null;
    }
}
