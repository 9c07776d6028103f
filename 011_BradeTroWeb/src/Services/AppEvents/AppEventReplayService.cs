/*
 * Lets an administrator act on a stored dead-lettered event. Replay re-parses the saved JSON, runs
 * it through the same inbox ingest as live traffic, and then marks the row Replayed with the
 * delivered count. Dismiss marks the row Dismissed without ingesting anything.
 */
using System.Text.Json;
using BradeTro.Web.Services.Inbox;

namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// Admin replay-dead-letters tool (plan §4.2): take a persisted <see cref="AppEventViolation"/>,
/// re-validate/ingest its stored payload through the SAME <see cref="IInboxService"/> path live
/// traffic uses, then mark the row <see cref="AppEventViolationStatus.Replayed"/>.
/// <para>
/// The stored payload is the exact JSON the handler dead-lettered (see AppEventsMessageHandler.Truncate),
/// so replay is deterministic; payloads over the 8 KB storage cap are clipped and won't round-trip —
/// re-publish those from the source instance instead.
/// </para>
/// </summary>
public sealed class AppEventReplayService
{
    private readonly IAppEventViolationRepository _violations;
    private readonly IInboxService _inbox;
    private readonly ILogger<AppEventReplayService> _logger;

    public AppEventReplayService(
        IAppEventViolationRepository violations,
        IInboxService inbox,
        ILogger<AppEventReplayService> logger)
    {
        _violations = violations;
        _inbox = inbox;
        _logger = logger;
    }

    /// <summary>
    /// Re-ingest a stored violation's payload. Returns the number of inbox rows delivered, or
    /// <c>null</c> when the violation doesn't exist, is already resolved, or its payload no longer
    /// deserializes — in every case the row's status is left untouched so it stays visible/replayable.
    /// </summary>
    public async Task<int?> ReplayAsync(Guid violationId, CancellationToken ct = default)
    {
        var violation = await _violations.GetAsync(violationId, ct);
        if (violation is null)
        {
            _logger.LogWarning("[AppEvents] replay: violation {Id} not found.", violationId);
            return null;
        }
        // Only Open rows replay. A second replay of a row already Replayed or Dismissed returns
        // null instead of delivering the event twice.
        if (violation.Status != AppEventViolationStatus.Open)
        {
            _logger.LogInformation("[AppEvents] replay: violation {Id} already {Status}.", violationId, violation.Status);
            return null;
        }

        AppEventPayload? evt;
        try
        {
            evt = JsonSerializer.Deserialize<AppEventPayload>(violation.PayloadJson);
        }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "[AppEvents] replay: stored payload for violation {Id} is not parseable.", violationId);
            return null;
        }
        // A stored body of the JSON literal null deserializes to null. It is rejected here without
        // touching the row.
        if (evt is null) return null;

        // Ingest runs before the row is resolved. If IngestAsync throws, the exception propagates,
        // ResolveAsync never runs, and the row stays Open so it can be replayed again.
        var delivered = await _inbox.IngestAsync(evt, ct);
        await _violations.ResolveAsync(violationId, AppEventViolationStatus.Replayed,
            $"replayed by admin; delivered to {delivered} inbox rows", ct);

        _logger.LogInformation(
            "[AppEvents] violation {Id} ({AppId}/{Reason}) replayed — {Delivered} inbox rows.",
            violationId, violation.AppId, violation.Reason, delivered);
        return delivered;
    }

    /// <summary>Mark a violation dismissed (won't re-ingest). False when it doesn't exist or is already resolved.</summary>
    public async Task<bool> DismissAsync(Guid violationId, string? note, CancellationToken ct = default)
    {
        // There is no Open check here. The bool from ResolveAsync alone decides the result and
        // whether anything is logged, and a null note becomes "dismissed by admin".
        var ok = await _violations.ResolveAsync(violationId, AppEventViolationStatus.Dismissed, note ?? "dismissed by admin", ct);
        if (ok) _logger.LogInformation("[AppEvents] violation {Id} dismissed.", violationId);
        return ok;
    }
}
