/*
 * Forwards each event the hub has accepted to every downstream instance that holds a matching
 * relay grant, publishing the unchanged raw JSON on a subject built from the target, the source
 * app and the event type. RelayAsync derives the app id and event type from the source subject,
 * looks up grants for that pair, and publishes once per grant. After each successful publish it
 * writes grant delivery counters and a per-event record. A failed grant lookup or publish is
 * logged and raised as an ops alert, throttled per key through a shared timestamp map. No
 * exception leaves RelayAsync.
 */
using System.Collections.Concurrent;
using BradeTro.Web.Services.Inbox;
using MelneVex.Identity.Application.Common.Interfaces;

namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// For each accepted envelope, find matching relay GRANTS and forward the raw JSON to
/// the target instance's per-source delivery subject —
/// <c>melnevex.{target}.events.{source}.{type}</c>. Relay is a Ring-1 subscription: the
/// hub's consumer subscribes on the per-message subject, so it must select
/// <c>app.events.&gt;</c> (it deliberately does NOT capture <c>.delivery.&gt;</c>).
/// <para>
/// Everything here is BEST-EFFORT: any failure (grant lookup, publish) is logged and
/// swallowed — the caller always acks <c>app.events.*</c>, so a relay fault can never
/// affect the hub's own inbox. The source event stays durable in <c>APP_EVENTS</c>
/// regardless.
/// </para>
/// </summary>
public class AppEventRelayService
{
    // Cap the "Relayed delivery is lost" audit to one alert per (target, ~5min) so a
    // sustained broker outage can't re-page the on-call every event. Per-instance is
    // enough (the hub runs a single admin-service instance).
    private static readonly TimeSpan AlertThrottle = TimeSpan.FromMinutes(5);

    private readonly IAppEventRelayGrantStore _grants;
    private readonly AppEventRelayPublisher   _publisher;
    private readonly ILogger<AppEventRelayService> _logger;
    private readonly IOpsAlertSink? _alerts;
    /// <summary>
    /// Holds the time of the last sent alert per throttle key, compared case-insensitively. Keys
    /// are prefixed "grant-store:" or "target:", so the two alert kinds never suppress each other.
    /// Entries are only ever added or overwritten, never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastAlertUtc =
        new(StringComparer.OrdinalIgnoreCase);

    // Optional sinks. Nullable: back-compat with the 3-arg constructor callers / tests.
    private readonly IAppEventRelayDeliveryStore? _deliveries;
    private readonly IAppEventRelayEventDeliveryStore? _eventDeliveries;

    /// <summary>
    /// Only the first three dependencies are required. With a null alerts sink AlertThrottled
    /// returns at once, and with a null delivery store its recording step is skipped, so the relay
    /// itself still runs.
    /// </summary>
    public AppEventRelayService(
        IAppEventRelayGrantStore grants,
        AppEventRelayPublisher publisher,
        ILogger<AppEventRelayService> logger,
        IOpsAlertSink? alerts = null,
        IAppEventRelayDeliveryStore? deliveries = null,
        IAppEventRelayEventDeliveryStore? eventDeliveries = null)
    {
        _grants     = grants;
        _publisher  = publisher;
        _logger     = logger;
        _alerts     = alerts;
        _deliveries = deliveries;
        _eventDeliveries = eventDeliveries;
    }

    /// <summary>
    /// Relay one accepted envelope to every matching downstream instance. Never throws.
    /// <paramref name="sourceSubject"/> is the subject the source instance publishes on;
    /// the envelope's own <c>appId</c>/<c>instanceId</c> are trusted UNCHANGED apart from
    /// the subject-derived fallback — the raw JSON is forwarded as-is.
    /// </summary>
    public virtual async Task RelayAsync(
        string sourceSubject,
        AppEventPayload evt,
        string rawJson,
        CancellationToken ct = default)
    {
        // This outer try wraps derivation, lookup and the whole grant loop, so anything not caught
        // by an inner handler, including cancellation through ct, is logged here instead of
        // reaching the handler's ack logic.
        try
        {
            // The envelope carries no appId/eventType FIELDS (those are subject segments
            // per the contract), so the app id comes from the envelope when present and
            // otherwise from the source subject — exactly what the hub validator does.
            var appId     = DeriveAppId(sourceSubject, evt.AppId);
            // Example: subject "app.events.crm.order.created" gives eventType "order.created". If
            // evt.AppId is empty, appId is "crm".
            var eventType = DeriveEventType(sourceSubject);

            IReadOnlyList<AppEventRelayGrant> grants;
            try
            {
                // Grants are matched on the derived app id and event type, not on the raw subject.
                grants = await _grants.FindMatchesAsync(appId, eventType, ct);
            }
            catch (Exception ex)
            {
                // Relay is best-effort BY DESIGN — the source event stays durable in
                // APP_EVENTS — but a grant-store outage must not be INVISIBLE: an admin
                // relying on a relay would otherwise see events ack and be silently lost.
                // Throttled alert (same shape as the target-down one below).
                _logger.LogError(ex,
                    "[AppEvents] relay grant lookup failed for {Subject} — event acks, relayed delivery skipped.",
                    sourceSubject);
                // The key is per source app, for example "grant-store:crm". A second lookup
                // failure for "crm" within five minutes is logged but sends no alert, while a
                // failure for another app still alerts.
                AlertThrottled($"grant-store:{appId}",
                    $"App event relay: grant lookup failed for '{appId}'",
                    $"The grant store (app_event_relay_grants) could not be read while relaying an event from '{appId}' " +
                    $"({ex.Message}). Relayed delivery for that event is lost — review at /admin/app-events/grants.",
                    OpsAlertSeverity.Warning);
                return;
            }

            // With no grants there is nothing to publish, count or alert, so the method returns
            // quietly.
            if (grants.Count == 0) return;

            foreach (var grant in grants)
            {
                // Built from the derived appId, the same value the grants were matched on. Example:
                // target "inst2", appId "crm", eventType "order.created" gives
                // "melnevex.inst2.events.crm.order.created".
                var subject = DeliverySubject(grant.TargetInstanceId, appId, eventType);
                // Per-grant isolation: one grant's publish failure must not suppress the
                // remaining grants' relay. The publisher doesn't normally throw on publish
                // failure, but guard here so the loop continues regardless.
                bool published;
                try
                {
                    // rawJson goes out exactly as received, so downstream consumers see the
                    // source's own bytes rather than a re-serialized payload.
                    published = await _publisher.PublishAsync(subject, rawJson);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "[AppEvents] relay publisher threw for {Subject} — event acks, relayed delivery lost.",
                        subject);
                    // Treating a throw as false sends it through the same warning and throttled
                    // alert as a publish that reports failure.
                    published = false;
                }
                // Relay accounting (plan §4.4): a successful publish bumps the grant's
                // delivery counters + lag. BEST-EFFORT — a ledger failure must never
                // affect relay or ingest, so it's wrapped and logged at debug only.
                if (published)
                {
                    try
                    {
                        // Delivery counters are keyed by the derived appId and the grant's target,
                        // and are written only for publishes that reported success.
                        if (_deliveries != null)
                            await _deliveries.RecordDeliveryAsync(appId, grant.TargetInstanceId, ct);
                    }
                    catch (Exception aex)
                    {
                        _logger.LogDebug(aex,
                            "[AppEvents] relay delivery accounting failed for {TargetInstanceId}",
                            grant.TargetInstanceId);
                    }

                    // Per-event relay record. Its own best-effort try so its failure is
                    // independent of the grant counters.
                    try
                    {
                        // The per-event record stores the envelope's EventId and Title along with
                        // the derived appId and eventType, one row for each target reached.
                        if (_eventDeliveries != null)
                            await _eventDeliveries.RecordAsync(
                                evt.EventId, appId, eventType, grant.TargetInstanceId, evt.Title, ct);
                    }
                    catch (Exception eex)
                    {
                        _logger.LogDebug(eex,
                            "[AppEvents] relay event-delivery log failed for {TargetInstanceId}",
                            grant.TargetInstanceId);
                    }
                }

                if (!published)
                {
                    // The alert below is keyed "target:{id}", so an outage of one target pages
                    // once per five-minute window no matter how many source apps or events fail
                    // against it.
                    _logger.LogWarning(
                        "[AppEvents] relay publish to {TargetInstanceId} failed for event {EventId} from {AppId} — source event stays durable in APP_EVENTS.",
                        grant.TargetInstanceId, evt.EventId, appId);
                    // A relayed delivery silently NOT happening is a real SLO risk (the
                    // source event acks fine, so nothing else flags it). Throttled so a
                    // sustained broker outage pages once per (target, window), not per event.
                    AlertThrottled($"target:{grant.TargetInstanceId}",
                        $"App event relay: delivery to '{grant.TargetInstanceId}' failing",
                        $"Relaying events from '{appId}' to instance '{grant.TargetInstanceId}' failed (broker or stream unavailable). " +
                        $"The source events remain durable in APP_EVENTS, but relayed delivery is lost until the broker is fixed — review grants at /admin/app-events/grants.",
                        OpsAlertSeverity.Warning);
                }
            }
        }
        catch (Exception ex)
        {
            // Outer guard: a relay fault must NEVER escape to the caller, which would
            // otherwise flip the app.events.* ack decision and force a redelivery loop.
            // Best-effort by contract.
            _logger.LogError(ex,
                "[AppEvents] relay failed for {Subject} — never affects the ack decision.", sourceSubject);
        }
    }

    // ── Subject / id derivation (mirrors AppEventIngestValidator) ────────────────

    /// <summary>
    /// The source app's id: the envelope's <c>appId</c> when present, else the second
    /// dot-segment of <c>app.events.{appId}.{eventType...}</c> (char-split, no regex —
    /// same form the hub validator gates on). Exposed seam for tests.
    /// </summary>
    public static string DeriveAppId(string subject, string? claimedAppId)
    {
        // A non-empty envelope app id wins even if the subject names a different app.
        if (!string.IsNullOrEmpty(claimedAppId)) return claimedAppId;
        var segments = subject.Split('.');
        // Example: claimedAppId null and subject "app.events.crm.x" give "crm". A subject such as
        // "other.crm" does not match, so the null or empty claimed value is returned as is.
        return segments.Length > 2 && segments[0] == "app" && segments[1] == "events"
            ? segments[2]
            : claimedAppId!;
    }

    /// <summary>
    /// The eventType — everything after <c>app.events.{appId}.</c>, dots preserved
    /// (preserve-the-whole-remainder, matching the subscribe subject's
    /// <c>app.events.{appId}.&gt;</c> which yields the full tail).
    /// </summary>
    public static string DeriveEventType(string subject)
    {
        // Example: "app.events.crm.order.created" splits into five segments, and segments 3 onward
        // are rejoined as "order.created". "app.events.crm" has only three segments and gives "".
        var segments = subject.Split('.');
        return segments.Length > 3 && segments[0] == "app" && segments[1] == "events"
            ? string.Join(".", segments[3..])
            : "";
    }

    /// <summary>
    /// The per-source DELIVERY subject a downstream consumer subscribes on:
    /// <c>melnevex.{targetInstanceId}.events.{sourceAppId}.{eventType}</c>.
    /// </summary>
    public static string DeliverySubject(string targetInstanceId, string sourceAppId, string eventType)
        => $"melnevex.{targetInstanceId}.events.{sourceAppId}.{eventType}";

    // ── Alert throttle (same shape as AppEventsMessageHandler.AlertThrottled) ─────

    private void AlertThrottled(string key, string title, string message, OpsAlertSeverity severity)
    {
        // Without a sink no timestamp is recorded either, so the map stays empty.
        if (_alerts is null) return;

        var now = DateTime.UtcNow;
        // Suppressed calls do not refresh the stamp, so the window runs from the last alert
        // actually sent. Example: an alert at 10:00, a failure at 10:04 is silent, and a failure
        // at 10:05 sends again because the gap is no longer under five minutes.
        if (_lastAlertUtc.TryGetValue(key, out var last) && now - last < AlertThrottle)
            return;
        // The stamp is written before Notify, so a Notify that throws still starts the window.
        _lastAlertUtc[key] = now;

        _alerts.Notify(title, message, severity);
    }
}
