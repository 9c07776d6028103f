/*
 * Tears down one app instance in a fixed order and reports a DeploymentResult. UndeployAppAsync
 * marks the catalog row "uninstalling" and removes every container through
 * RemoveProjectContainersByIdAsync. It stops early, leaving the row in place, if any container
 * survives. Otherwise it removes the proxy route, private network, DNS record, certificate and
 * catalog row, handles the data directory, releases the port lease and secrets, and regenerates
 * the NATS and Redis users. Optional collaborators, and the scoped services resolved through the
 * scope factory, switch steps off when absent. AuditAsync records each outcome and never throws.
 */
using MelneVex.Platform.Services.Certificates;
using MelneVex.Platform.Services.Container;
using MelneVex.Platform.Services.AppStore;
using MelneVex.Licensing.Models;
using MelneVex.Platform.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Service for undeploying application instances.
/// Handles cleanup of containers, DNS records, proxy routes, and data.
/// </summary>
public sealed class AppUndeployer
{
    private readonly ILogger _logger;
    private readonly SystemConfigService _configService;
    private readonly StorageService _storageService;
    private readonly DnsResponderService _dnsResponder;
    private readonly IProxyRouteService _proxyRouteService;
    private readonly IDockerRuntimeService _docker;
    private readonly AppCatalogService _catalog;
    /// <summary>
    /// Null when not injected; dropping the app's secrets is then skipped entirely.
    /// </summary>
    private readonly IAppSecretCatalog? _secretCatalog;
    /// <summary>
    /// Null when not injected; every scoped lookup is then skipped: the container registry, unit
    /// runtime, certificate removal, NATS/Redis regeneration and auditing.
    /// </summary>
    private readonly IServiceScopeFactory? _scopeFactory;
    /// <summary>
    /// Unwrapped once in the constructor; null means named volumes are treated as off in
    /// RemoveInstanceDataAsync.
    /// </summary>
    private readonly DockerOptions? _dockerOptions;
    /// <summary>
    /// Null disables root-assisted deletion and turns BackupThenDelete into keep.
    /// </summary>
    private readonly RootFileOpsService? _rootFileOps;

    /// <summary>
    /// The first seven collaborators are required. The last four default to null, so the class can
    /// be built with fewer services and quietly drops the steps that need them.
    /// </summary>
    public AppUndeployer(
        ILogger logger,
        SystemConfigService configService,
        StorageService storageService,
        DnsResponderService dnsResponder,
        IProxyRouteService proxyRouteService,
        IDockerRuntimeService docker,
        AppCatalogService catalog,
        IAppSecretCatalog? secretCatalog = null,
        IServiceScopeFactory? scopeFactory = null,
        IOptions<DockerOptions>? dockerOptions = null,
        RootFileOpsService? rootFileOps = null)
    {
        _logger = logger;
        _configService = configService;
        _storageService = storageService;
        _dnsResponder = dnsResponder;
        _proxyRouteService = proxyRouteService;
        _docker = docker;
        _catalog = catalog;
        _secretCatalog = secretCatalog;
        _scopeFactory = scopeFactory;
        _dockerOptions = dockerOptions?.Value;
        _rootFileOps = rootFileOps;
    }

    /// <summary>
    /// Undeploys an application instance.
    /// </summary>
    /// <param name="instanceId">Instance ID to undeploy.</param>
    /// <param name="knownContainerId">Primary container ID stored in InstalledApp. Removed in addition
    /// to the containers recorded for the instance.</param>
    /// <param name="dataHandling">
    /// What to do with the app's data directory: Keep (default),
    /// Delete, or BackupThenDelete (backup to the backups directory of the storage root;
    /// requires RootFileOpsService, otherwise falls back to keep).
    /// </param>
    public async Task<DeploymentResult> UndeployAppAsync(string instanceId, string? knownContainerId = null, UndeployDataHandling dataHandling = UndeployDataHandling.Keep)
    {
        _logger.LogInformation("Starting undeployment of instance: {InstanceId}", instanceId);

        // Steps with no local try (base domain, catalog lookup, container registry read, DNS
        // removal, data deletion, port release) throw into the outer catch. That catch returns a
        // failure result even when earlier steps have already run.
        try
        {
            // Get base LAN domain
            var lanDomain = await _configService.GetBaseLanDomain();

            // Resolve the app's domain from the catalog (the only tracked name), or
            // derive it from the id for apps that were deployed without a domain.
            var catalogEntry = await _catalog.GetAsync(instanceId);
            // Falls back when there is no catalog entry or its Domain is null. For example,
            // instance "wiki" on LAN domain "home.lan" gives "wiki.home.lan". DNS, certificate and
            // the audit record all use this value.
            var appDomain = catalogEntry?.Domain ?? $"{instanceId}.{lanDomain}";

            // 0. Flag the row as "uninstalling" for the whole duration of the teardown —
            // independent of Docker/catalog health — so the dashboard can watch the explicit
            // lifecycle state until the row is removed at the end of this method.
            try { await _catalog.UpdateStateAsync(instanceId, "uninstalling"); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to mark {InstanceId} uninstalling", instanceId); }

            // 1. Remove every container this instance owns (the recorded containers plus the
            // known primary container id) — not just the primary ContainerId.
            var result = await RemoveProjectContainersByIdAsync(instanceId, knownContainerId);
            // Returning here skips every later step, so route, DNS, certificate, port lease,
            // secrets and data stay as they are. The row keeps the "uninstalling" state set above.
            if (result.FailedIds.Count > 0)
            {
                // Do NOT delete the catalog row or report success: the app is still running, so
                // the dashboard must keep showing it. The lifecycle reconciler retries removal
                // until every container is gone, and only then is the row removed.
                var failed = string.Join(", ", result.FailedIds);
                _logger.LogError(
                    "[Undeploy] {InstanceId}: {Count} container(s) could not be removed ({Failed}); aborting undeploy — the lifecycle reconciler will retry.",
                    instanceId, result.FailedIds.Count, failed);
                return new DeploymentResult
                {
                    Success = false,
                    InstanceId = instanceId,
                    Error = $"Uninstall aborted: {result.FailedIds.Count} container(s) could not be removed ({failed}). " +
                            "The app is still running; the lifecycle reconciler will retry the removal."
                };
            }

            // 2. Remove YARP route
            try
            {
                // The route is keyed by instance id; the domain is only used in the log text.
                _proxyRouteService.RemoveAppRoute(instanceId);
                _logger.LogInformation("Removed YARP proxy route for {Domain}", appDomain);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to remove proxy route for {Domain}", appDomain);
            }

            // 2b. Tear down the app's per-instance Docker network.
            try
            {
                // The network name is derived from the instance id alone. A false result means
                // nothing was there, which is logged as "not found" rather than treated as an
                // error.
                var removed = await _docker.RemoveNetworkAsync(PerAppNetworkManager.NetworkName(instanceId));
                _logger.LogInformation("[Undeploy] {InstanceId}: per-instance network {Status}", instanceId, removed ? "removed" : "not found");
            }
            catch (Exception ex)
            {
                // Non-fatal: the reconciler's orphan-network sweep reclaims it later.
                _logger.LogWarning(ex, "[Undeploy] {InstanceId}: per-instance network removal failed (non-fatal; the reconciler sweeps orphan networks)", instanceId);
            }

            // 3. Remove DNS record (if exists)
            _dnsResponder.RemoveRecord(appDomain);
            // This is logged whether or not a record existed. RemoveRecord has no local try, so if
            // it throws, control jumps to the outer catch and the certificate, catalog, data and
            // port steps do not run.
            _logger.LogInformation("Removed DNS record for {Domain}", appDomain);

            // 4. Remove the app's per-domain managed certificate.
            await RemoveManagedCertificateAsync(appDomain);

            // 5. Remove the catalog entry
            try { await _catalog.RemoveAsync(instanceId); }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to remove catalog entry for {InstanceId}", instanceId); }

            // 6a. Remove/back up app data directory.
            // Default = Keep (nothing changes for callers that don't pass a dataHandling choice).
            switch (dataHandling)
            {
                // When root file operations exist, the directory contents are cleared with
                // elevated help first. RemoveInstanceDataAsync then always runs for the volume and
                // directory structure.
                case UndeployDataHandling.Delete:
                    // Root-assisted: the directory may hold apps' own pre-chown'd data.
                    if (_rootFileOps is not null)
                    {
                        // The progress callback forwards each message from the root helper into
                        // this logger.
                        await _rootFileOps.DeleteDirectoryContentsRootAssistedAsync(
                            Path.Combine(_configService.GetConfig().DefaultStorageRoot, "apps", instanceId),
                            onLog: msg => _logger.LogInformation("[Undeploy] {Message}", msg));
                    }

                    // Any exception here reaches the outer catch after the catalog row, route and
                    // DNS record are already gone.
                    await RemoveInstanceDataAsync(instanceId);
                    break;

                // The when guard makes this case unmatched without root file operations, so
                // execution falls out of the switch with data untouched.
                case UndeployDataHandling.BackupThenDelete when _rootFileOps is not null:
                    var dataRoot = _configService.GetConfig().DefaultStorageRoot;
                    var appDir = Path.Combine(dataRoot, "apps", instanceId);
                    // With a storage root of "/data" and instance "wiki", the source is
                    // "/data/apps/wiki" and the destination is "/data/backups/wiki".
                    var backupDestination = Path.Combine(dataRoot, "backups", instanceId);
                    var backupPath = await _rootFileOps.BackupDirectoryRootAssistedAsync(
                        appDir, backupDestination, instanceId,
                        onLog: msg => _logger.LogInformation("[Undeploy] {Message}", msg));

                    // A null path is how the helper reports a failed backup here.
                    if (backupPath is null)
                    {
                        _logger.LogWarning("[Undeploy] {InstanceId}: backup failed — retaining data (deletion skipped)",
                            instanceId);
                    }
                    else
                    {
                        _logger.LogInformation("[Undeploy] {InstanceId}: data backed up to {BackupPath}",
                            instanceId, backupPath);
                        await _rootFileOps.DeleteDirectoryContentsRootAssistedAsync(
                            appDir,
                            onLog: msg => _logger.LogInformation("[Undeploy] {Message}", msg));
                        await RemoveInstanceDataAsync(instanceId);
                    }

                    break;

                // BackupThenDelete requested but no RootFileOpsService available: fall back
                // to keeping the data.
            }

            // 6b. Release the port lease so the port can be reused
            await _configService.UnregisterAppPortAsync(instanceId);

            // 6c. Drop the app's secrets.
            if (_secretCatalog is not null)
            {
                // Failure here only logs, so a stale secret entry never blocks completing the
                // uninstall.
                try { await _secretCatalog.DeleteAsync(instanceId); }
                catch (Exception ex) { _logger.LogWarning(ex, "Failed to delete secret catalog entry for {InstanceId}", instanceId); }
            }

            // 6d. Regenerate the platform's internal NATS + Redis users WITHOUT
            // this instance, so its permissions stop being trusted. Non-fatal.
            if (_scopeFactory is not null)
            {
                // NATS and Redis each get their own scope and try block, so a NATS failure still
                // lets the Redis users be regenerated.
                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    // GetService returns null when the registry is not registered, and the step is
                    // then skipped silently.
                    var infraRegistry = scope.ServiceProvider.GetService<IInfraRegistryService>();
                    if (infraRegistry is not null)
                    {
                        // The returned status text is logged as-is.
                        var natsStatus = await infraRegistry.ApplyNatsUsersAsync();
                        _logger.LogInformation("[Undeploy] {InstanceId}: {Status}", instanceId, natsStatus);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[Undeploy] {InstanceId}: ApplyNatsUsersAsync failed (non-fatal; next apply removes the stale user)", instanceId);
                }

                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    var infraRegistry = scope.ServiceProvider.GetService<IInfraRegistryService>();
                    if (infraRegistry is not null)
                    {
                        var redisStatus = await infraRegistry.ApplyRedisUsersAsync();
                        _logger.LogInformation("[Undeploy] {InstanceId}: {Status}", instanceId, redisStatus);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[Undeploy] {InstanceId}: ApplyRedisUsersAsync failed (non-fatal; next apply removes the stale user)", instanceId);
                }
            }

            _logger.LogInformation("Instance {InstanceId} undeployed successfully", instanceId);
            // Only reached when every container was removed; the audit entry carries the resolved
            // domain.
            await AuditAsync("app.undeployed", "app-instance", instanceId, $"domain={appDomain}");

            return new DeploymentResult
            {
                Success = true,
                InstanceId = instanceId
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to undeploy instance: {InstanceId}", instanceId);
            // The exception message goes into the audit details; auditing itself never throws.
            await AuditAsync("app.undeploy.failed", "app-instance", instanceId, $"error={ex.Message}");
            // This failure result leaves InstanceId unset, unlike the container-failure result
            // above.
            return new DeploymentResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Removes every container this instance owns: the containers recorded for it in the
    /// DB container registry plus the known primary container id. Unit-managed containers
    /// are removed through the app runtime, all others directly through Docker.
    /// Containers that could not be removed are returned in <see cref="ContainerRemovalResult.FailedIds"/>
    /// so the caller can retry later.
    /// </summary>
    public async Task<ContainerRemovalResult> RemoveProjectContainersByIdAsync(string instanceId, string? knownContainerId = null)
    {
        // Used only in the per-container audit details.
        var projectName = $"melnevex-{instanceId}";

        // Authoritative list = the DB container registry (all containers recorded when this app
        // was deployed or reconciled), plus the known primary container id.
        var containerIdsToRemove = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Maps each container id to its recorded name; a null value means no name is known, which
        // triggers the inspect fallback.
        var containerNameById = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Without a scope factory, or with no registered container service, the registry is
            // skipped. Only knownContainerId is then removed, and with neither the result is
            // Attempted 0 with no failures.
            using var regScope = _scopeFactory?.CreateScope();
            var containerSvc = regScope?.ServiceProvider.GetService<InstalledAppContainerService>();
            if (containerSvc is not null)
            {
                var recorded = await containerSvc.ListForInstanceAsync(instanceId);
                foreach (var c in recorded)
                {
                    // Entries without an id are skipped but still counted in the logged registry
                    // size.
                    if (!string.IsNullOrEmpty(c.ContainerId))
                    {
                        containerIdsToRemove.Add(c.ContainerId);
                        containerNameById[c.ContainerId] = c.ContainerName;
                    }
                }
                _logger.LogInformation("[RemoveProjectContainers] DB registry holds {Count} container(s) for instance {InstanceId}",
                    recorded.Count, instanceId);
            }
        }
        catch (Exception ex)
        {
            // Surface it rather than returning 0 removed: if the DB read breaks, uninstall must NOT
            // silently leave every service running while reporting success.
            _logger.LogError(ex, "[RemoveProjectContainers] Failed to read DB container registry for {InstanceId}; aborting cleanup", instanceId);
            // Rethrown on purpose; UndeployAppAsync catches it and returns a failure before
            // anything else is torn down.
            throw;
        }

        // The HashSet deduplicates case-insensitively, so an id already in the registry is not
        // removed twice.
        if (!string.IsNullOrEmpty(knownContainerId))
        {
            containerIdsToRemove.Add(knownContainerId);
            // This overwrites any registry name for the same id with null, so the known primary
            // container is always named via inspect.
            containerNameById[knownContainerId] = null;
        }

        var failedIds = new List<string>();

        // Containers owned by a unit are removed through the app runtime; all others are
        // removed directly through Docker.
        MelneVex.Platform.Services.Container.IAppContainerRuntime? appRuntime;
        // A null runtime, with no scope factory or no registration, sends every container down the
        // direct Docker path.
        using (var unitScope = _scopeFactory?.CreateScope())
        {
            appRuntime = unitScope?.ServiceProvider.GetService<MelneVex.Platform.Services.Container.IAppContainerRuntime>();
        }

        // Each container has its own try, so one failure is recorded and the loop moves on to the
        // rest.
        foreach (var containerId in containerIdsToRemove)
        {
            try
            {
                var unitName = containerNameById.TryGetValue(containerId, out var n) ? n : null;
                // Inspect only runs when a runtime exists to use the name.
                if (string.IsNullOrEmpty(unitName) && appRuntime is not null)
                {
                    // Fall back to docker inspect when the registry doesn't carry a unit name —
                    // the docker name without the leading '/'.
                    try
                    {
                        var inspect = await _docker.InspectContainerAsync(containerId);
                        // Docker reports names with a leading slash; "/melnevex-wiki-web" becomes
                        // "melnevex-wiki-web". A failed inspect leaves the name empty, so Docker
                        // removes the container directly.
                        unitName = inspect?.Name?.TrimStart('/');
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "[RemoveProjectContainers] could not inspect {ContainerId} for unit name", containerId);
                    }
                }

                // Short-circuiting means UnitExistsAsync is only asked when both a runtime and a
                // non-empty name are present.
                var viaRuntime = appRuntime is not null && !string.IsNullOrEmpty(unitName)
                    && await appRuntime.UnitExistsAsync(unitName);

                if (viaRuntime)
                {
                    // Unit-owned container: the runtime removes it.
                    await appRuntime!.RemoveAsync(unitName!);
                    _logger.LogInformation("[RemoveProjectContainers] Removed unit-managed container {ContainerName} ({ContainerId})",
                        unitName, containerId);
                }
                else
                {
                    // This is the non-unit path, called with both flags set.
                    await _docker.RemoveContainerAsync(containerId, true, true);
                    _logger.LogInformation("[RemoveProjectContainers] Removed container {ContainerId}", containerId);
                }
                // Audited only after an actual removal; containers found already missing produce
                // no audit entry.
                await AuditAsync("container.removed", "container", containerId,
                    $"instanceId={instanceId}; project={projectName}; reason=recorded-instance-container");
            }
            catch (Exception ex)
            {
                // Already gone (404 / "no such container") — count as success, don't retry or
                // block the reconciler.
                if (IsContainerMissing(ex))
                {
                    _logger.LogDebug(ex, "[RemoveProjectContainers] container {ContainerId} already gone; counting as removed", containerId);
                    // Skipping failedIds means an already-missing container counts toward Removed
                    // in the result.
                    continue;
                }

                // A real removal failure. RETURN IT so the caller (the lifecycle reconciler) can
                // retry later — but never throw, which would abort the whole uninstall.
                failedIds.Add(containerId);
                _logger.LogError(ex, "[RemoveProjectContainers] FAILED to remove container {ContainerId} — it is likely still running; uninstall will be completed by the lifecycle reconciler", containerId);
            }
        }

        // Attempted counts every id tried, failed or not.
        _logger.LogInformation("[RemoveProjectContainers] Done for instance {InstanceId}: attempted {Count} container(s)", instanceId, containerIdsToRemove.Count);

        // Drop the ids from the DB registry — BEST-EFFORT, never throws.
        if (containerIdsToRemove.Count > 0)
        {
            try
            {
                // A fresh scope is needed because the registry-read scope was disposed when its
                // block ended.
                using var idScope = _scopeFactory?.CreateScope();
                var containerSvc = idScope?.ServiceProvider.GetService<InstalledAppContainerService>();
                var removedIds = new HashSet<string>(containerIdsToRemove, StringComparer.OrdinalIgnoreCase);
                removedIds.ExceptWith(failedIds);
                if (containerSvc is not null)
                    await containerSvc.RemoveByContainerIdsAsync(removedIds);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[RemoveProjectContainers] Failed to clean DB registry for instance {InstanceId}", instanceId);
            }
        }

        // Removed is derived rather than counted. For 3 attempted ids with one in failedIds, the
        // result is Attempted 3, Removed 2, FailedIds holding that one id.
        return new ContainerRemovalResult(
            Attempted: containerIdsToRemove.Count,
            Removed: containerIdsToRemove.Count - failedIds.Count,
            FailedIds: failedIds);
    }

    /// Detects the "already gone" case for a per-container removal by looking for not-found
    /// markers in the exception and its inner exceptions.
    private static bool IsContainerMissing(Exception ex)
    {
        // Walks the exception and each InnerException, so a not-found wrapped by a client library
        // is still recognised.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            // A null Message is treated as empty so the Contains checks cannot throw.
            var m = e.Message ?? "";
            // Plain case-insensitive substring checks: any message in the chain containing "404",
            // "no such container" or "not found" counts as already removed.
            if (m.Contains("404", StringComparison.OrdinalIgnoreCase)
                || m.Contains("no such container", StringComparison.OrdinalIgnoreCase)
                || m.Contains("not found", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Removes an instance data directory.
    /// </summary>
    /// <param name="instanceId">Instance ID.</param>
    public async Task RemoveInstanceDataAsync(string instanceId)
    {
        // The explicit == true treats absent options as false, so only the directory structure is
        // removed.
        if (_dockerOptions?.UseNamedVolumes == true)
        {
            var volumeName = StorageService.AppVolumeName(instanceId);
            try
            {
                // Volume removal failure is logged and does not stop the directory removal below.
                var removed = await _docker.RemoveVolumeAsync(volumeName, true, CancellationToken.None);
                _logger.LogInformation(
                    "Removed app data volume {Volume} for instance {InstanceId} (removed={Removed})",
                    volumeName, instanceId, removed);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to remove app data volume {Volume} for instance {InstanceId}", volumeName, instanceId);
            }
        }

        // Always runs, whether or not a volume was removed; exceptions from it propagate to the
        // caller.
        await _storageService.RemoveAppDirectoryStructureAsync(instanceId);
    }

    private async Task RemoveManagedCertificateAsync(string appDomain)
    {
        try
        {
            // Without a scope factory the certificate is left in place and only a debug line is
            // written.
            if (_scopeFactory is null)
            {
                _logger.LogDebug("No scope factory available, skipping managed certificate removal for {Domain}", appDomain);
                return;
            }

            using var scope = _scopeFactory.CreateScope();
            // GetRequiredService throws when the manager is unregistered; the catch below turns
            // that into a logged error, so this method never throws.
            var manager = scope.ServiceProvider.GetRequiredService<PerDomainCertificateManager>();
            var removed = await manager.RemoveAsync(appDomain, CancellationToken.None);
            // False means no managed certificate existed for the domain, which is not logged.
            if (removed)
            {
                _logger.LogInformation("[CertManager] Removed managed certificate for {Domain}", appDomain);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[CertManager] Managed certificate removal failed for {Domain}", appDomain);
        }
    }

    private async Task AuditAsync(string action, string resourceType, string? resourceId, string? details)
    {
        // Without a scope factory or a registered audit service, auditing is a silent no-op.
        if (_scopeFactory is null)
            return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var auditService = scope.ServiceProvider.GetService<IAuditLogService>();
            if (auditService is not null)
            {
                await auditService.LogAsync(action, resourceType, resourceId, details: details);
            }
        }
        catch (Exception ex)
        {
            // Swallowed, so a broken audit log never changes the outcome of an undeploy or
            // container removal.
            _logger.LogWarning(ex, "Failed to write audit log: {Action} {ResourceId}", action, resourceId);
        }
    }
}

/// <summary>
/// Outcome of removing an instance's project containers. FailedIds lists containers
/// the daemon refused to remove — the instance is NOT fully undeployed until they
/// are gone, so the caller must keep the catalog row (and the lifecycle reconciler
/// must retry) instead of declaring the uninstall successful.
/// </summary>
public sealed record ContainerRemovalResult(
    int Attempted,
    int Removed,
    IReadOnlyList<string> FailedIds);
