/*
 * Checks incoming app events in two stages. ValidateRequiredFields is a static check of the
 * payload alone and names the first blank field. ValidateInstanceAsync then looks the instance id
 * up in two id sets, known and running, built from the repository's deployed list. Those sets are
 * shared by all callers, rebuilt at most once per InstanceCacheSeconds under a semaphore, and
 * forced stale by InvalidateCache. The two checks don't depend on each other, so the caller
 * chooses whether and in what order to run them.
 */
using MelneVex.Platform.Services.Domain;
using BradeTro.Web.Services.Inbox;
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// Validates incoming app-event requests against the known deployed instances.
/// </summary>
public sealed class AppEventIngestValidator
{
    private readonly IAppInstanceRepository _appInstances;
    private readonly ILogger<AppEventIngestValidator> _logger;

    /// <summary>
    /// Lets only one caller rebuild the instance sets at a time; callers that find a fresh cache
    /// never touch it.
    /// </summary>
    private readonly SemaphoreSlim _cacheLock = new(1, 1);
    /// <summary>
    /// Case-insensitive, so "Inst-A" and "inst-a" match. A reload replaces the sets whole, so a
    /// caller still holding the old references keeps a consistent pair.
    /// </summary>
    private HashSet<string> _knownInstanceIds = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _runningInstanceIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// DateTime.MinValue means never loaded or invalidated, and every read treats it as stale.
    /// </summary>
    private DateTime _cacheLoadedAtUtc = DateTime.MinValue;

    public const int InstanceCacheSeconds = 60;

    public AppEventIngestValidator(IAppInstanceRepository appInstances, ILogger<AppEventIngestValidator> logger)
    {
        _appInstances = appInstances;
        _logger = logger;
    }

    /// <summary>
    /// Validates required fields on a parsed AppEventPayload.
    /// Returns null when valid, or a short reason string when invalid.
    /// </summary>
    public static string? ValidateRequiredFields(AppEventPayload evt, out bool missingInstanceId)
    {
        // An out parameter must be set on every path, so it starts false and only the instance-id
        // branch sets it true.
        missingInstanceId = false;

        // Fields are checked in a fixed order and only the first failure is returned. For example,
        // a blank eventId and a blank title together yield "eventId". A missing instance id is
        // also flagged through the out parameter.
        if (string.IsNullOrWhiteSpace(evt.InstanceId))
        {
            missingInstanceId = true;
            return "instanceId";
        }

        if (string.IsNullOrWhiteSpace(evt.EventId))
            return "eventId";

        if (string.IsNullOrWhiteSpace(evt.AppId))
            return "appId";

        if (string.IsNullOrWhiteSpace(evt.EventType))
            return "eventType";

        if (string.IsNullOrWhiteSpace(evt.Title))
            return "title";

        if (string.IsNullOrWhiteSpace(evt.Body))
            return "body";

        // At least one of the three recipient lists must have an entry. A null Recipients object,
        // or all three lists empty, fails.
        if (evt.Recipients is null ||
            (evt.Recipients.UserIds.Count == 0 &&
             evt.Recipients.TeamCodes.Count == 0 &&
             evt.Recipients.Roles.Count == 0))
            return "recipients";

        return null;
    }

    /// <summary>
    /// Checks instanceId against the deployed-instance cache.
    /// Returns null when the instance is known and running.
    /// Returns UnknownInstance when not in the cache.
    /// Returns InstanceNotRunning when known but not currently running.
    /// </summary>
    public async Task<AppEventViolationReason?> ValidateInstanceAsync(string instanceId, CancellationToken ct = default)
    {
        var (known, running) = await GetInstanceSetsAsync(ct);

        // Every running id is also added to the known set, so an instance id that was never
        // deployed is always reported as UnknownInstance, and a deployed but stopped instance as
        // InstanceNotRunning.
        if (!known.Contains(instanceId))
        {
            _logger.LogWarning("[AppEvents] instance {InstanceId} is not a deployed instance.", instanceId);
            return AppEventViolationReason.UnknownInstance;
        }
        if (!running.Contains(instanceId))
        {
            _logger.LogWarning("[AppEvents] instance {InstanceId} exists but has no running container.", instanceId);
            return AppEventViolationReason.InstanceNotRunning;
        }

        return null;
    }

    /// <summary>Invalidate the instance cache.</summary>
    public void InvalidateCache() => _cacheLoadedAtUtc = DateTime.MinValue;

    private async Task<(HashSet<string> Known, HashSet<string> Running)> GetInstanceSetsAsync(CancellationToken ct)
    {
        // Lock-free fast path that returns the current sets while they are younger than 60
        // seconds.
        if (_cacheLoadedAtUtc != DateTime.MinValue &&
            DateTime.UtcNow - _cacheLoadedAtUtc < TimeSpan.FromSeconds(InstanceCacheSeconds))
            return (_knownInstanceIds, _runningInstanceIds);

        await _cacheLock.WaitAsync(ct);
        try
        {
            // Checked again after taking the lock, so callers that queued while another caller
            // reloaded reuse that result instead of querying the repository again.
            if (_cacheLoadedAtUtc != DateTime.MinValue &&
                DateTime.UtcNow - _cacheLoadedAtUtc < TimeSpan.FromSeconds(InstanceCacheSeconds))
                return (_knownInstanceIds, _runningInstanceIds);

            var instances = await _appInstances.ListDeployedAsync(ct);
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var inst in instances)
            {
                // Entries with a null or empty id are skipped. Whitespace-only ids are still
                // added.
                if (string.IsNullOrEmpty(inst.InstanceId)) continue;
                known.Add(inst.InstanceId);
                if (inst.IsRunning)
                    running.Add(inst.InstanceId);
            }

            _knownInstanceIds = known;
            _runningInstanceIds = running;
            // The timestamp is set only after both sets are assigned, so the fast path never sees
            // a fresh timestamp paired with old sets.
            _cacheLoadedAtUtc = DateTime.UtcNow;
            return (known, running);
        }
        finally
        {
            // Released in finally, so a failing or cancelled repository call still frees the lock
            // for the next caller.
            _cacheLock.Release();
        }
    }
}
