/*
 * Compares the app catalog with the containers Docker reports and moves each row between deployed
 * and needs_repair to match. ReconcileOnceAsync reads the catalog and builds a set of instance ids
 * that have a running, non-infra container. It then walks each row. A deployed row with no
 * container first goes through TryHealAsync, then a one-pass park, then a needs_repair flag. A
 * needs_repair row with a container returns to deployed, and a long-failing one is removed. Every
 * transition goes through EmitTransitionAsync. The class keeps no state between passes; the
 * failure count comes from each catalog row.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Services.Container;
using IAuditLogService = MelneVex.Platform.Domain.Interfaces.IAuditLogService;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Background safety net that keeps the catalog in sync with what Docker says is real.
///
/// Symmetric counterpart to <see cref="AutoReregistrationService"/> (which handles “Docker
/// has an infra container but the catalog forgot”). This one covers the inverse:
/// • An app instance row in the catalog says State=deployed
/// but no Docker container matches the instance-id (deploy partial, manual
/// <c>docker rm</c>, host restart with <c>--rm</c> containers, etc.).
///
/// First miss after a restart/transient park gives a one-cycle grace period so a container
/// that lags re-creation by a few seconds is not flagged. Persistent misses flag the row
/// <c>needs_repair</c>, which the admin UI surfaces with a Delete + Recreate affordance.
/// Rows are only removed automatically after a long run of failures and a long grace
/// period — instance data lives in a Docker volume and survives the catalog row.
/// </summary>
public sealed class CatalogReconciler
{
    /// <summary>
    /// A needs_repair row is pruned only when its consecutive failure count is at least this value
    /// and AutoPruneGracePeriod has also elapsed; neither condition alone is enough.
    /// </summary>
    public const int AutoPruneMinFailures = 30;
    /// <summary>
    /// Measured from the row's LastReconciledAt, or from DeployedAt when LastReconciledAt is null.
    /// </summary>
    public static readonly TimeSpan AutoPruneGracePeriod = TimeSpan.FromDays(30);

    private readonly AppCatalogService _catalog;
    private readonly IDockerRuntimeService _docker;
    private readonly IAppContainerRuntime _appRuntime;
    private readonly PerInstanceSettingsService _settings;
    private readonly ILogger _logger;
    /// <summary>
    /// Optional sink; when null, EmitTransitionAsync writes no audit entries.
    /// </summary>
    private readonly IAuditLogService? _auditLog;
    /// <summary>
    /// Optional sink; when null, the alert call in EmitTransitionAsync does nothing.
    /// </summary>
    private readonly IOpsAlertSink? _notifications;

    public CatalogReconciler(
        AppCatalogService catalog,
        IDockerRuntimeService docker,
        IAppContainerRuntime appRuntime,
        PerInstanceSettingsService settings,
        ILogger logger,
        IAuditLogService? auditLog = null,
        IOpsAlertSink? notifications = null)
    {
        _catalog = catalog;
        _docker = docker;
        _appRuntime = appRuntime;
        _settings = settings;
        _logger = logger;
        _auditLog = auditLog;
        _notifications = notifications;
    }

    /// <summary>
    /// Fires audit + notification for every state transition the reconciler
    /// makes. Both sinks are best-effort — a failure on either path never blocks the next
    /// reconciliation pass, and never propagates up to the caller.
    /// </summary>
    private async Task EmitTransitionAsync(
        string instanceId,
        string action,
        string title,
        string message,
        OpsAlertSeverity severity)
    {
        // Audit and alert each have their own try block, so an audit failure still lets the alert
        // go out. Both failures are logged only at Debug level.
        try
        {
            if (_auditLog is not null)
            {
                await _auditLog.LogAsync(
                    action: action,
                    resourceType: "app-instance",
                    resourceId: instanceId,
                    details: message,
                    ipAddress: null);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "[AppReconciler] Failed to write audit entry {Action} for {InstanceId}",
                action, instanceId);
        }

        try
        {
            _notifications?.Notify(title, message, severity);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "[AppReconciler] Failed to push notification for {InstanceId}",
                instanceId);
        }
    }

    /// <summary>
    /// One reconciliation pass.
    /// </summary>
    public async Task ReconcileOnceAsync(CancellationToken ct = default)
    {
        // An empty catalog ends the pass before Docker is queried at all.
        var entries = await _catalog.ListAsync();
        if (entries.Count == 0) return;

        // Snapshot which instance-ids currently have a live container for an app
        // (not infra). Any other container with the same instance-id is informational
        // this pass; we only need the *existence* check.
        HashSet<string> liveInstanceIds;
        try
        {
            // all: true also returns stopped containers; only those whose State or Status shows
            // them running are added to the live set below.
            var containers = await _docker.ListContainersAsync(
                labelFilter: null, nameFilter: null, includeStopped: true, ct);

            // The set is case-insensitive, so the lookup against entry.InstanceId later matches
            // ids regardless of letter case.
            liveInstanceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in containers)
            {
                // Null labels are treated as empty, so the infra check and the label lookup need
                // no null handling.
                var labels = c.Labels ?? new Dictionary<string, string>();
                // Docker may report names with a leading '/'; it is trimmed so the "melnevex-"
                // prefix test matches.
                var name = c.Name?.TrimStart('/') ?? "";
                if (InfraContainerLabel.IsInfra(labels)) continue;

                string? iid = null;
                // The instance-id label takes precedence over the name. For example, an unlabelled
                // container named "/melnevex-abc" yields "abc".
                if (labels.ContainsKey("melnevex.instance-id")) iid = labels["melnevex.instance-id"];
                else if (name.StartsWith("melnevex-", StringComparison.OrdinalIgnoreCase))
                    iid = name["melnevex-".Length..];
                // Skips containers that yield no id, e.g. one named exactly "melnevex-", which
                // produces an empty string.
                if (string.IsNullOrWhiteSpace(iid)) continue;

                // A container counts as live if State is "running" or if Status contains "Up"
                // anywhere, compared case-insensitively.
                if (string.Equals(c.State, "running", StringComparison.OrdinalIgnoreCase)
                    || c.Status.Contains("Up", StringComparison.OrdinalIgnoreCase))
                {
                    liveInstanceIds.Add(iid);
                }
            }
        }
        catch (Exception ex)
        {
            // If Docker cannot be listed, the whole pass stops without touching any row, so a
            // Docker outage never flags every app as needing repair.
            _logger.LogWarning("[AppReconciler] Could not list containers: {Message}", ex.Message);
            return;
        }

        // These tallies feed only the summary log at the end of the pass.
        int nowDeployed = 0, nowRepaired = 0, stillRepair = 0, pruned = 0;

        foreach (var entry in entries)
        {
            var hasLiveContainer = liveInstanceIds.Contains(entry.InstanceId);

            // Operator-stopped apps intentionally have no container. Reconciliation must
            // not flip them to ``needs_repair``. Skip until the app is explicitly redeployed.
            if (entry.StoppedIntent)
            {
                // The skip happens before any state check, so a stopped row keeps whatever state
                // and failure count it already has.
                _logger.LogDebug(
                    "[AppReconciler] {InstanceId}: StoppedIntent — skipping reconcile",
                    entry.InstanceId);
                continue;
            }

            // Rows in any state other than deployed or needs_repair are left unchanged.
            if (string.Equals(entry.State, "deployed", StringComparison.OrdinalIgnoreCase))
            {
                if (!hasLiveContainer)
                {
                    // Try transparent auto-heal first: a container restart can lag.
                    // If the systemd unit is back, we don't need to disturb the catalog.
                    var healed = await TryHealAsync(entry.InstanceId, ct);
                    // A successful heal counts the row as healthy and leaves its failure counter
                    // and state untouched for this pass.
                    if (healed)
                    {
                        nowDeployed++;
                        continue;
                    }

                    // No unit either. This is the inverse of `melnevex-...` container gone but
                    // catalog says deployed. Two-step grace:
                    //   - first miss after a (re)start: park — likely the container is mid-recreate
                    //   - second consecutive miss: genuinely broken, flag needs_repair
                    if (entry.ReconcilerConsecutiveFailures >= 1)
                    {
                        // No unit either — instance is genuinely dead. Mark for human review.
                        await _catalog.UpdateStateAsync(entry.InstanceId,
                            newState: "needs_repair",
                            lastError: $"No running containers found for {entry.InstanceId}");
                        // The flag is taken only when the row already had at least one recorded
                        // miss, so it needs two consecutive passes without a container.
                        nowRepaired++;
                        _logger.LogWarning(
                            "[AppReconciler] {InstanceId}: deployed in catalog but no running containers; marked needs_repair",
                            entry.InstanceId);
                        // Critical severity, unlike the Info used for recovery and the Warn used
                        // for pruning.
                        await EmitTransitionAsync(
                            entry.InstanceId,
                            action: "app.needs_repair",
                            title: $"App needs attention: {entry.InstanceId}",
                            message: $"No running container was found. The instance is marked needs_repair — check /admin/installed and click Recreate if the app should be running.",
                            severity: OpsAlertSeverity.Critical);
                    }
                    else
                    {
                        // Rows whose failure count is still 0 land here. The needs_repair branch
                        // above is taken only once that count reads 1 or more on a later pass.
                        await _catalog.RecordMissingContainerAsync(entry.InstanceId);
                        _logger.LogInformation(
                            "[AppReconciler] {InstanceId}: first missing-container observation, will recheck next pass",
                            entry.InstanceId);
                    }
                }
                else
                {
                    // Happy path: container is back. Remove the failure counter — but only
                    // write to DB if there was something to reset.
                    if (entry.ReconcilerConsecutiveFailures > 0)
                    {
                        // Writing state deployed with a null error is how the counter is cleared.
                        // The write is skipped when the count is already 0, so healthy rows cost
                        // no database write.
                        await _catalog.UpdateStateAsync(entry.InstanceId,
                            newState: "deployed", lastError: null);
                        _logger.LogInformation(
                            "[AppReconciler] {InstanceId}: containers present, reset failure counter",
                            entry.InstanceId);
                    }
                    // Counted as healthy whether or not a reset was written.
                    nowDeployed++;
                }
            }
            else if (string.Equals(entry.State, "needs_repair", StringComparison.OrdinalIgnoreCase))
            {
                if (hasLiveContainer)
                {
                    // Recovery needs only one pass with a live container; there is no grace period
                    // in this direction.
                    await _catalog.UpdateStateAsync(entry.InstanceId, "deployed", lastError: null);
                    _logger.LogInformation(
                        "[AppReconciler] {InstanceId}: containers are back, marked deployed",
                        entry.InstanceId);
                    await EmitTransitionAsync(
                        entry.InstanceId,
                        action: "app.reconciled",
                        title: $"App recovered: {entry.InstanceId}",
                        message: "Containers are running again; the instance was marked deployed.",
                        severity: OpsAlertSeverity.Info);
                    nowDeployed++;
                }
                else
                {
                    // Counted before the prune check, so a row pruned below also shows up as still
                    // in repair in the summary.
                    stillRepair++;
                    // The count stops at AutoPruneMinFailures: each count also moves
                    // LastReconciledAt, which the grace period below is measured from.
                    if (entry.ReconcilerConsecutiveFailures < AutoPruneMinFailures)
                        await _catalog.RecordMissingContainerAsync(entry.InstanceId);

                    // Auto-prune: an app that has been stuck in needs_repair for a long time
                    // and that never had a container in the meantime is almost certainly an
                    // orphan from a partial deploy / failed cleanup. Without this, the row
                    // sits forever.
                    //
                    // Both conditions must hold so a transient blip doesn't erase the row:
                    // at least ``AutoPruneMinFailures`` consecutive failures, AND the last
                    // reconcile (or the deploy) is at least ``AutoPruneGracePeriod`` in the past.
                    var elapsed = DateTime.UtcNow - (entry.LastReconciledAt ?? entry.DeployedAt);
                    // Example: 30 failures with the last reconcile 31 days ago means the row is
                    // pruned. 45 failures with the last reconcile 10 days ago means it is kept.
                    if (entry.ReconcilerConsecutiveFailures >= AutoPruneMinFailures
                        && elapsed >= AutoPruneGracePeriod)
                    {
                        // Only the catalog row is removed here; no container or volume is touched
                        // by this call.
                        await _catalog.RemoveAsync(entry.InstanceId);
                        pruned++;
                        _logger.LogInformation(
                            "[AppReconciler] {InstanceId}: stale registration pruned (no container for {Days} days, {Failures} consecutive failures)",
                            entry.InstanceId, (int)elapsed.TotalDays, entry.ReconcilerConsecutiveFailures);
                        await EmitTransitionAsync(
                            entry.InstanceId,
                            action: "app.pruned",
                            title: $"Stale registration removed: {entry.InstanceId}",
                            message: $"No container has existed for {(int)elapsed.TotalDays} days ({entry.ReconcilerConsecutiveFailures} consecutive failures); the catalog row was pruned.",
                            severity: OpsAlertSeverity.Warning);
                    }
                }
            }
        }

        // A pass where every row is healthy or skipped logs nothing, which keeps routine passes
        // quiet.
        if (nowRepaired > 0 || stillRepair > 0 || pruned > 0)
        {
            _logger.LogInformation(
                "[AppReconciler] Pass complete: {Deployed} healthy, {Repaired} newly flagged, {Still} still in repair, {Pruned} stale pruned",
                nowDeployed, nowRepaired, stillRepair, pruned);
        }
    }

    /// <summary>
    /// Last-ditch attempt to bring a container back if its systemd unit is still
    /// alive. Returns true if the unit exists and was started — the
    /// catalog row can then stay deployed without the admin ever knowing.
    /// </summary>
    private async Task<bool> TryHealAsync(string instanceId, CancellationToken ct)
    {
        try
        {
            // Any failure loading settings falls into the catch below and counts as not healed.
            var settings = await _settings.GetAsync(instanceId, ct);
            // Apps with the None restart policy are never restarted here; they go straight to the
            // park or flag logic.
            if (settings.RestartPolicy == Platform.Domain.ValueObjects.AppRestartPolicy.None)
            {
                return false;
            }

            // Container vanished from Docker — but maybe its systemd unit is still
            // registered (e.g. a transient park after host reboot). Try to restart it.
            var containers = await _docker.ListContainersAsync(
                new Dictionary<string, string> { ["melnevex.instance-id"] = instanceId },
                null, true, ct);
            // Uses the name of the first container carrying this instance-id label, even a stopped
            // one, and falls back to the "melnevex-" naming scheme when there is none.
            var containerName = containers.FirstOrDefault()?.Name ?? $"melnevex-{instanceId}";

            var exists = await _appRuntime.UnitExistsAsync(containerName, ct);
            if (!exists) return false;

            // Returns true as soon as StartAsync completes without throwing. Whether a running
            // container actually appears is only checked by the next pass's listing.
            await _appRuntime.StartAsync(containerName, ct);
            _logger.LogInformation(
                "[AppReconciler] {InstanceId}: container missing but unit exists — auto-healed via systemd",
                instanceId);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception counts as a failed heal, so the row continues into the park or
            // needs_repair handling.
            _logger.LogWarning(ex,
                "[AppReconciler] auto-heal failed for {InstanceId}", instanceId);
            return false;
        }
    }
}
