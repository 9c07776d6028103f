/*
 * Runs a hosted loop that waits a startup delay, makes a best-effort catalog seed, and then
 * repeats one reconcile pass per interval until the host stops. Each pass reads the container list
 * and the catalog once and shares both snapshots across its stages. First it probes deployed
 * instances, feeding per-instance trackers whose states open or resolve incidents and refresh the
 * health store. It then runs the catalog drift reconciler every fourth pass, reaps containers no
 * catalog entry claims, and completes entries left in "uninstalling". Trackers, the pass counter
 * and the infra-reason cache are fields of this service, so their state carries from pass to pass.
 */
using MelneVex.Licensing.Models;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure;
using MelneVex.Platform.Services.Container;
using MelneVex.Platform.Services.Domain;
using MelneVex.Platform.Services.Services.InstanceOperations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Platform-owned instance janitor. Every 15s it sweeps partially-removed
/// instances (state "uninstalling"), reaps orphan containers left when the
/// catalog entry is gone but the container still exists, and probes every
/// deployed instance's health endpoint, feeding the health tracker and the
/// incident table along the way.
/// </summary>
public sealed class InstanceLifecycleService(
    IInstalledAppsService installedApps,
    AppCatalogService catalog,
    IDockerRuntimeService docker,
    IProxyRouteService proxy,
    DnsResponderService dns,
    IServiceScopeFactory scopeFactory,
    IncidentService incidents,
    IInstanceHealthStore healthStore,
    CatalogReconciler catalogReconciler,
    ISharedInfraCatalogService infra,
    ILogger<InstanceLifecycleService> logger,
    TimeProvider? time = null) : BackgroundService
{
    /// <summary>
    /// Grace period after a container appears without any catalog entry before
    /// InstanceLifecycleService reaps it as an orphan. Covers in-flight installs
    /// that haven't written their catalog row yet.
    /// </summary>
    private static readonly TimeSpan OrphanGrace = TimeSpan.FromMinutes(5);

    /// <summary>Reconcile cadence. Also the upper bound on orphan/incident detection latency.</summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);

    /// <summary>Initial delay before the first pass.</summary>
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The injected clock drives only the orphan grace check; health observations and snapshots use
    /// the system clock.
    /// </summary>
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    /// <summary>
    /// Probes run one after another, so this timeout caps how long a single unresponsive instance
    /// can hold up the pass, at 3 s per probe.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// One tracker per instance id, compared case-insensitively like the catalog lookups; nothing
    /// here removes a tracker once created.
    /// </summary>
    private readonly Dictionary<string, InstanceHealthTracker> _trackers =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counts every pass, including ones triggered through ReconcileOnceAsync, and schedules the
    /// drift reconciler from that count.
    /// </summary>
    private int _passCount;
    /// <summary>
    /// Maps each instance to the infra failure code whose recovery was last launched; an entry is
    /// cleared when the instance turns Healthy.
    /// </summary>
    private readonly Dictionary<string, string> _lastInfraReason =
        new(StringComparer.OrdinalIgnoreCase);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.LogInformation("[Lifecycle] started (interval {Seconds}s)", Interval.TotalSeconds);

        try
        {
            // Cancellation during the startup delay exits without seeding or running any pass.
            await Task.Delay(StartupDelay, stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Seed the catalog on first start. Best-effort.
        try
        {
            // A seed failure is only logged, and the loop starts anyway.
            await catalog.SeedFromFilesystemAsync();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[Lifecycle] SeedFromFilesystem failed (non-fatal)");
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Any exception from a pass is logged and the loop waits for the next interval;
                // only cancellation during the wait ends the loop.
                await ReconcileOnceAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[Lifecycle] reconcile pass failed: {Message}", ex.Message);
            }

            try
            {
                await Task.Delay(Interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        logger.LogInformation("[Lifecycle] stopped.");
    }

    /// <summary>
    /// One janitor pass. Public for diagnostics — operators can trigger it
    /// without waiting for the next interval.
    /// </summary>
    public async Task ReconcileOnceAsync(CancellationToken ct = default)
    {
        // The counter goes up before any work, so passes 4, 8 and 12 run the drift check.
        _passCount++;
        // Both lists are read once and used by all stages, so a container removed during the pass
        // is still present in this snapshot.
        var containers = await installedApps.ListAllIncludingOrphansAsync(ct);
        var entries = await catalog.ListAsync();
        var catalogInstanceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var uninstalling = new List<AppCatalogEntry>();
        var deployedEntries = new List<AppCatalogEntry>();

        // Every catalog id counts as owned, whatever its state, so an entry in any state keeps its
        // container out of the orphan sweep; uninstalling entries are handled separately below.
        foreach (var entry in entries)
        {
            catalogInstanceIds.Add(entry.InstanceId);
            if (string.Equals(entry.State, "uninstalling", StringComparison.OrdinalIgnoreCase))
                uninstalling.Add(entry);
            else if (string.Equals(entry.State, "deployed", StringComparison.OrdinalIgnoreCase))
                deployedEntries.Add(entry);
        }

        // Only deployed entries are probed, so instances in other states get no tracker update,
        // and the sweep at the end of the probe resolves their open incidents.
        await ProbeAndReconcileHealthAsync(deployedEntries, containers, ct);

        // Drift comparator every 4th pass (~60 s).
        if (_passCount % 4 == 0)
        {
            // A drift-check failure is logged so that reaping and uninstall completion still run.
            try { await catalogReconciler.ReconcileOnceAsync(ct); }
            catch (Exception ex) { logger.LogError(ex, "[Lifecycle] catalog reconcile failed: {Message}", ex.Message); }
        }

        // ── Reap orphan containers ─────────────────────────────────────────
        foreach (var container in containers)
        {
            // A container with no instance id can't be matched to any catalog entry, so it is
            // skipped.
            if (string.IsNullOrWhiteSpace(container.InstanceId))
                continue;
            if (string.Equals(container.InstanceId, "(missing labels)", StringComparison.OrdinalIgnoreCase))
                continue; // legacy record without our labels — can't safely attribute ownership
            if (catalogInstanceIds.Contains(container.InstanceId))
                continue;
            // For a container created 3 minutes ago, creation plus grace is still 2 minutes ahead,
            // so it is skipped; at 6 minutes it is reaped, and the grace ends exactly at 5
            // minutes.
            if (container.CreatedAt + OrphanGrace > _time.GetUtcNow())
                continue; // recent enough to be a still-running install

            // Containers are reaped one at a time; a removal failure inside is logged and leaves
            // the record for the next pass.
            await ReapOrphanAsync(container, ct);
        }

        // ── Finish 'uninstalling' entries ──────────────────────────────────
        // A container still present is reaped; otherwise the teardown is
        // finished so the entry doesn't linger in the catalog forever.
        foreach (var entry in uninstalling)
        {
            // Any container with the entry's instance id counts, whatever its state.
            var containerStillRunning = containers.FirstOrDefault(c =>
                string.Equals(c.InstanceId, entry.InstanceId, StringComparison.OrdinalIgnoreCase));
            if (containerStillRunning is not null)
            {
                // Reaping uses up this pass for the entry; the catalog row stays, so the next
                // pass, finding no container, goes on to finish the teardown.
                await ReapOrphanAsync(containerStillRunning, ct);
                continue;
            }

            try
            {
                using var scope = scopeFactory.CreateScope();
                // The deployer is resolved from a fresh scope for each entry; without one, only
                // the catalog row is dropped.
                var deployer = scope.ServiceProvider.GetService<ISsoAppDeployer>();
                if (deployer is not null)
                {
                    // An operation still running finishes the catalog entry itself.
                    var operations = scope.ServiceProvider.GetService<IInstanceOperationService>();
                    // Without an operation service, activeOp is null and the SSO identity is
                    // preserved.
                    var activeOp = operations is null
                        ? null
                        : await operations.GetActiveAsync(entry.InstanceId, ct);
                    // Only a Running operation defers the entry; an operation in any other status
                    // still passes its preserve flag.
                    if (activeOp is { Status: InstanceOperationStatus.Running })
                    {
                        logger.LogInformation(
                            "[Lifecycle] 'uninstalling' entry {InstanceId} skipped — operation {Op} in flight (registered {StartedBy})",
                            entry.InstanceId, activeOp.Type, activeOp.StartedBy);
                        continue;
                    }

                    // Carry the preserve flag the user uninstalled with;
                    // without an operation row the SSO identity is preserved.
                    bool preserve = activeOp?.PreserveSsoIdentity ?? true;
                    // A failed result is only logged, and nothing here changes the entry, so it is
                    // handled again on the next pass if it is still "uninstalling".
                    var r = await deployer.UndeployWithSsoAsync(
                        entry.InstanceId,
                        knownContainerId: null,
                        ct: ct,
                        preserveSso: preserve);
                    if (r.Success)
                        logger.LogInformation(
                            "[Lifecycle] completed aborted uninstall for {InstanceId} (preserveSso={Preserve})",
                            entry.InstanceId, preserve);
                    else
                        logger.LogWarning(
                            "[Lifecycle] uninstall completion for {InstanceId} returned: {Error}",
                            entry.InstanceId, r.Error);
                }
                else
                {
                    // Without a deployer the catalog row is all that is removed; no other teardown
                    // happens on this path.
                    await catalog.RemoveAsync(entry.InstanceId);
                    logger.LogInformation(
                        "[Lifecycle] removed stale 'uninstalling' catalog entry {InstanceId}",
                        entry.InstanceId);
                }
            }
            catch (Exception ex)
            {
                // A failure on one entry is logged and the loop moves on to the rest.
                logger.LogWarning(ex,
                    "[Lifecycle] failed to finish 'uninstalling' entry {InstanceId}",
                    entry.InstanceId);
            }
        }
    }


    /// <summary>
    /// Probe each deployed instance's /health endpoint and feed one
    /// observation per instance into its state tracker. The container's
    /// running flag, StartedAt and probe verdict together drive the state
    /// machine — see InstanceHealthTracker. A deployed instance with no
    /// container at all is itself a Down observation.
    /// </summary>
    private async Task ProbeAndReconcileHealthAsync(
        IReadOnlyList<AppCatalogEntry> deployedEntries,
        IReadOnlyList<InstalledAppRecord> containers,
        CancellationToken ct)
    {
        // Holds every deployed id handled this pass; open incidents for any other id are resolved
        // at the end.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in deployedEntries)
        {
            seen.Add(entry.InstanceId);

            var container = default(InstalledAppRecord);
            try
            {
                container = containers.FirstOrDefault(c =>
                    string.Equals(c.InstanceId, entry.InstanceId, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                logger.LogWarning("[Health] list containers failed for {InstanceId}: {Message}",
                    entry.InstanceId, ex.Message);
            }

            // Docker's own healthcheck verdict (when the image has one) takes
            // precedence over the HTTP probe.
            DateTimeOffset? startedAt = null;
            int? exitCode = null;
            string? healthStatus = null;
            bool running;
            bool probeOk;
            string? probeDetail;
            // With no container, the observation has no start time, so the tracker counts no
            // restart and reports Down because the instance is not running.
            if (container is null)
            {
                running = false;
                probeOk = false;
                probeDetail = "no container found";
            }
            else
            {
                // The running flag comes from the listed state, not from the inspect result.
                running = string.Equals(container.State, "running", StringComparison.OrdinalIgnoreCase);
                // If inspect fails, start time, exit code and health status stay null; the tracker
                // then stores a null start time, and the next real start time is not counted as a
                // restart.
                try
                {
                    var inspect = await docker.InspectContainerAsync(container.ContainerId, ct);
                    startedAt = inspect?.StartedAt;
                    exitCode = inspect?.ExitCode;
                    healthStatus = inspect?.HealthStatus;
                }
                catch (Exception ex)
                {
                    logger.LogWarning("[Health] inspect failed for {InstanceId}: {Message}",
                        entry.InstanceId, ex.Message);
                }

                // A health status other than healthy or unhealthy, including none, falls through
                // to the HTTP probe.
                if (string.Equals(healthStatus, "healthy", StringComparison.OrdinalIgnoreCase))
                {
                    probeOk = true;
                    probeDetail = null;
                }
                else if (string.Equals(healthStatus, "unhealthy", StringComparison.OrdinalIgnoreCase))
                {
                    probeOk = false;
                    probeDetail = "container healthcheck unhealthy";
                }
                else
                {
                    (probeOk, probeDetail) = await ProbeAsync(entry.Port, ct);
                }
            }

            // The tracker is created the first time an instance is seen, so its first observation
            // can never count as a restart.
            var tracker = GetTracker(entry.InstanceId);
            tracker.Observe(new HealthObservation(running, startedAt, exitCode,
                healthStatus, probeOk, probeDetail), DateTime.UtcNow);

            // Side effects follow the current state on every pass, not only on a change, so Open
            // or Resolve is called again each pass while a state lasts.
            ApplyHealthTransition(entry.InstanceId, tracker);
            // Persist the triage snapshot — the Incidents dashboard reads the
            // store, so this is what keeps it live.
            healthStore.Upsert(entry.InstanceId, new InstanceHealthSnapshot(
                tracker.CurrentState, tracker.LastReason, tracker.RestartCountInWindow,
                tracker.LastStartedAt, tracker.LastObservation, DateTimeOffset.UtcNow,
                entry.StoppedIntent));
        }

        // Incidents for instances that are no longer deployed.
        foreach (var inc in incidents.GetAllOpen())
        {
            // This also resolves incidents for instances whose catalog state moved away from
            // deployed, for example to uninstalling.
            if (!seen.Contains(inc.InstanceId))
                incidents.Resolve(inc.InstanceId, "instance no longer deployed");
        }
    }

    private InstanceHealthTracker GetTracker(string instanceId)
    {
        // Trackers are created lazily on the first observation of an instance.
        if (!_trackers.TryGetValue(instanceId, out var t))
        {
            t = new InstanceHealthTracker();
            _trackers[instanceId] = t;
        }
        return t;
    }

    /// <summary>
    /// One health sample over a container's published host port. Any success
    /// status counts as reachable; a JSON body whose "dependencies" map names
    /// a non-up entry is returned as the detail. Non-success statuses and
    /// connection faults count as failed.
    /// </summary>
    private async Task<(bool ok, string? detail)> ProbeAsync(int port, CancellationToken ct)
    {
        // Zero or a negative port means no published host port, so the probe fails without sending
        // a request.
        if (port <= 0)
            return (false, "no host port");

        try
        {
            // The request goes to loopback, so it reaches the container only through its port
            // published on this host.
            using var resp = await _http.GetAsync($"http://127.0.0.1:{port}/health", ct);
            // A 503 response, for example, gives the detail "HTTP 503".
            if (!resp.IsSuccessStatusCode)
                return (false, $"HTTP {(int)resp.StatusCode}");

            var body = await resp.Content.ReadAsStringAsync(ct);
            // A success status counts as ok even when a dependency is down, and the tracker then
            // reports Healthy; the dependency text shows up only in the stored observation.
            return (true, ExtractDependencyDetail(body));
        }
        catch (Exception ex)
        {
            // Timeouts, cancellation and connection faults all land here; the exception message
            // becomes the detail that ClassifyReason later scans.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Returns "dep: error" when a valid body's dependencies map names a
    /// non-up entry, else null. Non-JSON bodies, JSON without the shape, and
    /// all-up maps cleanly return null — text-compatible and fail-safe.
    /// </summary>
    private static string? ExtractDependencyDetail(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("dependencies", out var deps) &&
                deps.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                foreach (var dep in deps.EnumerateObject())
                {
                    // The first dependency whose status isn't "up" wins:
                    // {"dependencies":{"db":{"status":"down","error":"timeout"}}} gives "db:
                    // timeout", and without an error it gives "db: down"; entries with no status
                    // are skipped.
                    if (dep.Value.ValueKind == System.Text.Json.JsonValueKind.Object &&
                        dep.Value.TryGetProperty("status", out var s) &&
                        s.ValueKind is System.Text.Json.JsonValueKind.String or System.Text.Json.JsonValueKind.Null &&
                        !string.Equals(s.GetString(), "up", StringComparison.OrdinalIgnoreCase))
                    {
                        var err = dep.Value.TryGetProperty("error", out var e) &&
                            e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString() : null;
                        return $"{dep.Name}: {err ?? "down"}";
                    }
                }
            }
        }
        catch (System.Text.Json.JsonException) { }
        return null;
    }

    /// <summary>
    /// Per-pass side effects of a state-machine verdict. Watch states live
    /// only in the tracker; they are not turned into incidents.
    /// </summary>
    private void ApplyHealthTransition(string instanceId, InstanceHealthTracker tracker)
    {
        // Healthy also clears the infra-reason cache, so a later infra failure on the instance
        // launches recovery again.
        switch (tracker.CurrentState)
        {
            case InstanceHealthState.Healthy:
                _lastInfraReason.Remove(instanceId);
                incidents.Resolve(instanceId, "app healthy again");
                break;
            case InstanceHealthState.Down:
                OpenIncident(instanceId, IncidentKind.Down, tracker, "is down");
                break;
            case InstanceHealthState.CrashLooping:
                OpenIncident(instanceId, IncidentKind.CrashLoop, tracker, "is crash-looping");
                break;
            case InstanceHealthState.StuckStarting:
                OpenIncident(instanceId, IncidentKind.StuckStarting, tracker, "is stuck starting");
                break;
            // Degraded is watch-only — a tracker-internal state.
        }
    }

    private void OpenIncident(string instanceId, IncidentKind kind, InstanceHealthTracker tracker, string what)
    {
        // The failure code comes from the raw last observation, not from the tracker state.
        var obs = tracker.LastObservation;
        var reason = InstanceHealthTracker.ClassifyReason(obs.ExitCode, obs.HealthStatus, obs.ProbeDetail);
        // For example, the reason "container exited (code 1)", no probe detail and exit 1 give
        // "container exited (code 1); exit 1".
        var detail = string.Join("; ",
            new[] { tracker.LastReason, obs.ProbeDetail, obs.ExitCode is { } c ? $"exit {c}" : null }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
        // StuckStarting is the only incident kind opened here as a warning.
        var severity = kind is IncidentKind.CrashLoop or IncidentKind.Down
            ? "error"
            : "warning";
        incidents.Open(instanceId, kind, reason, $"{instanceId} {what}", detail,
            obs.ExitCode, tracker.RestartCountInWindow, severity);
        // This runs on every pass while the incident stays open; the reason cache limits how often
        // recovery actually starts.
        TryTriggerInfraRecovery(instanceId, reason);
    }

    /// <summary>
    /// A fresh infra-drift incident re-runs the shared-infra reconcile for
    /// each declared need. Once-per-reason cadence cache, reset on healthy.
    /// </summary>
    private void TryTriggerInfraRecovery(string instanceId, string reason)
    {
        // Only the two infrastructure codes start recovery.
        if (reason is not ("INFRA_CREDENTIAL" or "INFRA_UNREACHABLE")) return;
        // A repeat of the same code is skipped, while a switch from credential to unreachable
        // starts recovery again; the cache is set before the task runs, so a failed recovery is
        // not retried until the code changes or the instance turns Healthy.
        if (_lastInfraReason.TryGetValue(instanceId, out var prev) && prev == reason) return;
        _lastInfraReason[instanceId] = reason;
        // The recovery runs in the background, is not awaited and ignores the pass's cancellation
        // token; exceptions are caught and logged inside the task.
        _ = Task.Run(async () =>
        {
            try
            {
                var entry = await catalog.GetAsync(instanceId);
                var needs = entry?.InfraNeeds;
                if (needs is null || needs.Count == 0)
                {
                    logger.LogInformation(
                        "[Lifecycle] {InstanceId}: infra-drift ({Reason}) but no melnevex.infra needs declared", instanceId, reason);
                    return;
                }
                // Needs are processed in order, and an exception on one skips the rest and goes to
                // the catch.
                foreach (var type in needs)
                {
                    await infra.ReconcileDependentAppsAsync(type, null,
                        CancellationToken.None, restartApps: true);
                    logger.LogWarning(
                        "[Lifecycle] {InstanceId}: infra-drift ({Reason}) triggered re-provision of {Type}",
                        instanceId, reason, type);
                }
                return;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "[Lifecycle] infra-drift recovery failed for {InstanceId}", instanceId);
            }
        });
    }

    private async Task ReapOrphanAsync(InstalledAppRecord container, CancellationToken ct)
    {
        logger.LogWarning(
            "[Lifecycle] reaping orphan container for {InstanceId} ({ContainerId}) — no catalog entry; removing container, route, and DNS",
            container.InstanceId, container.ContainerId);

        // Prefer the unit path whenever one exists; a plain container removal
        // on a unit-managed container can get it respawned.
        if (!string.IsNullOrEmpty(container.ContainerId))
        {
            try
            {
                IAppContainerRuntime? appRuntime;
                using (var scope = scopeFactory?.CreateScope())
                {
                    appRuntime = scope?.ServiceProvider.GetService<IAppContainerRuntime>();
                }
                var containerName = container.Name;
                // The unit check runs only when a runtime was resolved and the container has a
                // name; otherwise the container is force-removed.
                var unitBacked = appRuntime is not null && !string.IsNullOrEmpty(containerName)
                    && await appRuntime.UnitExistsAsync(containerName!, ct);
                if (unitBacked)
                {
                    await appRuntime!.RemoveAsync(containerName!, ct);
                    logger.LogInformation(
                        "[Lifecycle] removed unit-managed orphan {ContainerName} ({ContainerId})",
                        containerName, container.ContainerId);
                }
                else
                {
                    await docker.RemoveContainerAsync(container.ContainerId, force: true);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "[Lifecycle] failed to remove orphan container {ContainerId}; aborting reap",
                    container.ContainerId);
                // Returning here skips DNS, route and registry cleanup, so the record stays listed
                // and the whole reap is tried again next pass.
                return; // leave record so the next pass retries
            }
        }

        // Both parts are needed to build the record name; subdomain "wiki" with base domain
        // "home.lan" removes "wiki.home.lan".
        if (!string.IsNullOrEmpty(container.Subdomain) && !string.IsNullOrEmpty(container.BaseDomain))
        {
            try { dns.RemoveRecord(container.Subdomain + "." + container.BaseDomain); }
            catch (Exception ex) { logger.LogWarning(ex, "[Lifecycle] failed to remove DNS for {InstanceId}", container.InstanceId); }
        }

        // Route removal is attempted even when the record has no container id.
        try { proxy.RemoveAppRoute(container.InstanceId); }
        catch (Exception ex) { logger.LogWarning(ex, "[Lifecycle] failed to remove proxy route for {InstanceId}", container.InstanceId); }

        // Drop the container registry row so the listing stops surfacing this instance.
        if (!string.IsNullOrEmpty(container.ContainerId))
        {
            try
            {
                // The registry service is resolved from its own scope, disposed once the rows are
                // removed.
                using var scopeForCleanup = scopeFactory.CreateScope();
                var containerSvc = scopeForCleanup.ServiceProvider.GetService<InstalledAppContainerService>();
                if (containerSvc is not null)
                    await containerSvc.RemoveByContainerIdsAsync(new[] { container.ContainerId });
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "[Lifecycle] failed to clean container registry for {InstanceId}", container.InstanceId);
            }
        }
    }
}
