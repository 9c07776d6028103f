/*
 * Builds the infrastructure view for the four tracked shared services and runs the follow-up work
 * after one of them is restarted or reset. Read paths take one snapshot of registry definitions,
 * derive status, endpoint and storage from each definition, and count dependents from the
 * AppCredentialStates table. CheckOperationSafetyAsync blocks resets while apps still have a live
 * server-side resource. ReconcileDependentAppsAsync re-provisions and restarts dependents after a
 * restart, and PostResetCleanupAsync marks their credential rows stale, deletes secret files and
 * stops containers after a wipe. The Docker, credential-health, provisioning and installed-apps
 * services are optional, and each step is skipped when its service is absent.
 */
namespace MelneVex.Platform.Services.Services;

using MelneVex.Platform.Infrastructure.Persistence;
using MelneVex.Platform.Services.Container;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

public sealed class SharedInfraCatalogService : ISharedInfraCatalogService
{
    private readonly IInfraRegistryService _registry;
    private readonly MelneVexDbContext _db;
    private readonly Microsoft.Extensions.Logging.ILogger<SharedInfraCatalogService> _logger;
    private readonly IDockerRuntimeService? _docker;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly ICredentialHealthService? _credHealth;
    private readonly IPerAppInfraProvisioningService? _perAppInfra;
    private readonly IInstalledAppsService? _installedApps;

    /// <summary>
    /// Only the registry, DbContext, logger and configuration are required. The last four
    /// parameters default to null, so every method that uses them checks for null first and then
    /// skips or degrades that step instead of failing.
    /// </summary>
    public SharedInfraCatalogService(
        IInfraRegistryService registry,
        MelneVexDbContext db,
        Microsoft.Extensions.Logging.ILogger<SharedInfraCatalogService> logger,
        Microsoft.Extensions.Configuration.IConfiguration config,
        IDockerRuntimeService? docker = null,
        ICredentialHealthService? credHealth = null,
        IPerAppInfraProvisioningService? perAppInfra = null,
        IInstalledAppsService? installedApps = null)
    {
        _registry = registry;
        _db = db;
        _logger = logger;
        _config = config;
        _docker = docker;
        _credHealth = credHealth;
        _perAppInfra = perAppInfra;
        _installedApps = installedApps;
    }

    /// <summary>
    /// Service types whose lifecycle is visible in the Infrastructure UI.
    /// Order here is the display order.
    /// </summary>
    private static readonly IReadOnlyList<string> TrackedTypes = new[]
    {
        InfraRegistryService.Types.Postgres,
        InfraRegistryService.Types.Redis,
        InfraRegistryService.Types.Minio,
        InfraRegistryService.Types.Nats,
    };

    /// <summary>
    /// Cards are built one after another rather than in parallel, because every card runs a count
    /// query on the same DbContext and EF Core does not allow overlapping operations on one
    /// context. The result always has one entry per tracked type, including types with no
    /// definition.
    /// </summary>
    public async Task<IReadOnlyList<SharedInfraServiceInfo>> ListAsync(CancellationToken ct = default)
    {
        // One pass over the registry — every service drives off the same
        // in-memory snapshot so we don't re-read for each card.
        var allDefs = await _registry.GetAllDefinitionsAsync();

        var result = new List<SharedInfraServiceInfo>(TrackedTypes.Count);
        foreach (var type in TrackedTypes)
        {
            result.Add(await BuildServiceInfoAsync(type, allDefs, ct));
        }
        return result;
    }

    /// <summary>
    /// Get infra status for one specific service type.
    /// </summary>
    public async Task<SharedInfraServiceInfo?> GetAsync(string serviceType, CancellationToken ct = default)
    {
        // Both checks return null instead of throwing, so an unknown or differently cased type
        // (List.Contains compares ordinally) reads as not found.
        if (string.IsNullOrEmpty(serviceType)) return null;
        if (!TrackedTypes.Contains(serviceType)) return null;

        var allDefs = await _registry.GetAllDefinitionsAsync();
        return await BuildServiceInfoAsync(serviceType, allDefs, ct);
    }

    /// <summary>
    /// Callers pass only tracked types, so the Defaults lookup relies on every tracked type having
    /// an entry there; any other key would throw from the indexer.
    /// </summary>
    private async Task<SharedInfraServiceInfo> BuildServiceInfoAsync(
        string serviceType,
        IReadOnlyDictionary<string, InfraDefinition> allDefs,
        CancellationToken ct)
    {
        var (displayName, defaultPort, _) = InfraRegistryService.Types.Defaults[serviceType];

        // A type missing from the registry snapshot short-circuits before any database query, so a
        // not-provisioned card always reports zero apps and empty endpoint and storage.
        if (!allDefs.TryGetValue(serviceType, out var def))
        {
            return new SharedInfraServiceInfo(
                ServiceType: serviceType,
                DisplayName: displayName,
                Endpoint: "",
                Status: SharedInfraStatus.NotProvisioned,
                LastValidatedAt: null,
                LastValidationError: null,
                AppsUsingCount: 0,
                StorageKind: "",
                StorageDisplay: "");
        }

        // AppsUsing counts every credential-state row for the service, including rows with
        // ServerResourceExists=false. An app with two resources on the same service therefore
        // counts twice, and the number can be higher than the dependent count
        // CheckOperationSafetyAsync returns.
        var status = ComputeStatus(def);
        var endpoint = FormatEndpoint(serviceType, def, defaultPort);

        // AppsUsing — consumption rows by service; the count is the user-visible
        // signal that means "how many apps are reaching this service".
        var appsUsing = await _db.AppCredentialStates
            .Where(s => s.Service == serviceType)
            .CountAsync(ct);

        // Storage surface: named (infra-registry) vs bind (per-app infra).
        var (storageType, storagePath) = ComputeStorage(serviceType, def);

        return new SharedInfraServiceInfo(
            ServiceType: serviceType,
            DisplayName: displayName,
            Endpoint: endpoint,
            Status: status,
            LastValidatedAt: def.LastValidatedAt,
            LastValidationError: def.LastValidationError,
            AppsUsingCount: appsUsing,
            StorageKind: storageType,
            StorageDisplay: storagePath);
    }

    /// <summary>
    /// For a registry-known type the path is built from the registry's naming helpers, not from the
    /// definition. Only unknown types read def.VolumeMounts, and a null or empty mount list gives
    /// an empty path.
    /// </summary>
    private static (string Type, string Path) ComputeStorage(string serviceType, InfraDefinition def)
    {
        var known = InfraRegistryService.Types.All.Contains(serviceType);
        if (known)
        {
            // InfraRegistry convention: named volume → data directory
            var volumeName = InfraRegistryService.VolumeName(serviceType);
            var dataDir = InfraRegistryService.DataDir(serviceType);
            return ("Named", $"{volumeName} → {dataDir}");
        }
        // Per-app infra fallback — show the first bind mount as-is.
        var firstMount = def.VolumeMounts is { Count: > 0 } ? def.VolumeMounts[0] : "";
        return ("Bind", firstMount);
    }

    /// <summary>
    /// Order matters: a stopped service is Unhealthy even if its last validation passed, a running
    /// one never validated is Unknown, and any status other than the exact string "passed", null
    /// included, is Unhealthy. For example, IsRunning=true, LastValidatedAt set and status "failed"
    /// gives Unhealthy.
    /// </summary>
    private static SharedInfraStatus ComputeStatus(InfraDefinition def)
    {
        if (!def.IsRunning) return SharedInfraStatus.Unhealthy;
        if (def.LastValidatedAt is null) return SharedInfraStatus.Unknown;
        if (def.LastValidationStatus != "passed") return SharedInfraStatus.Unhealthy;
        return SharedInfraStatus.Healthy;
    }

    private static string FormatEndpoint(string serviceType, InfraDefinition def, int defaultPort)
    {
        var host = "127.0.0.1"; // all shared infra binds to loopback on the host
        var port = def.Port > 0 ? def.Port : defaultPort;

        return serviceType switch
        {
            InfraRegistryService.Types.Postgres => $"{host}:{port}",
            InfraRegistryService.Types.Redis => $"{host}:{port}",
            InfraRegistryService.Types.Minio => $"http://{host}:{port}",
            InfraRegistryService.Types.Nats => $"nats://{host}:{port}",
            _ => $"{host}:{port}",
        };
    }

    /// <summary>
    /// Uses the same rules as the cards but reads only the registry, with no database query, so it
    /// is the lighter call when only status is needed. The keys use ordinal comparison and cover
    /// every tracked type.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, SharedInfraStatus>> GetAllStatusAsync(CancellationToken ct = default)
    {
        var allDefs = await _registry.GetAllDefinitionsAsync();
        var result = new Dictionary<string, SharedInfraStatus>(TrackedTypes.Count, StringComparer.Ordinal);
        foreach (var type in TrackedTypes)
        {
            if (!allDefs.TryGetValue(type, out var def))
            {
                result[type] = SharedInfraStatus.NotProvisioned;
                continue;
            }
            result[type] = ComputeStatus(def);
        }
        return result;
    }

    /// <summary>
    /// The result includes stale rows (ServerResourceExists=false) as well as live ones, sorted by
    /// slug, and the projection runs inside the query so only those five columns are read. An
    /// untracked or empty type gives an empty array, not null.
    /// </summary>
    public async Task<IReadOnlyList<AppCredentialInfo>> ListAppCredentialsAsync(
        string serviceType,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(serviceType) || !TrackedTypes.Contains(serviceType))
            return Array.Empty<AppCredentialInfo>();

        var rows = await _db.AppCredentialStates
            .Where(s => s.Service == serviceType)
            .OrderBy(s => s.AppSlug)
            .Select(s => new AppCredentialInfo(
                s.AppSlug,
                s.ResourceName,
                s.LastProbeAt,
                s.LastProbeResult,
                s.ServerResourceExists))
            .ToListAsync(ct);

        return rows;
    }

    public async Task<InfraOperationSafety> CheckOperationSafetyAsync(
        string serviceType,
        InfraOperation operation,
        CancellationToken ct = default)
    {
        // An untracked type reports no dependents and CanProceed=true, so callers cannot rely on
        // this check to reject unknown services.
        if (string.IsNullOrEmpty(serviceType) || !TrackedTypes.Contains(serviceType))
            return new InfraOperationSafety(false, 0, Array.Empty<string>(), operation, true, null);

        // Only rows whose server resource still exists count, and slugs are made distinct. An app
        // with several resources on the service is listed once, and apps already marked stale by a
        // reset do not block another reset.
        var affectedApps = await _db.AppCredentialStates
            .Where(s => s.Service == serviceType && s.ServerResourceExists)
            .Select(s => s.AppSlug)
            .Distinct()
            .OrderBy(s => s)
            .ToListAsync(ct);

        var hasDependents = affectedApps.Count > 0;
        // Restart always proceeds, even with dependents. Any other operation proceeds only when no
        // app depends on the service.
        var canProceed = operation == InfraOperation.Restart || !hasDependents;

        string? reason = null;
        // The reason text is set only for a blocked Reset. With dependents "a" and "b" it reads
        // "Cannot reset: 2 app(s) depend on this service (a, b). …", while a blocked operation of
        // any other kind returns CanProceed=false with a null reason.
        if (!canProceed && operation == InfraOperation.Reset && hasDependents)
        {
            reason =
                $"Cannot reset: {affectedApps.Count} app(s) depend on this service ({string.Join(", ", affectedApps)}). " +
                "Uninstall them first, or use Force Reset to proceed with data loss.";
        }

        return new InfraOperationSafety(hasDependents, affectedApps.Count, affectedApps, operation, canProceed, reason);
    }

    /// <summary>
    /// Re-provision credentials for every consuming app and restart their app containers.
    /// Used when infra (Postgres/Redis/MinIO/NATS) has been stop/start'ed or reset and the
    /// credential on the server side may be inconsistent with what apps expect.
    ///
    /// Affected apps are found from AppCredentialStates by ServerResourceExists=true and
    /// from installed apps whose manifest declares the service.
    ///
    /// Best-effort: a failure to re-provision one app is logged and skipped so we don't
    /// block the overall infra operation. Returns a summary string.
    /// </summary>
    public async Task<string> ReconcileDependentAppsAsync(
        string serviceType,
        Action<string>? onLog = null,
        CancellationToken ct = default,
        bool restartApps = true)
    {
        if (string.IsNullOrEmpty(serviceType) || !TrackedTypes.Contains(serviceType))
            return "No apps to reconcile.";

        // Collect apps from two sources:
        //   1. AppCredentialStates with ServerResourceExists=true (fast path — known resources)
        //   2. Apps whose manifest declares the service but never provisioned (e.g. Plausible idle,
        //      registry cache cleared). Use InstalledApps manifest InfraNeeds.
        //      Without this, apps that never provisioned get skipped silently → Plausible
        //      stuck in "Starting…" after a Postgres restart.
        var fromCreds = await _db.AppCredentialStates
            .Where(s => s.Service == serviceType && s.ServerResourceExists)
            .Select(s => new { s.AppSlug, s.ResourceName, s.CanonicalFile })
            .Distinct()
            .OrderBy(s => s.AppSlug)
            .ToListAsync(ct);

        var affectedEntries = new List<(string Slug, string Resource, string File)>();
        foreach (var a in fromCreds)
            affectedEntries.Add((a.AppSlug, a.ResourceName, a.CanonicalFile));

        // Supplement with manifest-based detection: apps that declare the service
        // but don't have a resource record yet (never provisioned or cache cleared).
        if (_installedApps is not null)
        {
            var installed = await _installedApps.ListAsync(ct);
            foreach (var app in installed)
            {
                // Manifest entries are keyed by Subdomain, which is treated as the app slug and
                // compared ordinally against credential-state slugs. Apps without a subdomain or
                // without declared needs are ignored.
                if (string.IsNullOrWhiteSpace(app.Subdomain)) continue;
                if (app.InfraNeeds is null) continue;
                if (!app.InfraNeeds.Contains(serviceType)) continue;
                // Skip if already covered by credential state.
                if (affectedEntries.Any(e => string.Equals(e.Slug, app.Subdomain, StringComparison.Ordinal)))
                    continue;

                affectedEntries.Add((app.Subdomain, "", ""));
            }
        }

        // Deduplicate by slug (prefer credential-state entries which have resource info).
        var affectedEntriesDeduped = affectedEntries
            .GroupBy(a => a.Slug, StringComparer.Ordinal)
            .Select(g => g.First())
            .OrderBy(a => a.Slug, StringComparer.Ordinal)
            .ToList();

        if (affectedEntriesDeduped.Count == 0)
        {
            onLog?.Invoke($"[reconcile] no apps depend on {serviceType} — nothing to do");
            return "No apps to reconcile.";
        }

        var affectedApps = affectedEntriesDeduped;
        var slugs = affectedApps.Select(a => a.Slug).Distinct().ToList();
        onLog?.Invoke($"[reconcile] {slugs.Count} app(s) depend on {serviceType}: {string.Join(", ", slugs)}");

        // Step 1: Re-provision each app's credential.
        var provisioned = new List<string>();
        var failedProvision = new List<string>();
        // A skipped or failed provisioning step does not remove an app from the restart step.
        // Every slug in the list is still restarted when restarts are enabled.
        if (_perAppInfra is not null)
        {
            foreach (var (slug, _, _) in affectedEntriesDeduped)
            {
                try
                {
                    // Health-aware skip: only re-provision apps whose credentials drifted or are unknown.
                    var shouldReprovision = true;
                    if (_credHealth is not null)
                    {
                        var health = await _credHealth.CheckAsync(slug, serviceType, ct);
                        // Only ServerDrift and Unknown trigger re-provisioning. Apps in any other
                        // state are skipped, and they appear in neither the provisioned nor the
                        // failed list, so they are missing from the summary's provisioning counts.
                        shouldReprovision = health.State is CredentialHealthState.ServerDrift
                                                            or CredentialHealthState.Unknown;
                        onLog?.Invoke($"[reconcile] {slug}: credential state={health.State}, last={health.LastProbeResult} — " +
                            (shouldReprovision ? "will re-provision" : "ok, skipping"));
                    }
                    else
                    {
                        onLog?.Invoke($"[reconcile] {slug}: CredentialHealthService unavailable — re-provisioning as safe default");
                    }

                    if (!shouldReprovision) continue;

                    // Null is passed as the third argument. A false result is a reported failure
                    // with an optional diagnostic, while an exception is caught below; both add
                    // the slug to failedProvision and the loop moves on to the next app.
                    var (ok, diag) = await _perAppInfra.ReProvisionAsync(
                        slug, serviceType, null, ct);
                    if (ok)
                    {
                        provisioned.Add(slug);
                        if (!string.IsNullOrEmpty(diag))
                            onLog?.Invoke($"[reconcile] {slug}: re-provisioned OK ({diag})");
                        else
                            onLog?.Invoke($"[reconcile] {slug}: re-provisioned OK");
                    }
                    else
                    {
                        failedProvision.Add(slug);
                        onLog?.Invoke($"[reconcile] {slug}: re-provision FAILED: {diag ?? "unknown"}");
                    }
                }
                catch (Exception ex)
                {
                    failedProvision.Add(slug);
                    onLog?.Invoke($"[reconcile] {slug}: re-provision threw: {ex.Message}");
                    _logger.LogWarning(ex,
                        "[Catalog] ReconcileDependentApps: re-provision threw for {Slug}/{Service}",
                        slug, serviceType);
                }
            }
        }
        else
        {
            onLog?.Invoke("[reconcile] IPerAppInfraProvisioningService unavailable — skipping credential re-provision (apps may fail to auth after restart)");
        }

        // Step 2: Restart app containers so they pick up the new env + freshly-provisioned infra.
        var restarted = new List<string>();
        var failedRestart = new List<string>();
        if (!restartApps)
        {
            onLog?.Invoke("[reconcile] restartApps=false (periodic mode) — skipping app container restarts");
        }
        else if (_docker is null)
        {
            onLog?.Invoke("[reconcile] docker runtime not available — skipping container restarts");
        }
        else
        {
            foreach (var slug in slugs)
            {
                try
                {
                    var containers = await _docker.ListContainersAsync(null, slug, includeStopped: true, ct);
                    // Container matching is done here by name prefix, not by the list filter: the
                    // leading '/' is stripped, then the name must start with slug plus "-",
                    // ignoring case. Slug "blog" matches "blog-web" but not "blogger". When
                    // several containers match, only the first returned is restarted.
                    var match = containers.FirstOrDefault(c =>
                        c.Name.TrimStart('/').StartsWith(slug + "-", StringComparison.OrdinalIgnoreCase));
                    if (match is null)
                    {
                        onLog?.Invoke($"[reconcile] {slug}: no container found (may be compose-managed) — skipping restart");
                        continue;
                    }

                    onLog?.Invoke($"[reconcile] {slug}: restarting container {match.Name.TrimStart('/')}");
                    // Stop waits up to 15 seconds, then there is a one-second pause before start.
                    // A cancellation during the delay throws and is recorded as a restart failure
                    // for that slug.
                    await _docker.StopContainerAsync(match.Id, timeoutSeconds: 15, ct);
                    await Task.Delay(TimeSpan.FromSeconds(1), ct);
                    await _docker.StartContainerAsync(match.Id, ct);
                    restarted.Add(slug);
                    onLog?.Invoke($"[reconcile] {slug}: restarted successfully");
                }
                catch (Exception ex)
                {
                    failedRestart.Add(slug);
                    onLog?.Invoke($"[reconcile] {slug}: restart failed: {ex.Message}");
                    _logger.LogWarning(ex,
                        "[Catalog] ReconcileDependentApps: failed to restart app container for {Slug}", slug);
                }
            }
        }

        // Parts are joined with ". " and a period is added at the end. With provisioned [a] and
        // restart failures [b] the summary is "Re-provisioned 1 app(s): a. Restart failed 1: b.",
        // and with nothing done the fixed no-op sentence is returned.
        var summaryParts = new List<string>();
        if (provisioned.Count > 0)
            summaryParts.Add($"Re-provisioned {provisioned.Count} app(s): {string.Join(", ", provisioned)}");
        if (failedProvision.Count > 0)
            summaryParts.Add($"Re-provision failed {failedProvision.Count}: {string.Join(", ", failedProvision)}");
        if (restarted.Count > 0)
            summaryParts.Add($"Restarted {restarted.Count} app(s): {string.Join(", ", restarted)}");
        if (failedRestart.Count > 0)
            summaryParts.Add($"Restart failed {failedRestart.Count}: {string.Join(", ", failedRestart)}");
        var summary = summaryParts.Count == 0
            ? "No app credentials re-provisioned and no app containers restarted."
            : string.Join(". ", summaryParts) + ".";

        onLog?.Invoke($"[reconcile] done — {summary}");
        return summary;
    }

    /// <summary>
    /// Called after a forced reset — clean up stale credential state because the data volume
    /// has been wiped. Marks all affected apps' credential states as stale (ServerResourceExists=false),
    /// deletes their on-disk secret files (so freshly-deployed apps generate new passwords), and
    /// stops any running app containers so they'll be recreated on next deploy.
    ///
    /// Unlike restart-reconcile, this does NOT re-provision credentials (the data volume is empty,
    /// so there's nothing to re-provision against).
    /// </summary>
    public async Task PostResetCleanupAsync(
        string serviceType,
        Action<string>? onLog = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(serviceType) || !TrackedTypes.Contains(serviceType)) return;

        // Unlike reconcile and the safety check, this selects every row for the service, including
        // rows already marked stale. Manifest-only apps with no credential row are not touched.
        var affectedApps = await _db.AppCredentialStates
            .Where(s => s.Service == serviceType)
            .Select(s => s.AppSlug)
            .Distinct()
            .OrderBy(s => s)
            .ToListAsync(ct);

        if (affectedApps.Count == 0)
        {
            onLog?.Invoke($"[post-reset] no apps tracked for {serviceType} — nothing to clean up");
            return;
        }

        onLog?.Invoke($"[post-reset] cleaning up {affectedApps.Count} app(s) for {serviceType}");

        // Secret files live under <DataPath>/config, and DataPath falls back to "/data" when the
        // setting is absent.
        var dataPath = _config["MelneVex:DataPath"] ?? "/data";
        var configDir = System.IO.Path.Combine(dataPath, "config");

        foreach (var slug in affectedApps)
        {
            // 1. Mark all credential states as stale (server state was destroyed)
            var states = await _db.AppCredentialStates
                .Where(s => s.AppSlug == slug && s.Service == serviceType)
                .ToListAsync(ct);
            foreach (var st in states)
            {
                st.ServerResourceExists = false;
                st.LastProbeResult = "wiped_by_reset";
                // The timestamp is stored as an ISO 8601 round-trip string ("O" format) in UTC,
                // the same form the probe fields hold as text.
                st.LastProbeAt = DateTime.UtcNow.ToString("O");
                st.LastProbeDiagnostic = $"Infra service {serviceType} was reset — data volume wiped";
            }
            onLog?.Invoke($"[post-reset] {slug}: marked {states.Count} credential state(s) as stale");

            // 2. Delete the per-app secret file (forces fresh password on re-provision)
            string? secretFileName = serviceType switch
            {
                InfraRegistryService.Types.Postgres => PlatformSecrets.PostgresAppPasswordFileName(slug),
                InfraRegistryService.Types.Redis    => PlatformSecrets.RedisAppPasswordFileName(slug),
                InfraRegistryService.Types.Minio    => PlatformSecrets.MinioAppSecretFileName(slug),
                InfraRegistryService.Types.Nats     => PlatformSecrets.NatsAppPasswordFileName(slug),
                _ => null,
            };
            // A type with no mapped secret file skips deletion. A file that is already absent is
            // not an error, and a failed delete is only reported to onLog, not to the logger,
            // before cleanup continues.
            if (secretFileName is not null)
            {
                var secretPath = System.IO.Path.Combine(configDir, secretFileName);
                if (System.IO.File.Exists(secretPath))
                {
                    try
                    {
                        System.IO.File.Delete(secretPath);
                        onLog?.Invoke($"[post-reset] {slug}: deleted secret file {secretFileName}");
                    }
                    catch (Exception ex)
                    {
                        onLog?.Invoke($"[post-reset] {slug}: could not delete secret file {secretFileName}: {ex.Message}");
                    }
                }
            }

            // 3. Stop the app container (so next deploy recreates it against fresh infra)
            if (_docker is not null)
            {
                try
                {
                    // Containers are matched with the same name-prefix rule as the reconcile
                    // restart. They are stopped with a 10-second timeout and not started again.
                    // Without a Docker runtime this step is skipped without any log line.
                    var containers = await _docker.ListContainersAsync(null, slug, includeStopped: true, ct);
                    var match = containers.FirstOrDefault(c =>
                        c.Name.TrimStart('/').StartsWith(slug + "-", StringComparison.OrdinalIgnoreCase));
                    if (match is not null)
                    {
                        await _docker.StopContainerAsync(match.Id, timeoutSeconds: 10, ct);
                        onLog?.Invoke($"[post-reset] {slug}: stopped app container {match.Name.TrimStart('/')}");
                    }
                }
                catch (Exception ex)
                {
                    onLog?.Invoke($"[post-reset] {slug}: could not stop app container: {ex.Message}");
                }
            }
        }

        // This single save persists the stale marks for all affected apps at once, after files and
        // containers have been handled.
        await _db.SaveChangesAsync(ct);
        onLog?.Invoke($"[post-reset] cleanup complete for {serviceType} ({affectedApps.Count} app(s))");
    }
}
