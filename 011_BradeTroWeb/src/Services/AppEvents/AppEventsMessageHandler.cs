/*
 * Consumes each app.events.* message and turns it into a broker ack or retry decision.
 * ProcessAsync parses the JSON, checks required fields and the claimed instance, then ingests the
 * event into user inboxes. After a successful ingest it runs subject-catalog accounting, feedback
 * tracking and relay, each in its own try so its failure cannot change the result. Every rejection
 * goes through DeadLetterAsync, which stores a size-capped violation row and sends an ops alert
 * throttled per app through a shared timestamp map. Retry is returned only when ingest throws
 * below the delivery ceiling; every other returned action is Ack.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using BradeTro.Web.Services.Inbox;
using MelneVex.Identity.Application.Common.Interfaces;

namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// App-origin inbox events (Ring 0). Converts the universal inbox into the
/// cross-app notification primitive: a producing app publishes ONE envelope and MelneVex
/// fans it into every user's single inbox. Validation-driven — persisted policy decides
/// what's accepted and what's dead-lettered; this handler only translates an ingest
/// disposition into a broker ack/term/retry decision.
/// </summary>
public sealed class AppEventsMessageHandler
{
    // Cap the "app has gone silent" page to one per (app, window) so a persistent
    // misconfiguration can't re-page the on-call on every dead-lettered event.
    private static readonly TimeSpan AlertThrottle = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Delivery-attempt ceiling for retryable (ingest) failures. Schema-invalid /
    /// unknown-instance events are terminal on the FIRST attempt (never retried).
    /// Single source of truth — also sizes the consumer's MaxDeliver in Program.cs.
    /// </summary>
    public const int MaxDeliver = 5;

    /// <summary>Bound on stored raw payload (mirrors the CrashReporting handlers' ceiling).</summary>
    private const int MaxStoredPayloadChars = 8192;

    private readonly IAppEventPolicyStore _policies;
    private readonly IAppEventViolationRepository _violations;
    private readonly AppEventIngestValidator _validator;
    private readonly IInboxService _inbox;
    private readonly ILogger<AppEventsMessageHandler> _logger;
    private readonly IOpsAlertSink? _alerts;
    private readonly IAppEventSubjectCatalogStore? _subjectCatalog;
    private readonly FeedbackSubmissionTracker? _feedbackTracker;
    private readonly AppEventRelayService? _relay;
    /// <summary>
    /// Last alert time per app key, compared case-insensitively. Rejections with no app id share
    /// the single "(unknown app)" bucket.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastAlertUtc =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Everything after the logger is optional. A null alerts sink silences pages, and a null
    /// relay, catalog or tracker just skips that post-ingest step.
    /// </summary>
    public AppEventsMessageHandler(
        IAppEventPolicyStore policies,
        IAppEventViolationRepository violations,
        AppEventIngestValidator validator,
        IInboxService inbox,
        ILogger<AppEventsMessageHandler> logger,
        IOpsAlertSink? alerts = null,
        AppEventRelayService? relay = null,
        IAppEventSubjectCatalogStore? subjectCatalog = null,
        FeedbackSubmissionTracker? feedbackTracker = null)
    {
        _policies = policies;
        _violations = violations;
        _validator = validator;
        _inbox = inbox;
        _logger = logger;
        _alerts = alerts;
        _subjectCatalog = subjectCatalog;
        _feedbackTracker = feedbackTracker;
        _relay = relay;
    }

    /// <summary>
    /// Core handler, testable without a live NATS connection. Mirrors
    /// CrashReportsMessageHandler.ProcessAsync:
    /// <list type="bullet">
    /// <item>deserialize failure / missing required field → persist violation + ack (Term semantics);</item>
    /// <item>unknown instanceId → persist + ack under Enforce (Observe: persist + ingest + ack);</item>
    /// <item>persist then <see cref="IInboxService.IngestAsync"/>; on its failure → for ATTEMPT〈5:
    /// return Retry (no violation persisted — the payload is well-formed, unlike CrashReporting's
    /// unparseable-only rule); at the ceiling → persist an <c>ingest_failed</c> violation and ack.</item>
    /// </list></summary>
    public async Task<AppEventMessageAction> ProcessAsync(
        string subject, string? data, int numDelivered, CancellationToken ct = default)
    {
        AppEventPayload? evt;
        try
        {
            // NATS message bodies are raw UTF-8 JSON bytes (no per-message content-type
            // header to route on), so payload validity is content-driven like every other
            // MelneVex NATS handler: a payload that won't parse OR is missing a required
            // envelope field is a permanent Term event, never worth retrying.
            if (string.IsNullOrWhiteSpace(data))
            {
                // With no body there is no app id to derive, so the alert key becomes "(unknown
                // app)". The stored payload is "" because Truncate maps null to empty.
                await DeadLetterAsync(subject, "", "", "", AppEventViolationReason.MalformedPayload,
                    "payload is empty", null, ct: ct);
                return AppEventMessageAction.Ack;
            }

            evt = JsonSerializer.Deserialize<AppEventPayload>(data);
            if (evt is null)
            {
                // Reached when the body is the JSON literal null. The app id comes from the
                // subject, for example "app.events.crm.x" gives "crm", and a non-matching subject
                // gives "".
                await DeadLetterAsync(subject, "", DeriveAppId(subject, ""), "",
                    AppEventViolationReason.MalformedPayload, "payload deserialized to null", data, ct: ct);
                return AppEventMessageAction.Ack;
            }
        }
        catch (JsonException ex)
        {
            await DeadLetterAsync(subject, "", DeriveAppId(subject, ""), "",
                AppEventViolationReason.MalformedPayload, ex.Message, data, ct: ct);
            return AppEventMessageAction.Ack;
        }

        // When dupEventId comes back true, the rejection is recorded as DuplicateEventId rather
        // than MalformedPayload. Both reasons are terminal and acked on the first attempt.
        var missingField = AppEventIngestValidator.ValidateRequiredFields(evt, out var dupEventId);
        if (missingField is not null)
        {
            var reason = dupEventId ? AppEventViolationReason.DuplicateEventId : AppEventViolationReason.MalformedPayload;
            // InstanceId may be null at this point and is stored as "".
            await DeadLetterAsync(subject, evt.EventId, evt.AppId, evt.InstanceId ?? "", reason,
                $"required field '{missingField}' is missing", data, evt.OccurredAt, ct);
            return AppEventMessageAction.Ack;
        }

        // Instance binding — the trust isolation check (plan §5.7). A claimed instanceId
        // that isn't a known registered instance is the NATS twin of NotifyStreamer's
        // isHubRoom enforcement: under Enforce the event never reaches anyone's inbox.
        var unknownInstance = await _validator.ValidateInstanceAsync(evt.InstanceId, ct);
        // A non-null result is the violation reason for the claimed instance. Null means the
        // instance check passed.
        if (unknownInstance is not null)
        {
            // Policy is read only on this path. The violation row is written before the mode
            // check, so under Observe the event leaves a row (error "policy=Observe") and is still
            // delivered.
            var policy = await _policies.GetAsync(evt.AppId, ct);
            await DeadLetterAsync(subject, evt.EventId, evt.AppId, evt.InstanceId,
                unknownInstance.Value, $"policy={policy.Mode}", data, evt.OccurredAt, ct);
            if (policy.Mode == AppEventPolicyMode.Enforce)
            {
                _logger.LogWarning(
                    "[AppEvents] event {EventId} from {AppId} dead-lettered ({Reason}) under Enforce policy.",
                    evt.EventId, evt.AppId, unknownInstance.Value);
                return AppEventMessageAction.Ack;
            }

            // Under Observe, control falls through to ingest exactly as for a valid event.
            _logger.LogWarning(
                "[AppEvents] event {EventId} from {AppId} violated ({Reason}) but Observe policy — delivering anyway.",
                evt.EventId, evt.AppId, unknownInstance.Value);
        }

        try
        {
            // The count is logged only. None of the following steps depend on its value.
            var delivered = await _inbox.IngestAsync(evt, ct);
            _logger.LogInformation("[NATS] App event from {AppId} delivered to {Delivered} inboxes: {Title}", evt.AppId, delivered, evt.Title);

            // Discovery ledger: subject + schema drift (plan §4.3). IngestAsync already
            // returned, so the event is DURABLE — a ledger failure must never bubble up
            // and NAK an already-delivered event.
            if (_subjectCatalog != null)
            {
                // Records the (AppId, EventType) pair, for example ("crm", "order.created"), as
                // described by AppEventSubjectRow.
                try { await _subjectCatalog.RecordAsync(evt.AppId, evt.EventType, ct); }
                catch (Exception ex) { _logger.LogDebug(ex, "[AppEvents] subject-catalog accounting failed for {AppId}/{EventType}", evt.AppId, evt.EventType); }
            }

            // Feedback hand-off tracking (plan §1b): aggregate submitted/dismissed/
            // opened per instance. IngestAsync has already returned so the event is
            // delivered — a tracker failure must never bubble up and NAK it.
            if (_feedbackTracker != null)
            {
                try { await _feedbackTracker.ObserveAsync(evt.AppId, evt.EventType, evt.InstanceId, data, ct); }
                catch (Exception ex) { _logger.LogDebug(ex, "[AppEvents] feedback tracking failed for {AppId}/{EventType}", evt.AppId, evt.EventType); }
            }

            // RELAY — forward the RAW envelope to any downstream instance with a grant.
            // Strictly AFTER ingest (the source event is already durable in APP_EVENTS and
            // its inbox rows exist), strictly BEST-EFFORT: a thrown relay must never flip
            // the ack decision below or force a redelivery that would double-deliver.
            if (_relay != null)
            {
                // RelayAsync already catches its own faults, so this catch is a second layer. It
                // passes the original data string, which is non-empty here because empty bodies
                // were rejected above.
                try { await _relay.RelayAsync(subject, evt, data, ct); }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "[AppEvents] relay threw for {Subject} ({EventId}) — ingest already delivered; acking anyway.",
                        subject, evt.EventId);
                }
            }
            return AppEventMessageAction.Ack;
        }
        catch (Exception ex)
        {
            // Example with MaxDeliver 5: numDelivered 4 returns Retry with nothing persisted,
            // while 5 or more stores an IngestFailed violation and acks, ending redelivery.
            if (numDelivered >= MaxDeliver)
            {
                await DeadLetterAsync(subject, evt.EventId, evt.AppId, evt.InstanceId,
                    AppEventViolationReason.IngestFailed, ex.Message, data, evt.OccurredAt, ct);
                return AppEventMessageAction.Ack;
            }

            _logger.LogWarning(ex, "[NATS] App event {EventId} from {Subject} failed on attempt {Attempt}/{Max}; retrying.",
                evt.EventId, subject, numDelivered, MaxDeliver);
            return AppEventMessageAction.Retry;
        }
    }

    /// <summary>Persist the dead-letter row, then fire a throttled ops alert. Persist failure
    /// is logged but never prevents the caller's ack decision.</summary>
    private async Task DeadLetterAsync(
        string subject, string eventId, string appId, string instanceIdClaimed,
        AppEventViolationReason reason, string error, string? payloadJson,
        DateTime? occurredAtUtc = null, CancellationToken ct = default)
    {
        // OccurredAt falls back to the current UTC time when the envelope time is unavailable, as
        // on the malformed-payload paths.
        var violation = new AppEventViolation
        {
            EventId = eventId,
            AppId = appId,
            InstanceIdClaimed = instanceIdClaimed,
            Subject = subject,
            Reason = reason,
            PayloadJson = Truncate(payloadJson),
            Error = error,
            OccurredAt = occurredAtUtc ?? DateTime.UtcNow,
        };

        try
        {
            // A storage failure is only logged. The alert below still fires, so the rejection is
            // not lost from view.
            await _violations.RecordAsync(violation, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[AppEvents] failed to persist violation for {Subject} ({Reason}).", subject, reason);
        }

        // Throttling is by app only. Rejections from one app with different reasons inside five
        // minutes produce a single page that names only the first reason.
        AlertThrottled(appId, reason, error);
    }

    // ── App-id derivation (shared with the ingest validator's subject convention) ─

    /// <summary>
    /// App id: from the envelope when present, else derived from the subject when it matches
    /// the convention <c>app.events.{appId}.{eventType...}</c> (char-split, no regex — same
    /// rule as NotifyStreamerMessageHandler and CrashReports).
    /// </summary>
    private static string DeriveAppId(string subject, string claimedAppId)
    {
        // Unlike the relay's version, this one falls back to the empty claimedAppId, so callers
        // get "" rather than null for a subject that does not match.
        if (!string.IsNullOrEmpty(claimedAppId)) return claimedAppId;
        var segments = subject.Split('.');
        return segments.Length > 2 && segments[0] == "app" && segments[1] == "events"
            ? segments[2]
            : claimedAppId;
    }

    // ── Alert throttle (one page per app+window, like AppVersionBumpMessageHandler) ─

    private void AlertThrottled(string appId, AppEventViolationReason reason, string error)
    {
        if (_alerts is null) return;

        // An empty app id is mapped to a fixed bucket, so all unattributed rejections share one
        // throttle window.
        var key = string.IsNullOrEmpty(appId) ? "(unknown app)" : appId;
        var now = DateTime.UtcNow;
        // The window is measured from the last page actually sent, because suppressed calls leave
        // the stamp unchanged.
        if (_lastAlertUtc.TryGetValue(key, out var last) && now - last < AlertThrottle)
            return;
        _lastAlertUtc[key] = now;

        _alerts.Notify($"App event rejected: {key}",
            $"An app.events.* event was dead-lettered ({reason}). {error} — review at /admin/app-events/violations.",
            OpsAlertSeverity.Warning);
    }

    /// <summary>
    /// Example: a 10,000-character payload is stored as its first 8192 characters, and null or ""
    /// is stored as "".
    /// </summary>
    private static string? Truncate(string? payload)
        => string.IsNullOrEmpty(payload)
            ? ""
            : payload.Length > MaxStoredPayloadChars ? payload[..MaxStoredPayloadChars] : payload;
}
