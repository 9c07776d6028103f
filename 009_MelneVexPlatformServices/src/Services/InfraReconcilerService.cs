/*
 * Runs a background loop that waits 30 seconds after start, then does one reconciliation pass
 * every 60 seconds until the host stops. Each pass opens its own DI scope and asks the shared
 * infra catalog to reconcile dependent apps for four service names in a fixed order. It then
 * removes Docker networks of the per-app name shape whose instance id is not in the app catalog
 * and that have no attached endpoints. Failures are contained at every level, logged, and recorded
 * in the pass summary, so the loop keeps running. ReconcileOnceAsync can also be called directly
 * and returns the " | "-joined summary.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MelneVex.Platform.Services.Container;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Background service that periodically asks the shared infra catalog to
/// reconcile every app that depends on each tracked shared service, and
/// sweeps orphaned per-app Docker networks.
/// </summary>
public sealed class InfraReconcilerService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<InfraReconcilerService> _logger;
    /// <summary>
    /// The delay starts after a pass finishes, so passes never overlap and the real period is 60
    /// seconds plus the pass duration.
    /// </summary>
    private readonly TimeSpan _interval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// The array order fixes both the order in which services are reconciled and the order of their
    /// entries in the summary.
    /// </summary>
    private static readonly string[] TrackedServices = { "postgres", "redis", "minio", "nats" };

    public InfraReconcilerService(
        IServiceScopeFactory scopeFactory,
        ILogger<InfraReconcilerService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("[InfraReconciler] started (interval {Seconds}s)", _interval.TotalSeconds);

        // Brief delay so the DI container is fully warmed before the
        // first pass.
        try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); }
        catch (OperationCanceledException) { return; }

        // Cancellation during a delay ends the loop. Cancellation during a pass surfaces as a
        // logged pass failure, and the loop then exits at the next delay or condition check.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Per-service and sweep errors are already caught inside the pass. This catch
                // mainly covers scope creation and resolving the catalog service.
                await ReconcileOnceAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[InfraReconciler] pass failed: {Message}", ex.Message);
            }

            try { await Task.Delay(_interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }

        _logger.LogInformation("[InfraReconciler] stopped.");
    }

    /// <summary>
    /// Single reconciliation pass. Walks every tracked service name in
    /// canonical order and aligns dependent apps.
    /// </summary>
    public async Task<string> ReconcileOnceAsync(CancellationToken ct = default)
    {
        // A single scope serves both the catalog reconcile and the network sweep, and it is
        // disposed when the pass returns.
        using var scope = _scopeFactory.CreateScope();
        var catalog = scope.ServiceProvider.GetRequiredService<ISharedInfraCatalogService>();

        var logs = new List<string>();
        foreach (var serviceType in TrackedServices)
        {
            try
            {
                // Services are reconciled one after another. A failure for one is recorded as
                // "failed (message)" and does not stop the rest.
                var log = await catalog.ReconcileDependentAppsAsync(serviceType, onLog: null, ct: ct);
                logs.Add($"{serviceType}: {log}");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[InfraReconciler] {Service} reconcile failed", serviceType);
                logs.Add($"{serviceType}: failed ({ex.Message})");
            }
        }

        // Per-app network sweep: any `melnevex-<id>-net` Docker network whose
        // instance id is no longer in the app catalog is orphaned.
        // Remove it so it stops leaking "active networks" forever. Safe:
        // the name embeds the immutable instance id, and a network with
        // attached endpoints is never removed.
        try
        {
            var docker = scope.ServiceProvider.GetRequiredService<IDockerRuntimeService>();
            var catalogSvc = scope.ServiceProvider.GetRequiredService<AppCatalogService>();
            var entries = await catalogSvc.ListAsync();
            // Ordinal comparison, so an instance id must match the network name exactly, including
            // case.
            var knownInstanceIds = entries
                .Select(e => e.InstanceId)
                .ToHashSet(StringComparer.Ordinal);

            var networks = await docker.ListNetworksAsync(ct);
            var pruned = 0;
            foreach (var name in networks)
            {
                // The name-shape filter runs first, so networks such as "melnevex-shared" are never
                // looked up or touched.
                if (!IsOrphanPerAppNetworkName(name)) continue;
                // This is non-null here because the shape check has already passed. For example,
                // "melnevex-abc123-net" gives "abc123".
                var instanceId = InstanceIdFromNetworkName(name);
                if (knownInstanceIds.Contains(instanceId)) continue;

                // Defense in depth: a network that still has attached
                // endpoints MUST NOT be removed (RemoveNetworkAsync would
                // fail anyway, but checking first keeps the log noise low
                // and avoids a misleading "pruned" count).
                var endpoints = await docker.ListNetworkEndpointsAsync(name, ct);
                if (endpoints.Count > 0)
                {
                    _logger.LogWarning(
                        "[InfraReconciler] orphan network {Name} still has {Count} attached endpoint(s); skipping",
                        name, endpoints.Count);
                    continue;
                }

                // A false result is neither counted nor logged.
                var removed = await docker.RemoveNetworkAsync(name, ct);
                if (removed)
                {
                    pruned++;
                    _logger.LogInformation(
                        "[InfraReconciler] pruned orphan per-instance network {Name} (instance {InstanceId} is not in the catalog)",
                        name, instanceId);
                }
            }
            // A sweep that prunes nothing adds no "networks" entry, so the summary then lists only
            // the four services.
            if (pruned > 0)
                logs.Add($"networks: pruned {pruned} orphan per-instance network(s)");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[InfraReconciler] orphan network sweep failed");
            logs.Add("networks: orphan sweep failed");
        }

        // For example: "postgres: … | redis: … | minio: … | nats: … | networks: pruned 2 orphan
        // per-instance network(s)".
        var summary = string.Join(" | ", logs);
        _logger.LogInformation("[InfraReconciler] pass complete: {Summary}", summary);
        return summary;
    }

    /// <summary>
    /// True for Docker network names that follow the per-app shape
    /// `melnevex-&lt;instanceId&gt;-net`. The reconciler only ever prunes
    /// networks matching this shape — never `melnevex-shared` or any
    /// other network.
    /// </summary>
    internal static bool IsOrphanPerAppNetworkName(string name) =>
        name.Length > "melnevex-".Length + "-net".Length
        && name.StartsWith("melnevex-", StringComparison.Ordinal)
        && name.EndsWith("-net", StringComparison.Ordinal);

    /// <summary>
    /// Extracts the immutable app-instance id from a per-app network
    /// name (`melnevex-&lt;instanceId&gt;-net`). Returns null for names
    /// that don't follow the shape.
    /// </summary>
    internal static string? InstanceIdFromNetworkName(string name)
    {
        // The length guard in the shape check is strictly greater than 11, so the id is at least
        // one character and the Substring length is positive. For "melnevex-abc123-net" (17 chars),
        // the substring starts at 7 with length 17 − 4 − 7 = 6, giving "abc123".
        if (!IsOrphanPerAppNetworkName(name)) return null;
        // "melnevex-" is 7 chars, "-net" is 4 chars
        return name.Substring("melnevex-".Length, name.Length - "-net".Length - "melnevex-".Length);
    }
}
