/*
 * Installs one app instance as a set of containers. InstallAsync first removes every container
 * labelled with the instance id and recreates the instance network. It then walks the services in
 * topological order, handing each to RunServiceAsync, which pulls a missing image, prepares
 * named-volume ownership, runs the credential preflight for the main service and starts the
 * container through the app runtime. The id or name of each started container goes into
 * createdIds, which both the result and RollbackAsync use. After all services run, the main
 * service's health is awaited. On any failure the created containers are rolled back, or left in
 * place when keepOnFailure is set.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MelneVex.Platform.Services.Container;
using MelneVex.Platform.Services.Services;

namespace MelneVex.Platform.Services.AppStore;

public sealed partial class DirectRunOrchestrator : IAppOrchestrator
{
    private readonly ILogger<DirectRunOrchestrator> _logger;
    private readonly IDockerRuntimeService _docker;
    private readonly IPerAppNetworkManager _network;
    private readonly VolumeOwnershipInitializer _volumeInit;
    private readonly IAppContainerRuntime _appRuntime;
    private readonly PerInstanceSettingsService _settings;
    /// <summary>
    /// Optional: when null, RunServiceAsync skips the credential preflight for the main service.
    /// </summary>
    private readonly InfraPreflightService? _preflight;
    /// <summary>
    /// Optional: when null, the main-service health wait gets no contract readiness callback.
    /// </summary>
    private readonly StartupContractReader? _contractReader;

    public DirectRunOrchestrator(
        ILogger<DirectRunOrchestrator> logger,
        IDockerRuntimeService docker,
        IPerAppNetworkManager network,
        VolumeOwnershipInitializer volumeInit,
        IAppContainerRuntime appRuntime,
        PerInstanceSettingsService settings,
        InfraPreflightService? preflight = null,
        StartupContractReader? contractReader = null)
    {
        _logger = logger;
        _docker = docker;
        _network = network;
        _volumeInit = volumeInit;
        _appRuntime = appRuntime;
        _settings = settings;
        _preflight = preflight;
        _contractReader = contractReader;
    }

    /// <summary>
    /// Returns success only when every known service started and, if the main service declares a
    /// healthcheck, it became healthy within 120 seconds. Failures are reported in the result
    /// rather than thrown, except for argument errors and duplicate service names.
    /// </summary>
    public async Task<OrchestrationResult> InstallAsync(
        string instanceId,
        ComposeToSpecsResult specs,
        Action<string>? onLog = null,
        CancellationToken ct = default,
        bool keepOnFailure = false)
    {
        ArgumentNullException.ThrowIfNull(specs);
        if (string.IsNullOrWhiteSpace(instanceId))
            throw new ArgumentException("instanceId is required", nameof(instanceId));

        // Filled in start order with the id or name each service reports, so rollback removes
        // exactly what this call started.
        var createdIds = new List<string>();
        // Built before the try block, so two services whose names differ only in case make
        // ToDictionary throw to the caller instead of producing a failure result.
        var byName = specs.Services.ToDictionary(s => s.ServiceName, StringComparer.OrdinalIgnoreCase);
        var volumeOwnershipWarnings = new List<string>();

        try
        {
            onLog?.Invoke($"[orchestrator] pre-cleanup for {instanceId}");
            // Removes every container labelled with this instance id, running or stopped, before
            // anything new is created.
            await RemoveInstanceContainersAsync(instanceId, ct);

            // Tear down any orphan network left from an aborted install before
            // creating a fresh one.
            await _network.ForceDeleteAsync(instanceId, onLog, ct);
            // Force deletion runs first, so the instance network is always newly created here.
            await _network.EnsureExistsAsync(instanceId, onLog, ct);

            // Stamp the target version onto every service's container labels.
            // The melnevex.version label rides along on `spec.Labels` and gets
            // copied into the container at create time.
            var main = specs.Services.FirstOrDefault(s => s.IsMain)
                      ?? specs.Services.FirstOrDefault();
            // The main service, or failing that the first service, supplies the image reference
            // for the version; with no services at all, main is null.
            var appVersion = MelneVex.Platform.Services.Services.InstalledAppsService.VersionFromImageRef(main?.Image);

            // Services start strictly one after another in this order, and each waits for its own
            // start and sidecar health before the next begins.
            foreach (var serviceName in specs.TopologicalOrder)
            {
                ct.ThrowIfCancellationRequested();

                // A name in the order with no matching spec is logged and skipped rather than
                // failing the install.
                if (!byName.TryGetValue(serviceName, out var spec))
                {
                    onLog?.Invoke($"[orchestrator] unknown service '{serviceName}' — skipping");
                    continue;
                }

                if (!string.IsNullOrEmpty(appVersion))
                {
                    spec.Labels["melnevex.version"] = appVersion;
                }

                onLog?.Invoke($"[orchestrator] run {spec.Display}");
                try
                {
                    var (containerId, volumeWarning) = await RunServiceAsync(instanceId: instanceId, spec: spec, onLog: onLog, ct: ct);
                    if (volumeWarning != null) volumeOwnershipWarnings.Add(volumeWarning);
                    createdIds.Add(containerId);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Service {Service} failed: {Message}", serviceName, ex.Message);
                    if (keepOnFailure)
                    {
                        onLog?.Invoke($"[orchestrator] keep-on-failure: leaving {createdIds.Count} container(s) in place for {instanceId}");
                        // The failing service's name goes into the result, together with the
                        // containers started before it.
                        return new OrchestrationResult(false, serviceName, ex.Message, createdIds, volumeOwnershipWarnings);
                    }
                    // Removes the containers of the services that completed before the failure,
                    // then reports it.
                    await RollbackAsync(createdIds, CancellationToken.None);
                    return new OrchestrationResult(false, serviceName, ex.Message, createdIds, volumeOwnershipWarnings);
                }
            }

            // Poll main service health.
            var mainForHealth = specs.Services.FirstOrDefault(s => s.IsMain);
            // With no main service, or a main service without a healthcheck, success is reported
            // without any wait.
            if (mainForHealth?.Healthcheck is not null)
            {
                onLog?.Invoke($"[orchestrator] waiting for {mainForHealth.ServiceName} to become healthy");

                // If a StartupContractReader is wired, the contract's
                // `ready` verdict is handed to the wait as the gating signal.
                Func<CancellationToken, Task<bool>>? contractReady = null;
                if (_contractReader is not null)
                {
                    var reader = _contractReader;
                    var cn = mainForHealth.ContainerName;
                    // The callback yields true only for a Ready verdict, as decided in
                    // ReadContractReadyAsync.
                    contractReady = ct2 => ReadContractReadyAsync(reader, cn, ct2);
                }

                // The main service gets 120 seconds, twice the 60 seconds given to each sidecar in
                // RunServiceAsync.
                var (healthy, failReason) = await WaitForHealthyAsync(mainForHealth.ContainerName,
                    TimeSpan.FromSeconds(120), onLog, ct, contractReady);
                if (!healthy)
                {
                    if (keepOnFailure)
                    {
                        onLog?.Invoke($"[orchestrator] keep-on-failure: leaving {createdIds.Count} container(s) in place for {instanceId}");
                        // failReason from the wait is preferred; the fixed text is used only when
                        // it is null.
                        return new OrchestrationResult(false, mainForHealth.ServiceName,
                            failReason ?? "main app did not become healthy", createdIds, volumeOwnershipWarnings);
                    }
                    await RollbackAsync(createdIds, ct);
                    return new OrchestrationResult(false, mainForHealth.ServiceName,
                        failReason ?? "main app did not become healthy", createdIds, volumeOwnershipWarnings);
                }
            }

            // Ownership warnings never fail the install; they are only reported here and returned
            // in the result.
            if (volumeOwnershipWarnings.Count > 0)
            {
                onLog?.Invoke($"[orchestrator] WARNING: {volumeOwnershipWarnings.Count} volume ownership issue(s); the app may fail to start with permission errors. Details: {string.Join(" | ", volumeOwnershipWarnings)}");
            }

            return new OrchestrationResult(true, null, null, createdIds, volumeOwnershipWarnings);
        }
        catch (Exception ex)
        {
            // Errors thrown outside a single service's run, such as during cleanup, network setup
            // or the main health wait, land here and yield a result with no service name.
            _logger.LogError(ex, "Install failed for {Instance}", instanceId);
            if (keepOnFailure)
            {
                onLog?.Invoke($"[orchestrator] keep-on-failure: leaving {createdIds.Count} container(s) in place for {instanceId} after exception");
                return new OrchestrationResult(false, null, ex.Message, createdIds, volumeOwnershipWarnings);
            }
            await RollbackAsync(createdIds, CancellationToken.None);
            return new OrchestrationResult(false, null, ex.Message, createdIds, volumeOwnershipWarnings);
        }
    }

    /// <summary>
    /// Starts one service and returns its container's id or name plus an ownership warning, if any.
    /// Every failure is thrown, so InstallAsync can attribute it to this service.
    /// </summary>
    private async Task<(string containerId, string? volumeWarning)> RunServiceAsync(string instanceId, ServiceSpec spec, Action<string>? onLog, CancellationToken ct)
    {
        var existing = await _docker.InspectImageAsync(spec.Image, ct);
        // Pulls only when the image is not present locally, so an existing tag is not refreshed
        // here.
        if (existing is null)
        {
            onLog?.Invoke($"[orchestrator] pulling {spec.Image}");
            await _docker.PullImageAsync(spec.Image, ct);
        }

        string? volumeWarning = null;

        // Volume ownership init for named volumes. Skipped for bind mounts
        // (paths starting with /, ./, ../, ~). A warning result is logged and
        // recorded but doesn't block install.
        var namedVolumes = spec.Volumes
            .Where(v => !string.IsNullOrWhiteSpace(v) && v.Contains(':'))
            .Where(v => !IsPath(v.Split(':', 2)[0]))
            .ToList();
        // Only volume entries with a source and a target count. For example, "db-data:/var/lib/db"
        // is handled here, while "./conf:/etc/app" and an entry without a colon are not.
        if (namedVolumes.Count > 0)
        {
            onLog?.Invoke($"[orchestrator] volume ownership init for {spec.ServiceName} ({namedVolumes.Count} volume(s))");
            var result = await _volumeInit.EnsureAsync(spec.Image, namedVolumes, ct);
            var line = result.ToLogLine(spec.ServiceName);
            // Of the three outcomes only a warning is kept and returned; applied and other results
            // are just logged.
            if (result.IsApplied)
                onLog?.Invoke($"[orchestrator] {line}");
            else if (result.IsWarning)
            {
                onLog?.Invoke($"[orchestrator] WARNING: {line}");
                _logger.LogWarning("[orchestrator] {Line}", line);
                volumeWarning = line;
            }
            else
            {
                onLog?.Invoke($"[orchestrator] {line}");
                _logger.LogInformation("[orchestrator] {Line}", line);
            }
        }

        // Built before the preflight because the app slug is read from the converted labels, which
        // already include the version label.
        var dockerSpec = ToDockerSpec(spec);

        // Infra preflight for the MAIN service, before AppContainerRuntime.
        if (_preflight is not null && spec.IsMain)
        {
            // If none of the slug labels yields a non-blank value, the preflight is skipped
            // without any log line.
            var appSlug = ResolveAppSlug(dockerSpec);
            if (!string.IsNullOrWhiteSpace(appSlug))
            {
                var issues = await _preflight.CheckAsync(appSlug, ct);
                if (issues.Count > 0)
                {
                    var summary = string.Join("; ", issues.Select(i => i.ToString()));
                    onLog?.Invoke("[preflight] BLOCKED: infra credential drift (" + summary +
                                  "). Run \"Reconcile now\" or fix the shared infra service.");
                    // Thrown so InstallAsync records this service as failed and then rolls back or
                    // keeps what was already started.
                    throw new InvalidOperationException(
                        "preflight blocked start of " + spec.ServiceName + ": " + summary);
                }
            }
        }

        var s = await _settings.GetAsync(instanceId, ct);
        // The restart policy passed here comes from the per-instance settings; the one copied from
        // the compose spec travels separately inside dockerSpec.
        var startResult = await _appRuntime.EnsureRunningAsync(instanceId, dockerSpec, s.RestartPolicy, ct);
        if (!startResult.Success)
            throw new InvalidOperationException(
                $"create failed for {spec.ServiceName}: {startResult.Diagnostic}");

        // Falls back to the spec's container name, so the returned value may be a name rather than
        // an id; rollback therefore checks the runtime by this same string.
        var containerId = startResult.ContainerName ?? spec.ContainerName;

        // Sidecars are awaited here, before the next service starts; the main service is awaited
        // later in InstallAsync.
        if (spec.Healthcheck is not null && !spec.IsMain)
        {
            var (healthy, reason) = await WaitForHealthyAsync(containerId, TimeSpan.FromSeconds(60), onLog, ct, null);
            if (!healthy) throw new InvalidOperationException($"sidecar {spec.ServiceName} did not become healthy: {reason}");
        }

        return (containerId, volumeWarning);
    }

    /// <summary>
    /// Extracts the app slug from the container labels
    /// (melnevex.subdomain → melnevex.app-id → melnevex.app).
    /// </summary>
    private static string? ResolveAppSlug(MelneVex.Platform.Services.Container.DockerContainerSpec spec)
    {
        // Labels are tried in order, subdomain then app-id, each only when not blank; the last one
        // is returned as stored. For example, a blank subdomain with app-id "notes" yields
        // "notes".
        if (spec.Labels is null) return null;
        if (spec.Labels.TryGetValue("melnevex.subdomain", out var sub) && !string.IsNullOrWhiteSpace(sub))
            return sub;
        if (spec.Labels.TryGetValue("melnevex.app-id", out var appId) && !string.IsNullOrWhiteSpace(appId))
            return appId;
        return spec.Labels.TryGetValue("melnevex.app", out var legacy) ? legacy : null;
    }

    private static async Task<bool> ReadContractReadyAsync(StartupContractReader reader, string containerName, CancellationToken ct)
    {
        var result = await reader.ReadAsync(containerName, ct);
        // Any verdict other than Ready counts as not ready.
        return result.Verdict == ContractVerdict.Ready;
    }

    /// <summary>
    /// Polls the container until Docker reports it healthy (or, without a health check, running),
    /// or until <paramref name="contractReady"/> says the app's startup contract is Ready. Fails
    /// with a reason when the container is missing, exits, turns unhealthy, or the timeout ends.
    /// </summary>
    private async Task<(bool Healthy, string? Reason)> WaitForHealthyAsync(
        string containerName, TimeSpan timeout, Action<string>? onLog, CancellationToken ct,
        Func<CancellationToken, Task<bool>>? contractReady)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            var info = await _docker.InspectContainerAsync(containerName, ct);
            if (info is null)
                return (false, $"container {containerName} not found");
            if (string.Equals(info.State, "exited", StringComparison.OrdinalIgnoreCase)
                || string.Equals(info.State, "dead", StringComparison.OrdinalIgnoreCase))
                return (false, $"container {containerName} {info.State} (exit {info.ExitCode})");
            if (string.Equals(info.HealthStatus, "unhealthy", StringComparison.OrdinalIgnoreCase))
                return (false, $"container {containerName} reported unhealthy");
            if (string.Equals(info.HealthStatus, "healthy", StringComparison.OrdinalIgnoreCase))
                return (true, null);
            if (string.IsNullOrEmpty(info.HealthStatus)
                && string.Equals(info.State, "running", StringComparison.OrdinalIgnoreCase))
                return (true, null);
            if (contractReady is not null && await contractReady(ct))
            {
                onLog?.Invoke($"[health] {containerName}: startup contract reports ready");
                return (true, null);
            }
            onLog?.Invoke($"[health] {containerName}: {info.State}/{info.HealthStatus ?? "starting"}");
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
        return (false, $"container {containerName} did not become healthy within {(int)timeout.TotalSeconds}s");
    }

    private async Task RemoveInstanceContainersAsync(string instanceId, CancellationToken ct)
    {
        // includeStopped: true includes stopped containers, so a crashed leftover is removed too.
        var existing = await _docker.ListContainersAsync(
            new Dictionary<string, string> { ["melnevex.instance-id"] = instanceId }, null, includeStopped: true, ct);

        foreach (var c in existing)
        {
            // Containers managed by the app runtime are removed through it by
            // their name; everything else is removed directly via Docker.
            if (await _appRuntime.UnitExistsAsync(c.Name, ct))
            {
                await _appRuntime.RemoveAsync(c.Name, ct);
                continue;
            }

            // Volumes are kept, so data from a previous install survives the cleanup.
            await _docker.RemoveContainerAsync(c.Id, force: true, removeVolumes: false, ct);
        }
    }

    /// <summary>
    /// Best effort: a failure on one container, including the runtime lookup, is logged and the
    /// remaining containers are still processed, so no removal error escapes.
    /// </summary>
    private async Task RollbackAsync(IReadOnlyList<string> containerIds, CancellationToken ct)
    {
        foreach (var id in containerIds)
        {
            try
            {
                // Same reasoning as RemoveInstanceContainersAsync.
                if (await _appRuntime.UnitExistsAsync(id, ct))
                {
                    await _appRuntime.RemoveAsync(id, ct);
                    continue;
                }

                await _docker.RemoveContainerAsync(id, force: true, removeVolumes: false, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Rollback: failed to remove container {Id}", id);
            }
        }
    }

    /// <summary>
    /// Environment entries with null values are dropped and the rest become KEY=value strings.
    /// Labels are copied into a new dictionary, so later changes to the spec don't reach the
    /// result.
    /// </summary>
    public static DockerContainerSpec ToDockerSpec(ServiceSpec spec)
    {
        var bind = new List<string>();
        var named = new List<string>();
        foreach (var v in spec.Volumes)
        {
            // The source is everything before the first colon; an entry with no colon is its own
            // source and lands in the named list.
            var src = v.Split(':', 2)[0];
            if (IsPath(src)) bind.Add(v);
            else named.Add(v);
        }

        // The healthcheck command is wrapped as CMD-SHELL so it runs through a shell; the timing
        // fields stay null when no healthcheck is declared.
        return new DockerContainerSpec
        {
            Name = spec.ContainerName,
            Image = spec.Image,
            Env = spec.Environment.Where(kv => kv.Value != null).Select(kv => $"{kv.Key}={kv.Value}").ToList(),
            PortMappings = spec.Ports.ToList(),
            BindMounts = bind,
            NamedVolumes = named,
            Networks = spec.Networks.ToList(),
            RestartPolicy = spec.Restart,
            Labels = spec.Labels.ToDictionary(kv => kv.Key, kv => kv.Value),
            Healthcheck = spec.Healthcheck is null ? null : new[] { "CMD-SHELL", spec.Healthcheck.Command },
            HealthcheckInterval = spec.Healthcheck?.Interval,
            HealthcheckTimeout = spec.Healthcheck?.Timeout,
            HealthcheckStartPeriod = spec.Healthcheck?.StartPeriod,
            HealthcheckRetries = spec.Healthcheck?.Retries,
            Command = spec.Command?.ToList(),
            Entrypoint = spec.Entrypoint,
            ExtraHosts = spec.ExtraHosts,
            Init = spec.Init,
            User = spec.User,
            WorkingDir = spec.WorkingDir,
            GroupAdd = new[] { 2000.ToString() },
        };
    }

    /// <summary>
    /// "/srv/data", "./x", "../x" and "~/x" count as host paths; "data" or "sub/dir" do not.
    /// </summary>
    private static bool IsPath(string src) =>
        src.StartsWith('/') || src.StartsWith("./") || src.StartsWith("../") || src.StartsWith("~");
}
