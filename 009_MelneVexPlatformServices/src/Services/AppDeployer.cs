/*
 * Turns an install request into running containers for one app instance and keeps that instance
 * rebuildable afterward. DeployAppAsync validates the request, allocates a port and directories,
 * and renders a compose document, either the contract package's file verbatim or a substituted
 * legacy template. It rewrites that document's ports, networks, group and labels, commits it as
 * compose.yaml, converts it to service specs for the orchestrator and waits for readiness; it then
 * registers certificate, DNS and proxy route, writes an install-env sidecar and records the
 * catalog entry. A DeployState object records each side effect so the finally block can unwind
 * them when deployException is set. RecreateAppAsync and UpdateAppAsync reread compose.yaml,
 * refresh the env sidecar, interpolate and reinstall, while removal is delegated to AppUndeployer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MelneVex.Platform.Services.Container;
using MelneVex.Licensing.Models;
using MelneVex.Platform.Services.AppStore;
using Microsoft.Extensions.DependencyInjection;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Every public operation is keyed by instanceId, not appId: the port registration, storage
/// directories, proxy route, catalog entry and env sidecar all use it, so two instances of the same
/// app stay apart.
/// </summary>
public class AppDeployer : IAppDeployer
{
    private readonly ILogger<AppDeployer> _logger;
    private readonly SystemConfigService _configService;
    private readonly StorageService _storageService;
    private readonly LocalCaService _caService;
    private readonly DnsResponderService _dnsResponder;
    private readonly IProxyRouteService _proxyRouteService;
    /// <summary>
    /// The same runtime client is handed to the network attacher, file-ops helper, undeployer and
    /// reconciler built in the constructor, so all of them act on one engine.
    /// </summary>
    private readonly IDockerRuntimeService _docker;
    /// <summary>
    /// When null, DeployAppAsync waits on the container's runtime health state instead of the
    /// startup contract.
    /// </summary>
    private readonly StartupContractReader? _contractReader;
    private readonly IPreflightChecker _preflight;
    private readonly AppCatalogService _catalog;
    private readonly IHostAddressResolver _hostAddressResolver;
    private readonly IAppSecretCatalog? _secretCatalog;
    private readonly SharedNetworkAttacher _networkAttacher;
    private readonly IServiceScopeFactory? _scopeFactory;
    /// <summary>
    /// Required by every install, recreate and update path; when null those methods return a failed
    /// result rather than starting anything.
    /// </summary>
    private readonly IAppOrchestrator? _orchestrator;
    private readonly DockerOptions? _dockerOptions;
    /// <summary>
    /// Built in the constructor from the config service; DeployAppAsync registers the port under
    /// instanceId and rollback unregisters it by the same key.
    /// </summary>
    private readonly PortAllocator _ports;
    /// <summary>
    /// Owns container and data removal; rollback, recreate and update all reuse its
    /// RemoveProjectContainersByIdAsync.
    /// </summary>
    private readonly AppUndeployer _undeployer;
    /// <summary>
    /// Records which containers the orchestrator created for an instance, so later undeploy and
    /// recreate calls can find them.
    /// </summary>
    private readonly InstanceReconciler _reconciler;
    /// <summary>
    /// _envProvider, _perAppInfra, _packageStore and _paths are all needed by
    /// RefreshInstallEnvAsync; if any one is null, env refresh is skipped and the stored sidecar is
    /// used unchanged.
    /// </summary>
    private readonly PlatformEnvProvider? _envProvider;
    private readonly IPerAppInfraProvisioningService? _perAppInfra;
    private readonly AppPackageStore? _packageStore;
    private readonly IInstancePathResolver? _paths;
    /// <summary>
    /// Read during env refresh to overlay OIDC client credentials for contract-based packages that
    /// have SSO enabled.
    /// </summary>
    private readonly SsoSecretStore? _ssoSecretStore;
    private readonly RootFileOpsService _rootFileOps;

    /// <summary>
    /// Only the first ten parameters are required; the optional ones default to null and switch off
    /// the features that depend on them. The port allocator, file-ops helper, undeployer and
    /// reconciler are created here from the injected services instead of being resolved from the
    /// container.
    /// </summary>
    public AppDeployer(
        ILogger<AppDeployer> logger,
        SystemConfigService configService,
        StorageService storageService,
        LocalCaService caService,
        DnsResponderService dnsResponder,
        IProxyRouteService proxyRouteService,
        IDockerRuntimeService docker,
        IPreflightChecker preflight,
        AppCatalogService catalog,
        IHostAddressResolver hostAddressResolver,
        IAppSecretCatalog? secretCatalog = null,
        StartupContractReader? contractReader = null,
        IServiceScopeFactory? scopeFactory = null,
        IAppOrchestrator? orchestrator = null,
        Microsoft.Extensions.Options.IOptions<DockerOptions>? dockerOptions = null,
        PlatformEnvProvider? envProvider = null,
        IPerAppInfraProvisioningService? perAppInfra = null,
        AppPackageStore? packageStore = null,
        IInstancePathResolver? paths = null,
        SsoSecretStore? ssoSecretStore = null)
    {
        _logger = logger;
        _configService = configService;
        _storageService = storageService;
        _caService = caService;
        _dnsResponder = dnsResponder;
        _proxyRouteService = proxyRouteService;
        _docker = docker;
        _preflight = preflight;
        _catalog = catalog;
        _hostAddressResolver = hostAddressResolver;
        _secretCatalog = secretCatalog;
        _contractReader = contractReader;
        // Used after readiness to join the primary container to the shared network.
        _networkAttacher = new SharedNetworkAttacher(docker);
        _scopeFactory = scopeFactory;
        _orchestrator = orchestrator;
        _dockerOptions = dockerOptions?.Value;
        _envProvider = envProvider;
        _perAppInfra = perAppInfra;
        _packageStore = packageStore;
        _paths = paths;
        _ssoSecretStore = ssoSecretStore;
        _ports = new PortAllocator(configService);
        _rootFileOps = new RootFileOpsService(docker, logger);
        // The undeployer receives the same file-ops helper created just above, so rollback and an
        // explicit undeploy remove data through one helper.
        _undeployer = new AppUndeployer(
            logger, configService, storageService, dnsResponder, proxyRouteService,
            docker, catalog, secretCatalog, scopeFactory, dockerOptions, _rootFileOps);
        _reconciler = new InstanceReconciler(docker, scopeFactory, logger);
    }

    /// <summary>
    /// Returns a DeploymentResult for every failure except a missing instanceId. Only two kinds of
    /// failure set deployException and so trigger rollback in the finally block: an exception
    /// anywhere in the body, and an orchestrator install failure without KeepOnFailure. Validation,
    /// preflight, port, directory, compose-build, readiness and missing-orchestrator returns leave
    /// deployException null, so whatever they produced stays in place.
    /// </summary>
    public virtual async Task<DeploymentResult> DeployAppAsync(AppDeployRequest request, Action<string>? onLog = null)
    {
        var appId = request.AppId;
        var instanceId = request.InstanceId;
        // An empty id is rejected by throwing rather than by a failed result, before anything has
        // been allocated.
        if (string.IsNullOrWhiteSpace(instanceId))
        {
            throw new ArgumentException(
                "InstanceId is required. The orchestrator must always generate a unique instanceId " +
                "before calling DeployAppAsync. An empty instanceId would cause multiple instances " +
                "to share the same data dir and SSO client.",
                nameof(request));
        }
        _logger.LogInformation("Starting deployment of app: {AppId} (instance: {InstanceId})", appId, instanceId);

        // Each progress line goes to the logger and, when a callback is supplied, to the caller
        // prefixed with the local time in HH:mm:ss form.
        void Log(string msg)
        {
            _logger.LogInformation("{Msg}", msg);
            onLog?.Invoke($"[{DateTime.Now:HH:mm:ss}] {msg}");
        }

        // Filled in step by step as each side effect succeeds; RollbackOnFailureAsync reads it to
        // know what to undo.
        var state = new DeployState();
        // Set only by the outer catch and by a non-kept orchestrator failure; its presence, not
        // the returned result, decides whether rollback runs.
        Exception? deployException = null;

        try
        {
            try
            {
                // An omitted subdomain is allowed, and the domain then falls back to instanceId in
                // RegisterRoutesAsync; a supplied one must pass IsValidSubdomain.
                if (!string.IsNullOrWhiteSpace(request.Subdomain) && !IsValidSubdomain(request.Subdomain))
                {
                    return new DeploymentResult
                    {
                        Success = false,
                        Error = "Invalid subdomain format. Must be 2-63 characters, lowercase alphanumeric and hyphens only, no leading/trailing hyphens."
                    };
                }

                Log("Running preflight checks...");
                // Preflight sees the raw template plus the names of the caller's variables. Only
                // issues marked critical stop the deploy, and nothing has been allocated at this
                // point.
                var preflightReport = await _preflight.CheckAsync(
                    request.ComposeTemplate,
                    null,
                    request.Variables?.Keys.ToList());
                if (preflightReport.HasCritical)
                {
                    // Issues are joined into one string and split back so each is logged as its
                    // own line, while the returned error carries the report's own human-readable
                    // form.
                    var preflightIssues = string.Join("\n", preflightReport.Issues.Select(i =>
                        $"  [{i.Severity}] {i.Code}: {i.Description}"));
                    Log("PREFLIGHT FAILED:");
                    foreach (var line in preflightIssues.Split('\n'))
                        Log(line);
                    return new DeploymentResult
                    {
                        Success = false,
                        Error = "Preflight check failed. Fix the issues below and try again:\n\n" + preflightReport.ToHumanReadable()
                    };
                }
                Log("Preflight passed");

                Log("Allocating port...");
                // A negative value means the allocator found no free port. The port is registered
                // under instanceId before state records it, so rollback only unregisters after a
                // successful registration.
                var port = await _ports.GetNextAvailablePortAsync();
                if (port < 0)
                {
                    return new DeploymentResult { Success = false, Error = "No available ports" };
                }
                await _ports.RegisterAppPortAsync(instanceId, port);
                state.PortAllocated = true;
                state.AllocatedPort = port;
                Log($"Port {port} allocated");

                // A failure here returns directly without setting deployException.
                try
                {
                    await _storageService.EnsureAppDirectoryStructureAsync(instanceId);
                    state.DirectoriesCreated = true;
                    Log("Directory structure created");
                }
                catch (Exception dirEx)
                {
                    _logger.LogError(dirEx, "Failed to create directory structure for {AppId}", appId);
                    return new DeploymentResult
                    {
                        Success = false,
                        Error = $"Directory creation failed: {dirEx.Message}"
                    };
                }

                // Both shared networks are ensured on every deploy. CreateNetworkAsync reports
                // whether it created the network or found it present, and any error is only logged
                // so the deploy continues.
                try
                {
                    bool created = await _docker.CreateNetworkAsync("melnevex");
                    Log(created ? "Network melnevex created" : "Network melnevex already present");
                }
                catch (Exception netEx)
                {
                    _logger.LogWarning(netEx, "Failed to ensure shared network for {AppId}", appId);
                }

                try
                {
                    bool created = await _docker.CreateNetworkAsync("melnevex_private_lan");
                    Log(created ? "Network melnevex_private_lan created" : "Network melnevex_private_lan already present");
                }
                catch (Exception netEx)
                {
                    _logger.LogWarning(netEx, "Failed to ensure {Network} for {AppId}", "melnevex_private_lan", appId);
                }

                // These paths and settings are computed once and reused by the compose build, the
                // spec conversion, route registration and the catalog entry.
                string appDataDir = await _storageService.GetAppDataDirAsync(instanceId);
                string appDataDirLabel = appDataDir;
                string appComposeDir = await _storageService.GetAppComposeDirAsync(instanceId);
                string lanDomain = await _configService.GetBaseLanDomain();
                string defaultStorageRoot = await _configService.GetDefaultStorageRoot();
                // When no VolumeSuffix setting comes back, the suffix defaults to "z"; only the
                // legacy template path uses it, as VOLUME_SUFFIX.
                string volumeSuffix = _configService.GetAsync("VolumeSuffix") ?? "z";

                string renderedCompose;
                // Contract packages use the package's compose file as-is and write a .env next to
                // compose.yaml; legacy packages get {{...}} placeholder substitution. Both return
                // a ComposeBuildResult, whose failure becomes a plain failed result here.
                if (request.IsContractBased)
                {
                    var contractCompose = await BuildContractComposeAsync(
                        request, appComposeDir, Log, state);
                    if (!contractCompose.Ok)
                    {
                        return new DeploymentResult
                        {
                            Success = false,
                            Error = contractCompose.Error ?? "contract compose build failed"
                        };
                    }
                    renderedCompose = contractCompose.Compose!;
                }
                else
                {
                    var legacyCompose = await BuildLegacyCompose(
                        request, appId, appDataDir, lanDomain, port, volumeSuffix);
                    if (!legacyCompose.Ok)
                    {
                        return new DeploymentResult
                        {
                            Success = false,
                            Error = legacyCompose.Error ?? "legacy compose build failed"
                        };
                    }
                    renderedCompose = legacyCompose.Compose!;
                }

                // The rewrite chain runs in a fixed order: add the private network if absent, turn
                // literal host:container binds into {{HOST_PORT}} form, add a loopback port
                // mapping to services lacking ports, add the service group, then replace every
                // {{HOST_PORT}} with the allocated port. Example with port 18080: a ports entry
                // "8080:80" becomes {{HOST_PORT}}:80 and then 18080:80.
                renderedCompose = InjectSharedNetwork(renderedCompose);
                // Rewrite literal host:container port
                // bindings to the templated form ({{HOST_PORT}}:...) so every
                // host bind uses the allocated port.
                renderedCompose = RewriteLiteralHostPorts(renderedCompose);
                renderedCompose = InjectHostPortMapping(renderedCompose, port);
                // GID 2000 is the melnevex service group from the OS layer.
                // The app OS user must be a member of this group to write to
                // the shared storage volume.
                renderedCompose = InjectFsGroup(renderedCompose, MelneVexFsGroup.Id);
                // This replace must follow both port rewrites, because RewriteLiteralHostPorts
                // introduces {{HOST_PORT}} tokens that only get their number here.
                renderedCompose = renderedCompose.Replace("{{HOST_PORT}}", port.ToString());

                // Stamp melnevex.* labels on the main service so the
                // container itself is self-describing. This removes any
                // query-time dependency on PortAllocator for k8s-style
                // reconcilers — the labels are the source of truth.
                var innerVersion = request.Variables?.GetValueOrDefault("VERSION")
                                   ?? request.Variables?.GetValueOrDefault("version")
                                   ?? "";
                // Version and display name are each looked up under several key spellings in turn;
                // the version falls back to an empty string and the display name to appId.
                var displayName = request.Variables?.GetValueOrDefault("DISPLAY_NAME")
                                  ?? request.Variables?.GetValueOrDefault("displayName")
                                  ?? request.Variables?.GetValueOrDefault("DisplayName")
                                  ?? appId;
                // The host port is passed as the fallback, so when no ASP.NET port variable
                // appears in the compose the internal port label equals the allocated host port.
                var internalPort = ExtractInternalPort(renderedCompose, port);
                renderedCompose = ComposeYamlEditor.InjectMelneVexLabels(
                    renderedCompose,
                    appId: appId,
                    instanceId: instanceId,
                    subdomain: request.Subdomain ?? "",
                    baseDomain: lanDomain,
                    version: innerVersion,
                    displayName: displayName,
                    hostPort: port,
                    internalPort: internalPort);

                var finalComposePath = Path.Combine(appComposeDir, "compose.yaml");
                // The staging name carries a GUID in 32-hex-digit form, so two deploys writing
                // into the same directory use different staging files.
                var stagingComposePath = finalComposePath + $".staging-{Guid.NewGuid():N}";

                // Write to staging first. Only once an orchestrator is
                // configured do we commit finalComposePath. This makes
                // compose.yaml the single source of truth for later recreation.
                await File.WriteAllTextAsync(stagingComposePath, renderedCompose);
                state.StagingComposePath = stagingComposePath;
                state.FinalComposePath = finalComposePath;
                Log("compose.yaml staged");

                // Without an orchestrator the deploy stops here and hands back the rendered
                // compose for inspection; compose.yaml is not replaced.
                if (_orchestrator == null)
                {
                    return new DeploymentResult
                    {
                        Success = false,
                        Error = "The direct deploy orchestrator is not configured. " +
                                "Compose-based deployment is no longer supported.",
                        RenderedCompose = renderedCompose
                    };
                }

                // overwrite: true replaces any compose.yaml left by an earlier install of the same
                // instance. Clearing StagingComposePath right after keeps rollback from looking
                // for a file that no longer exists under that name.
                File.Move(stagingComposePath, finalComposePath, overwrite: true);
                state.StagingComposePath = null;
                state.ComposeWritten = true;
                Log("compose.yaml committed (direct mode)");

                // Resolve ${VAR} references from the request's env
                // values, guarded against platform host values listed in the
                // storage root's .env, so the direct orchestrator gets the
                // env block, network stanza and sidecars in one pass.
                var composeHostEnvPath = Path.Combine(await _configService.GetDefaultStorageRoot(), ".env");
                // The storage root's .env path is handed to PlatformHostEnvGuard, which decides
                // which names must not be resolved from this process's environment.
                string? hostEnvFilePath = composeHostEnvPath;
                // Lookup order: the request's EnvValues first, then null for guarded platform host
                // names, then the process environment.
                Func<string, string?> lookup = name => ResolveContractVar(name, request.EnvValues, hostEnvFilePath);

                // Only the copy given to the spec converter is interpolated. compose.yaml on disk
                // keeps its ${VAR} references, so recreate and update can resolve them again later
                // from the sidecar.
                var interpolatedCompose = ComposeEnvInterpolator.Interpolate(renderedCompose, lookup);
                // The spec input carries the per-app network name derived from instanceId and asks
                // for the main service to join the shared network as well.
                var specs = ComposeToServiceSpecs.Convert(new ComposeToSpecsInput
                {
                    RenderedCompose = interpolatedCompose,
                    InstanceId = instanceId,
                    AppId = appId,
                    Subdomain = request.Subdomain,
                    BaseDomain = _configService.GetConfig().BaseLanDomain,
                    PerAppNetwork = PerAppNetworkManager.NetworkName(instanceId),
                    AttachMainToSharedNetwork = true,
                    DataPath = appDataDirLabel,
                    InfraNeeds = request.InfraNeeds,
                });
                // Platform-known env keys that the compose did not declare are added to the main
                // service only; install passes request.EnvValues, whereas recreate passes the
                // refreshed sidecar env.
                MergePlatformEnvIntoSpecs(specs.Services, specs.MainService, request.EnvValues, msg => onLog?.Invoke(msg), "[install]");

                // The install is not cancellable from here; keepOnFailure is forwarded from the
                // request, and the branch below treats it as leaving created containers in place.
                var direct = await _orchestrator.InstallAsync(
                    instanceId, specs,
                    onLog: msg => onLog?.Invoke(msg),
                    ct: CancellationToken.None,
                    keepOnFailure: request.KeepOnFailure);

                if (!direct.Success)
                {
                    _logger.LogError("Direct install failed for {AppId}: {Error}", appId, direct.Error);

                    // Kept failures return without setting deployException, so no rollback runs
                    // and the port, directories, compose.yaml and containers all survive for
                    // inspection.
                    if (request.KeepOnFailure)
                    {
                        // Record the orchestrator's created containers so
                        // Undeploy/Recreate can find them when knownContainerId is
                        // missing from the declarative record.
                        try
                        {
                            await _reconciler.RecordInstanceContainersAsync(instanceId, appId);
                        }
                        catch (Exception recordEx)
                        {
                            _logger.LogWarning(recordEx, "Failed to record kept containers for {InstanceId}; rollback will rely on knownContainerId", instanceId);
                        }

                        // Reassociate logs to the actual failed container (last created),
                        // not the primary service that may not exist yet.
                        var keptContainerName = direct.CreatedContainerIds.Count > 0
                            ? direct.CreatedContainerIds[direct.CreatedContainerIds.Count - 1]
                            : null;

                        onLog?.Invoke($"[deploy] keep-on-failure (direct): leaving {direct.CreatedContainerIds.Count} container(s) for {instanceId} in place");
                        return new DeploymentResult
                        {
                            Success = false,
                            Error = direct.Error ?? "direct install failed",
                            RenderedCompose = renderedCompose,
                            KeepResources = true,
                            KeptContainerName = keptContainerName,
                            PrimaryContainerName = keptContainerName
                        };
                    }

                    // Setting deployException triggers the rollback below;
                    // the failed result is still returned to the caller.
                    deployException = new InvalidOperationException(direct.Error ?? "direct install failed");
                    // The finally block still runs after this return and sees deployException, so
                    // rollback completes before the caller receives this result.
                    return new DeploymentResult
                    {
                        Success = false,
                        Error = direct.Error ?? "direct install failed",
                        RenderedCompose = renderedCompose
                    };
                }

                // From here on, a rollback also removes the started containers.
                state.ContainersStarted = true;
                Log("Containers started (direct)");

                // The primary name comes from the first service declaring container_name, or is
                // the name the orchestrator gave the main service; the flag records which, and
                // both end up on the result.
                var (primaryContainerName, primaryContainerNameResolvedFromCompose) = ExtractPrimaryContainerName(renderedCompose, appId, request.EnvValues);
                if (!primaryContainerNameResolvedFromCompose && specs.Services.FirstOrDefault(s => s.ServiceName == specs.MainService) is { } main)
                    primaryContainerName = main.ContainerName;

                // Readiness uses the startup contract when a reader is injected and the runtime
                // health state otherwise; both allow the container 120 seconds.
                if (_contractReader != null)
                {
                    Log($"Waiting for {primaryContainerName} to become ready (MelneVex Startup Contract)...");
                    var (contractReady, _contractResult) = await WaitForStartupContractReadyAsync(
                        primaryContainerName, TimeSpan.FromSeconds(120), _contractReader,
                        msg => onLog?.Invoke(msg));
                    if (!contractReady)
                    {
                        var reason = _contractResult?.GetUserFacingReason() ?? "app did not become ready within 120s";
                        Log($"[contract] {primaryContainerName} not ready: {reason}");
                        onLog?.Invoke($"[contract-fail] {primaryContainerName}: {reason}");
                        // An empty snippet is read as a missing container, so the error lists the
                        // melnevex-* containers that do exist instead of log lines.
                        var logsSnippet = await TryFetchLogsSnippetAsync(primaryContainerName, tailLines: 40);
                        string failMessage;
                        if (string.IsNullOrEmpty(logsSnippet))
                        {
                            failMessage = await BuildContainerNotFoundErrorAsync(primaryContainerName, reason, CancellationToken.None);
                        }
                        else
                        {
                            failMessage = $"App did not become ready: {reason}\n\n--- last 40 lines of {primaryContainerName} ---\n{logsSnippet}";
                        }
                        // On contract failure the routes are still registered, and the route
                        // result is reused with Success forced to false. deployException stays
                        // null, so nothing is rolled back and the domain keeps pointing at the
                        // instance.
                        var contractDeployResult = await RegisterRoutesAsync(instanceId, request.Subdomain, port, lanDomain, appDataDirLabel, appComposeDir);
                        state.RoutesRegistered = true;
                        contractDeployResult.Success = false;
                        contractDeployResult.Error = failMessage;
                        contractDeployResult.PrimaryContainerName = primaryContainerName;
                        return contractDeployResult;
                    }
                    Log($"App {primaryContainerName} is ready (contract signal)");
                }
                else
                {
                    Log($"Waiting for {primaryContainerName} to become healthy...");
                    var isHealthy = await WaitForHealthyAsync(primaryContainerName, TimeSpan.FromSeconds(120), msg => onLog?.Invoke(msg));
                    // A health timeout returns with containers, port and compose.yaml left in
                    // place, and unlike the contract path it registers no route.
                    if (!isHealthy)
                    {
                        Log($"[failure] {primaryContainerName} did not become healthy within 120s; aborting install");
                        var logsSnippet = await TryFetchLogsSnippetAsync(primaryContainerName, tailLines: 40);
                        onLog?.Invoke($"[health-fail] {primaryContainerName}: timeout waiting for healthy");
                        if (!string.IsNullOrEmpty(logsSnippet))
                        {
                            onLog?.Invoke($"--- last 40 lines of {primaryContainerName} ---");
                            foreach (var line in logsSnippet.Split('\n'))
                                onLog?.Invoke(line);
                            onLog?.Invoke("--- end container logs ---");
                        }
                        // The error always begins with the same timeout sentence; the log tail is
                        // appended only when one could be read.
                        var error = string.IsNullOrEmpty(logsSnippet)
                            ? $"timeout waiting for healthy: {primaryContainerName} did not become healthy within 120s"
                            : $"timeout waiting for healthy: {primaryContainerName} did not become healthy within 120s\n\n--- last 40 lines of {primaryContainerName} ---\n{logsSnippet}";
                        return new DeploymentResult
                        {
                            Success = false,
                            Error = error,
                            RenderedCompose = renderedCompose,
                            PrimaryContainerName = primaryContainerName
                        };
                    }
                    Log($"App {primaryContainerName} is healthy");
                }

                try
                {
                    // Attachment problems never fail the deploy: a false return and an exception
                    // are both only logged.
                    var attached = await _networkAttacher.AttachContainerToSharedNetworkAsync(instanceId, primaryContainerName);
                    if (!attached)
                    {
                        _logger.LogWarning("Container {AppId} was not attached to {Network}; app will run without shared network", appId, "melnevex");
                    }
                    else
                    {
                        Log("Attached to shared network");
                    }
                }
                catch (Exception attachEx)
                {
                    _logger.LogWarning(attachEx, "Failed to attach container {AppId} to shared network", appId);
                }

                // RegisterRoutesAsync always returns Success = true, so this becomes the success
                // result once the extra fields below are filled in.
                var deployResult = await RegisterRoutesAsync(instanceId, request.Subdomain, port, lanDomain, appDataDirLabel, appComposeDir);
                state.RoutesRegistered = true;
                // Preserve preflight warnings from the orchestrator so
                // callers (recreate path, install endpoints, deploy logs)
                // can surface the same diagnostic the operator just saw
                // in the install-started message.
                deployResult.VolumeOwnershipWarnings = direct.VolumeOwnershipWarnings;

                // Write install-env sidecar so a later Recreate can
                // re-build the exact per-service env dict without having to
                // remember which process env vars the original install used.
                // Without this, recreate falls through to
                // Environment.GetEnvironmentVariable (which for Melnevex.Website
                // returns "" inside the container) and every ${MELNEVEX_OIDC_*}
                // / ${PG_*} reference in compose resolves to "".
                TryWriteInstallEnvSidecar(instanceId, request.EnvValues, request.Variables);

                // Persist the catalog entry last so the reconciler
                // sees this app as installed only once every side effect has
                // landed.
                try
                {
                    // The catalog entry stores the domain, port, directories and infra needs that
                    // recreate, update and GetDeployedAppsAsync later read back; a write failure
                    // is logged and the deploy still reports success.
                    await _catalog.AddOrUpdateDeployedAsync(new AppCatalogEntry
                    {
                        InstanceId = instanceId,
                        AppId = appId,
                        Domain = deployResult.Domain,
                        Port = port,
                        ComposeDir = appComposeDir,
                        DataDir = appDataDirLabel,
                        InfraNeeds = request.InfraNeeds?.ToList(),
                    });
                }
                catch (Exception catEx)
                {
                    _logger.LogError(catEx, "Failed to write catalog entry for {AppId}; reconciler will recover", appId);
                }

                // Record which container names the orchestrator
                // created for this install so the reconciler can find them
                // on later Undeploy/Recreate calls even if the declarative
                // InstanceRecord hasn't been reconciled yet. Non-fatal if
                // the write fails — rollback still has knownContainerId to
                // fall back on.
                try
                {
                    // Runs after the catalog write; like that step, a failure here is only logged.
                    await _reconciler.RecordInstanceContainersAsync(instanceId, appId);
                }
                catch (Exception recordEx)
                {
                    _logger.LogWarning(recordEx, "Failed to record container registry for {AppId} instance {InstanceId}", appId, instanceId);
                }

                deployResult.PrimaryContainerName = primaryContainerName;
                deployResult.PrimaryContainerNameResolvedFromCompose = primaryContainerNameResolvedFromCompose;
                deployResult.RenderedCompose = renderedCompose;
                deployResult.InstanceId = instanceId;
                _logger.LogInformation("App {AppId} (instance {InstanceId}) deployed at {Domain}:{Port}", appId, instanceId, deployResult.Domain, port);

                // Audit writes are skipped entirely when no scope factory was injected.
                await AuditAsync("app.deployed", "app-instance", instanceId, $"appId={appId}; domain={deployResult.Domain}; port={port}; container={primaryContainerName}");

                return deployResult;
            }
            catch (Exception ex)
            {
                // Any exception lands here, including ones from the compose builders, the
                // orchestrator call or the file move; it is audited and marks the deploy for
                // rollback.
                _logger.LogError(ex, "Failed to deploy app: {AppId}", appId);
                deployException = ex;
                await AuditAsync("app.deploy.failed", "app-instance", instanceId, $"appId={appId}; error={ex.Message}");
                return new DeploymentResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }
        finally
        {
            // Runs after either return path above; rollback catches each step's errors itself, so
            // the result already chosen is what the caller gets.
            if (deployException != null)
            {
                await RollbackOnFailureAsync(instanceId, state);
            }
        }
    }

    /// <summary>
    /// Polls a container's HEALTHCHECK via Docker until it reports "healthy" or
    /// the timeout expires. Used as a fallback before the MelneVex Startup
    /// Contract migration is complete on every app — the legacy signal that
    /// lets the manager mark a deploy as "ready" is whatever HEALTHCHECK the
    /// image bakes in (typically `curl http://127.0.0.1:PORT/health`). When
    /// that fails within the timeout we report a failed install instead of
    /// declaring success on a container that never became useful.
    ///
    /// Returns true once Docker reports "healthy". Returns false if:
    ///   - the container never appears,
    ///   - the container exits before becoming healthy,
    ///   - Docker reports "unhealthy", or
    ///   - the timeout expires.
    /// </summary>
    private async Task<bool> WaitForHealthyAsync(string containerName, TimeSpan timeout, Action<string>? onLog)
    {
        // Example: a 120-second timeout with 2-second sleeps allows about sixty inspections, fewer
        // when each inspect call itself takes time.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var info = await _docker.InspectContainerAsync(containerName);
            // A missing container fails on the first poll; there is no grace period for a
            // container that has not been created yet.
            if (info == null)
            {
                onLog?.Invoke($"[health] container {containerName} not found");
                return false;
            }
            // Exit states are checked before health, so a stopped container fails even if its last
            // health record was healthy.
            if (string.Equals(info.State, "exited", StringComparison.OrdinalIgnoreCase)
                || string.Equals(info.State, "dead", StringComparison.OrdinalIgnoreCase))
            {
                onLog?.Invoke($"[health] container {containerName} {info.State} (exit {info.ExitCode}); aborting wait");
                return false;
            }
            if (string.Equals(info.HealthStatus, "healthy", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(info.HealthStatus, "unhealthy", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (string.IsNullOrEmpty(info.HealthStatus)
                && string.Equals(info.State, "running", StringComparison.OrdinalIgnoreCase))
            {
                // No HEALTHCHECK defined: fall back to "running" as a weak
                // readiness signal. Most MelneVex images ship one; consumer
                // images that don't still get a usable answer rather than
                // hanging for the full timeout.
                return true;
            }
            // Docker's healthcheck default interval is 30s. Faster-polling at
            // 2s gets us progress reports while the app is still coming up.
            await Task.Delay(TimeSpan.FromSeconds(2));
        }
        // Reached only when the deadline passes while the container is still starting without a
        // conclusive health status.
        return false;
    }

    /// <summary>
    /// Polls a container via the MelneVex Startup Contract until it transitions
    /// to Ready, Failed, or the timeout expires. Apps that have not yet
    /// adopted the contract keep working through the legacy HEALTHCHECK
    /// path — the waiter returns success if Docker's native health state
    /// says healthy/running and the contract is not yet implemented.
    /// </summary>
    private async Task<(bool Ready, ContractReadResult? Result)> WaitForStartupContractReadyAsync(
        string containerName,
        TimeSpan timeout,
        StartupContractReader reader,
        Action<string>? onProgress)
    {
        // Each round asks the contract first and the runtime second; Ready and Failed verdicts end
        // the wait at once, whatever the runtime reports.
        var deadline = DateTime.UtcNow + timeout;
        ContractReadResult? last = null;
        while (DateTime.UtcNow < deadline)
        {
            var contract = await reader.ReadAsync(containerName);
            last = contract;

            if (contract.Verdict == ContractVerdict.Ready)
            {
                onProgress?.Invoke(
                    $"[contract] {containerName} ready (version={contract.StatusFile?.Version ?? "?"}, " +
                    $"elapsed={contract.StatusFile?.ElapsedSeconds:F1}s)");
                return (true, contract);
            }
            if (contract.Verdict == ContractVerdict.Failed)
            {
                onProgress?.Invoke($"[contract] {containerName} FAILED: {contract.GetUserFacingReason()}");
                return (false, contract);
            }

            // A running container that is healthy, or has no healthcheck at all, ends the wait as
            // ready even while the contract verdict is still pending, so images without the
            // contract pass on the first round they are running.
            var info = await _docker.InspectContainerAsync(containerName);
            if (info != null &&
                string.Equals(info.State, "running", StringComparison.OrdinalIgnoreCase) &&
                (string.Equals(info.HealthStatus, "healthy", StringComparison.OrdinalIgnoreCase) ||
                 string.IsNullOrEmpty(info.HealthStatus)))
            {
                onProgress?.Invoke($"[contract] {containerName} healthy per Docker healthcheck — marked ready");
                return (true, contract);
            }

            onProgress?.Invoke($"[contract] {containerName} verdict={contract.Verdict} " +
                               $"(contract_implemented={contract.ContractImplemented})");
            await Task.Delay(TimeSpan.FromSeconds(2));
        }

        {
            // One last runtime check after the deadline gives a container that turned healthy
            // during the final sleep a chance to pass; the returned result is the last contract
            // read.
            var info = await _docker.InspectContainerAsync(containerName);
            if (info != null &&
                string.Equals(info.State, "running", StringComparison.OrdinalIgnoreCase) &&
                (string.Equals(info.HealthStatus, "healthy", StringComparison.OrdinalIgnoreCase) ||
                 string.IsNullOrEmpty(info.HealthStatus)))
            {
                onProgress?.Invoke($"[contract] {containerName} timeout but Docker healthcheck says healthy");
                return (true, last);
            }
        }
        onProgress?.Invoke($"[contract] {containerName} timed out after {timeout.TotalSeconds:F0}s " +
                           $"(verdict={last?.Verdict.ToString() ?? "Unknown"}, " +
                           $"reason={last?.GetUserFacingReason() ?? "unknown"})");
        // On timeout the result is false plus the last contract read, which DeployAppAsync uses
        // for the user-facing reason; last is null only if the loop never ran.
        return (false, last);
    }

    /// <summary>
    /// Best-effort tail of a container's recent logs for inline failure
    /// reporting in the deploy endpoint's error string. Returns empty on
    /// any error so the caller's failure path stays predictable.
    /// </summary>
    private async Task<string> TryFetchLogsSnippetAsync(string containerName, int tailLines, CancellationToken ct = default)
    {
        try
        {
            // Cancellation and runtime errors are caught below like any other failure and become
            // an empty string.
            var logs = await _docker.GetContainerLogsAsync(containerName, tailLines, ct);
            if (string.IsNullOrWhiteSpace(logs))
            {
                return string.Empty;
            }
            // The runtime's "not found" marker is not a useful snippet; the
            // caller replaces it with an actionable multi-line diagnostic,
            // so return empty here.
            if (logs.StartsWith("[container ", StringComparison.Ordinal) &&
                logs.EndsWith(" not found]", StringComparison.Ordinal))
            {
                return string.Empty;
            }

            // Example: "web-1  | listening\r" becomes "listening"; blank lines are dropped after
            // the prefix is removed.
            var lines = logs.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.TrimEnd('\r'))
                .Select(StripComposeLinePrefix)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .ToList();
            return string.Join('\n', lines);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to fetch logs snippet for {Container}", containerName);
            return string.Empty;
        }
    }

    /// <summary>
    /// Lists every container whose name starts with melnevex- for diagnostic
    /// purposes. Returns an indented bullet-list (one per container) for
    /// inclusion in error messages, or an empty string if none exist.
    /// Best-effort; returns empty on any error.
    /// </summary>
    internal async Task<string> ListMelnevexContainersAsync(CancellationToken ct = default)
    {
        try
        {
            // The second argument filters on the melnevex- name prefix; the other arguments are
            // passed through as given.
            var containers = await _docker.ListContainersAsync(null, "melnevex-", true, ct);
            if (containers.Count == 0)
            {
                return "";
            }
            // Runtime names may carry a leading slash, which is stripped; empty names are dropped
            // and the rest sorted case-insensitively, so repeated calls give the same order.
            // Example output line: "  - melnevex-app-wiki".
            var names = containers
                .Select(c => (c.Name?.TrimStart('/') ?? "").Trim())
                .Where(n => n.Length > 0)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return string.Join('\n', names.Select(n => $"  - {n}"));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to list melnevex containers for diagnostic");
            return "";
        }
    }

    /// <summary>
    /// Builds a deterministic, multi-line diagnostic for the "container not
    /// found" failure mode. Enumerates every melnevex-* container on the host
    /// so the admin sees the mismatch between the engine's view and what the
    /// health handler queried — usually the result of a package whose
    /// compose.yaml hardcodes a different container_name than the
    /// extractor's default.
    /// </summary>
    internal async Task<string> BuildContainerNotFoundErrorAsync(string primaryContainer, string reason, CancellationToken ct = default)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"App did not become ready: {reason}");
        sb.AppendLine();
        sb.AppendLine($"Container \"{primaryContainer}\" was not found in Docker.");
        sb.AppendLine("The app package may have set a different `container_name:` in its compose template (e.g. `melnevex-{subdomain}` instead of `melnevex-app-{appId}`).");

        // The wording depends only on whether any melnevex-* container was listed; listing errors
        // also produce the no-containers wording, because the lister returns empty then.
        var actual = await ListMelnevexContainersAsync(ct);
        if (!string.IsNullOrEmpty(actual))
        {
            sb.AppendLine();
            sb.AppendLine("The following melnevex-* containers exist on this host:");
            sb.AppendLine(actual);
            sb.AppendLine();
            sb.AppendLine("Open the app's Doctor page (or navigate to /admin/apps) and use the actual container name to see the real crash trace.");
        }
        else
        {
            sb.AppendLine();
            sb.AppendLine("No melnevex-* containers exist on this host — the deploy may have failed before any container was created. Check the full deploy log for the actual docker error.");
        }
        // TrimEnd drops the newline left by the last AppendLine, so the text embeds cleanly in the
        // result's Error.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Cuts at the first " | " found after position 0; a line without one, or one starting with it,
    /// is returned unchanged.
    /// </summary>
    private static string StripComposeLinePrefix(string line)
    {
        // Compose log lines start with "<service-name>  | "
        var pipeIdx = line.IndexOf(" | ", StringComparison.Ordinal);
        if (pipeIdx > 0)
        {
            return line.Substring(pipeIdx + 3);
        }
        return line;
    }

    /// <summary>
    /// Tracks side effects produced during DeployAppAsync so a failure can
    /// unwind every resource. Each flag is set immediately after the
    /// corresponding operation succeeds; the rollback drops whatever was
    /// actually produced and leaves partial state untouched if not.
    /// </summary>
    private sealed class DeployState
    {
        public bool PortAllocated;
        public int AllocatedPort;

        public bool DirectoriesCreated;

        public bool ComposeWritten;
        public string? FinalComposePath;
        public string? StagingComposePath;

        /// <summary>
        /// Set by BuildContractComposeAsync after the contract .env is written; legacy deploys
        /// leave it null.
        /// </summary>
        public string? EnvFilePath;

        public bool ContainersStarted;

        public bool RoutesRegistered;

        /// <summary>
        /// Any flag or non-empty path counts; with none set, rollback returns before touching even
        /// the catalog.
        /// </summary>
        public bool HasAnySideEffect =>
            PortAllocated ||
            DirectoriesCreated ||
            ComposeWritten ||
            ContainersStarted ||
            RoutesRegistered ||
            !string.IsNullOrEmpty(StagingComposePath) ||
            !string.IsNullOrEmpty(EnvFilePath);
    }

    /// <summary>
    /// Extracts the primary service's <c>container_name:</c> value from the
    /// rendered compose YAML. Returns a tuple: the resolved container name
    /// (defaulted as <c>melnevex-app-{appId}</c> when none is declared) and
    /// whether the name came from an explicit compose declaration.
    ///
    /// Compose <c>${VAR}</c> references in the container name are resolved
    /// from the provided <paramref name="envValues"/> dictionary.
    ///
    /// Every service declared in the compose file is checked, and the first
    /// non-empty <c>container_name:</c> is returned regardless of the service
    /// key; the platform convention is used only when no container_name is
    /// declared anywhere.
    /// </summary>
    internal static (string Name, bool FromCompose) ExtractPrimaryContainerName(
        string renderedComposeYaml,
        string appId,
        IReadOnlyDictionary<string, string>? envValues = null)
    {
        // Default name when nothing usable is declared; for example appId wiki gives
        // melnevex-app-wiki.
        var fallback = $"melnevex-app-{appId}";
        if (string.IsNullOrWhiteSpace(renderedComposeYaml))
            return (fallback, false);

        try
        {
            // Parse errors are swallowed by the catch below and yield the default name, so a
            // malformed compose never throws from here.
            var parsed = ComposeYamlEditor.Deserialize(renderedComposeYaml);
            if (!parsed.TryGetValue("services", out var servicesObj)
                || servicesObj is not Dictionary<object, object?> services
                || services.Count == 0)
            {
                return (fallback, false);
            }

            // Walk every service in the compose file looking for an explicit
            // container_name: value.
            foreach (var kvp in services)
            {
                // Services whose value is not a mapping, or whose container_name is missing, not a
                // string or blank, are skipped; the first hit in the parsed dictionary's order
                // wins.
                if (kvp.Value is not Dictionary<object, object?> svc)
                    continue;
                if (!svc.TryGetValue("container_name", out var nameObj)
                    || nameObj is not string nameStr
                    || string.IsNullOrWhiteSpace(nameStr))
                    continue;

                var containerName = nameStr;

                // Resolve compose ${VAR} patterns in the container name from
                // the provided environment dictionary.
                if (envValues is not null && containerName.Contains("${"))
                {
                    // Example: container_name melnevex-${SLUG} with SLUG=docs in envValues becomes
                    // melnevex-docs; unknown variables stay literal.
                    containerName = ResolveEnvReferences(containerName, envValues);
                }

                return (containerName, true);
            }
        }
        catch (Exception)
        {
            // Fall through to default
        }
        return (fallback, false);
    }

    /// <summary>
    /// Resolves a single contract env-var name to a concrete value. Caller
    /// envValues take precedence (per-request overrides); names that
    /// <see cref="PlatformHostEnvGuard"/> flags as platform host values
    /// resolve to null; everything else falls back to the process env.
    /// </summary>
    internal static string? ResolveContractVar(
        string name,
        IReadOnlyDictionary<string, string>? envValues,
        string? hostEnvFilePath)
    {
        // A key present with a null value does not count as a hit and falls through to the guard
        // and the process environment.
        if (envValues != null && envValues.TryGetValue(name, out var v) && v != null)
        {
            return v;
        }
        // Names the guard flags resolve to null instead of being read from this process's
        // environment.
        if (PlatformHostEnvGuard.IsPlatformHostValue(name, hostEnvFilePath))
        {
            return null;
        }
        return Environment.GetEnvironmentVariable(name);
    }

    /// <summary>
    /// Resolves compose <c>${VAR}</c> references in the input string
    /// using the provided env-values dictionary. Unmatched references are
    /// left as-is so the substitution is best-effort — the caller decides
    /// whether to treat unresolved names as fatal.
    /// </summary>
    private static string ResolveEnvReferences(string input, IReadOnlyDictionary<string, string> envValues)
    {
        // The capture runs up to the first closing brace, so ${NAME:-x} looks up the key "NAME:-x"
        // and stays as written unless that exact key exists.
        return Regex.Replace(input, @"\$\{([^}]+)\}", match =>
        {
            var varName = match.Groups[1].Value;
            if (envValues.TryGetValue(varName, out var value))
            {
                return value;
            }
            return match.Value;
        });
    }

    /// <summary>
    /// Unwinds any side effects recorded on <paramref name="state"/> in
    /// this order: catalog entry → routes → containers → compose →
    /// staging compose → .env → dirs → ports. Each step is wrapped in a
    /// try/catch so a failure to clean up one resource doesn't prevent the
    /// others from being attempted.
    /// </summary>
    private async Task RollbackOnFailureAsync(string instanceId, DeployState state)
    {
        // Nothing recorded means nothing to undo, and the catalog removal below is skipped as
        // well.
        if (!state.HasAnySideEffect)
        {
            return;
        }

        _logger.LogWarning("Rolling back partial deploy for {InstanceId}", instanceId);

        try
        {
            // DeployState has no flag for the catalog entry, so removal is attempted whenever any
            // side effect exists.
            await _catalog.RemoveAsync(instanceId);
            _logger.LogInformation("Rollback: removed catalog entry for {InstanceId}", instanceId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Rollback: failed to remove catalog entry for {InstanceId}", instanceId);
        }

        if (state.RoutesRegistered)
        {
            try
            {
                _proxyRouteService.RemoveAppRoute(instanceId);
                _logger.LogInformation("Rollback: removed proxy route for {InstanceId}", instanceId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Rollback: failed to remove proxy route for {InstanceId}", instanceId);
            }
        }

        if (state.ContainersStarted)
        {
            try
            {
                // Containers are found by instanceId alone, with no known container id.
                await _undeployer.RemoveProjectContainersByIdAsync(instanceId, null);
                _logger.LogInformation("Rollback: removed containers for {InstanceId}", instanceId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Rollback: failed to remove containers for {InstanceId}", instanceId);
            }
        }

        // Deletion is guarded by an existence check, so a file that is already gone is not an
        // error.
        if (state.ComposeWritten && !string.IsNullOrEmpty(state.FinalComposePath))
        {
            try
            {
                if (File.Exists(state.FinalComposePath))
                {
                    File.Delete(state.FinalComposePath);
                    _logger.LogInformation("Rollback: deleted compose.yaml for {InstanceId}", instanceId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Rollback: failed to delete compose.yaml for {InstanceId}", instanceId);
            }
        }

        if (!string.IsNullOrEmpty(state.StagingComposePath))
        {
            try
            {
                if (File.Exists(state.StagingComposePath))
                {
                    File.Delete(state.StagingComposePath);
                    _logger.LogInformation("Rollback: deleted staging compose for {InstanceId}", instanceId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Rollback: failed to delete staging compose for {InstanceId}", instanceId);
            }
        }

        if (!string.IsNullOrEmpty(state.EnvFilePath))
        {
            try
            {
                if (File.Exists(state.EnvFilePath))
                {
                    File.Delete(state.EnvFilePath);
                    _logger.LogInformation("Rollback: deleted .env for {InstanceId}", instanceId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Rollback: failed to delete .env for {InstanceId}", instanceId);
            }
        }

        if (state.DirectoriesCreated)
        {
            try
            {
                // Data removal goes through the undeployer, which shares the file-ops helper
                // created in the constructor.
                await _undeployer.RemoveInstanceDataAsync(instanceId);
                _logger.LogInformation("Rollback: removed directory structure for {InstanceId}", instanceId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Rollback: failed to remove directory structure for {InstanceId}", instanceId);
            }
        }

        if (state.PortAllocated)
        {
            try
            {
                // Released last, after the containers bound to it have been removed.
                await _ports.UnregisterAppPortAsync(instanceId);
                _logger.LogInformation("Rollback: unregistered port for {InstanceId}", instanceId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Rollback: failed to unregister port for {InstanceId}", instanceId);
            }
        }
    }

    /// <summary>
    /// Builds a compose file for a contract-based app ("contract-based"
    /// strategy). The React form has already collected every variable —
    /// including secrets — directly from the user. We:
    ///   1. Read the raw compose template verbatim from the package directory
    ///      (no template substitution — the package author writes it with
    ///      literal $VAR placeholders that compose's variable substitution
    ///      resolves at runtime from env_file).
    ///   2. Write a .env file next to compose.yaml containing every
    ///      non-empty value from envValues and envSecrets.
    ///
    /// Compose's built-in variable substitution handles $VAR/${VAR} resolution
    /// from the env_file, so the template is passed through with zero
    /// textual edits.
    /// </summary>
    private async Task<ComposeBuildResult> BuildContractComposeAsync(
        AppDeployRequest request,
        string composeDir,
        Action<string> log,
        DeployState state)
    {
        log("Contract-based deploy: using package's compose.yaml verbatim");
        // The package directory comes from ContractPath, and only the file-name part of
        // ComposeTemplate is used, so the compose file must sit beside the contract file. Example:
        // ContractPath /pkgs/wiki/compose.contract.json with no template resolves
        // /pkgs/wiki/compose.yaml.
        var templateSource = Path.GetDirectoryName(request.ContractPath) ?? "";
        var composeFile = string.IsNullOrEmpty(request.ComposeTemplate) ? "compose.yaml" : Path.GetFileName(request.ComposeTemplate);
        var sourceComposePath = Path.Combine(templateSource, composeFile);
        if (!File.Exists(sourceComposePath))
        {
            return ComposeBuildResult.Failure(
                $"Contract path is set but the package's compose file " +
                $"is missing at {sourceComposePath}. " +
                $"The contract's composeFile must point to a file that exists " +
                $"in the same directory as compose.contract.json.");
        }
        var compose = await File.ReadAllTextAsync(sourceComposePath);

        // User-selected image override: replace the primary service's image
        // with the full repo:tag the user picked.
        if (!string.IsNullOrWhiteSpace(request.Image))
        {
            // The image replacement changes only the in-memory text; the package file itself is
            // not modified.
            compose = ComposeYamlEditor.ApplyImageOverride(compose, request.Image);
            log($"Contract-based deploy: replaced image with user selection: {request.Image}");
            log($"Contract-based deploy: added pull_policy: missing for the selected image");
        }

        // .env goes into the instance compose directory, not the package directory.
        // request.EnvValues must be non-null here because its keys and count are read directly;
        // every key is passed as a variable name and EnvSecrets as the secret list.
        var envFilePath = Path.Combine(composeDir, ".env");
        var envBuilder = new EnvFileBuilder(Microsoft.Extensions.Logging.Abstractions.NullLogger<EnvFileBuilder>.Instance);
        await envBuilder.WriteAsync(
            envFilePath,
            request.EnvValues.Keys.ToList(),
            request.EnvSecrets?.ToList() ?? new List<string>(),
            request.EnvValues,
            CancellationToken.None);
        // Recorded only after the write completes, so rollback deletes a .env only when this call
        // produced it.
        state.EnvFilePath = envFilePath;
        log($"Wrote .env with {request.EnvValues.Count} vars " +
            $"({request.EnvSecrets?.Count ?? 0} secrets)");

        return ComposeBuildResult.Success(compose);
    }

    /// <summary>
    /// Renders a compose file for a legacy app ("legacy strategy"). Uses
    /// PlatformContextBuilder-style substitution: caller variables take
    /// precedence, platform values fill the rest, unresolved placeholders
    /// are logged and the deploy fails with a clear message.
    /// </summary>
    private async Task<ComposeBuildResult> BuildLegacyCompose(
        AppDeployRequest request,
        string appId,
        string dataDir,
        string lanDomain,
        int port,
        string volumeSuffix)
    {
        var defaultStorageRoot = await _configService.GetDefaultStorageRoot();

        // HostIp comes from the resolver's container-reachable address, not from the configured
        // server IP used for DNS records.
        var legacyHostIp = _hostAddressResolver.GetContainerReachableHostAddress();
        // TrustedCaHostPath is built as <storage root>/../certs/root-ca.crt without resolving the
        // "..", and Image comes from a variable named exactly "image", else empty.
        var platformCtx = new PlatformContext
        {
            BaseDomain = lanDomain,
            HostIp = legacyHostIp,
            AppId = appId,
            Subdomain = request.Subdomain ?? "",
            DataPath = dataDir,
            TrustedCaPath = "/etc/ssl/certs/melnevex-root-ca.crt",
            TrustedCaHostPath = Path.Combine(defaultStorageRoot, "..", "certs", "root-ca.crt"),
            Image = (request.Variables != null && request.Variables.TryGetValue("image", out var img) ? img : null) ?? "",
        };

        // Caller variables are copied into a case-insensitive map and the five platform keys are
        // assigned afterwards, so a caller's app_id or HOST_PORT is always overwritten by the
        // platform value.
        var userVarsLegacy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (request.Variables != null)
        {
            foreach (var kv in request.Variables)
            {
                userVarsLegacy[kv.Key] = kv.Value;
            }
        }
        userVarsLegacy["APP_ID"] = appId;
        userVarsLegacy["HOST_PORT"] = port.ToString();
        userVarsLegacy["APP_DATA_DIR"] = dataDir;
        userVarsLegacy["LAN_DOMAIN"] = lanDomain;
        userVarsLegacy["VOLUME_SUFFIX"] = volumeSuffix;

        var renderer = new TemplateRenderer(Microsoft.Extensions.Logging.Abstractions.NullLogger<TemplateRenderer>.Instance);
        var rendered = renderer.Render(request.ComposeTemplate, userVarsLegacy, platformCtx);

        // Any placeholder the renderer could not fill fails the build before its output is used.
        if (rendered.MissingPlaceholders.Count > 0)
        {
            var missingNames = string.Join(", ", rendered.MissingPlaceholders);
            _logger.LogError(
                "Unresolved placeholders in compose for {AppId}: {Names}",
                appId, missingNames);
            return ComposeBuildResult.Failure(
                $"Unresolved placeholders in compose template: {missingNames}. " +
                $"These must be defined in the image's melnevex.compose-template " +
                $"label or the platform context. (If the template uses " +
                $"`{{{{...}}}}` in a YAML comment for documentation, either " +
                $"remove the comment or migrate the package to the " +
                $"compose.contract.json format — see " +
                $"docs/apps/COMPOSE_CONTRACT_FORMAT.md.)");
        }

        var compose = rendered.Rendered;
        // These direct replaces apply the five keys once more to the rendered text; a second scan
        // of the final text then refuses anything in {{...}} form that remains.
        compose = compose.Replace("{{APP_ID}}", appId);
        compose = compose.Replace("{{HOST_PORT}}", port.ToString());
        compose = compose.Replace("{{APP_DATA_DIR}}", dataDir);
        compose = compose.Replace("{{LAN_DOMAIN}}", lanDomain);
        compose = compose.Replace("{{VOLUME_SUFFIX}}", volumeSuffix);

        // Strict-mode leak check: refuse to deploy a compose file that
        // still contains any {{...}} template placeholder.
        var residualRenderer = new TemplateRenderer(Microsoft.Extensions.Logging.Abstractions.NullLogger<TemplateRenderer>.Instance);
        var residualPlaceholders = residualRenderer.FindPlaceholders(compose);
        if (residualPlaceholders.Count > 0)
        {
            // Leaked names are reported with their braces restored, for example {{DB_PASS}}.
            var leaked = string.Join(", ", residualPlaceholders.Select(p => "{{" + p + "}}"));
            _logger.LogError(
                "Unresolved placeholders in compose for {AppId}: {Names}",
                appId, leaked);
            return ComposeBuildResult.Failure(
                $"Unresolved placeholders in compose template: {leaked}. " +
                $"These must be defined in the image's melnevex.compose-template " +
                $"label or the platform context.");
        }

        return ComposeBuildResult.Success(compose);
    }

    /// <summary>
    /// Registers TLS cert, DNS record, and YARP route for a freshly-deployed
    /// container. Reused by both success and timeout-failure paths so the
    /// caller can decide whether the app counts as "deployed."
    ///
    /// <paramref name="composeDir"/> is the resolved per-instance compose
    /// directory (<c>storage/&lt;instanceId&gt;/compose</c>), passed explicitly
    /// instead of being reconstructed from <c>request.AppId</c>.
    /// </summary>
    private async Task<DeploymentResult> RegisterRoutesAsync(
        string instanceId, string? subdomain, int port, string lanDomain,
        string dataDir, string? composeDir)
    {
        // Example: subdomain wiki and LAN domain home.lan give wiki.home.lan; with no subdomain
        // the instanceId becomes the first label.
        string appDomain = !string.IsNullOrWhiteSpace(subdomain)
            ? $"{subdomain}.{lanDomain}"
            : $"{instanceId}.{lanDomain}";
        try
        {
            // A certificate issuance failure is logged and does not stop DNS or proxy
            // registration.
            await _caService.IssueLeafCertificateAsync(appDomain, 365);
            _logger.LogInformation("Issued TLS certificate for {Domain}", appDomain);
        }
        catch (Exception caEx)
        {
            _logger.LogWarning(caEx, "Failed to issue TLS certificate for {Domain}", appDomain);
        }

        // Post-deploy behavior: request a CA/browser-trusted managed certificate
        // asynchronously. This must not block deployment success because public
        // ACME may take seconds/minutes. The manager flow can replace the CA-signed
        // fallback later.
        await RequestManagedCertificateAsync(instanceId, appDomain);

        // No DNS record is added when the server IP is unset or empty.
        string? serverIp = await _configService.GetServerIp();
        if (!string.IsNullOrEmpty(serverIp))
        {
            _dnsResponder.AddRecord(appDomain, serverIp);
            _logger.LogInformation("Registered DNS record: {Domain} -> {Ip}", appDomain, serverIp);
        }

        try
        {
            _proxyRouteService.AddAppRoute(instanceId, appDomain, $"http://localhost:{port}");
            _logger.LogInformation("Registered YARP proxy route for {Domain}", appDomain);
        }
        catch (Exception proxyEx)
        {
            _logger.LogWarning(proxyEx, "Failed to register proxy route for {Domain}", appDomain);
        }

        // Always reports success; callers override Success when readiness failed, and individual
        // registration errors show only in the log.
        return new DeploymentResult
        {
            Success = true,
            InstanceId = instanceId,
            Port = port,
            Domain = appDomain,
            DataDir = dataDir,
            ComposeDir = composeDir
        };
    }

    private async Task RequestManagedCertificateAsync(string instanceId, string appDomain)
    {
        try
        {
            if (_scopeFactory == null)
            {
                _logger.LogDebug("No scope factory available, skipping managed certificate request for {Domain}", appDomain);
                return;
            }

            // Fire-and-forget: the task is not awaited, it creates its own scope inside the task
            // so resolved services live as long as the request, and its errors reach only the log.
            // The certificate owner tag is app:{instanceId}.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    var certManager = scope.ServiceProvider.GetRequiredService<MelneVex.Platform.Services.Certificates.PerDomainCertificateManager>();
                    var result = await certManager.EnsureAsync(appDomain, $"app:{instanceId}", new[] { appDomain }, CancellationToken.None);
                    if (result.Success)
                    {
                        _logger.LogInformation("[CertManager] Managed certificate ensured for {Domain}: {Message}", appDomain, result.Message);
                    }
                    else
                    {
                        _logger.LogWarning("[CertManager] Managed certificate not ready for {Domain}: {Message}", appDomain, result.Message);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[CertManager] Background managed certificate request failed for {Domain}", appDomain);
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[CertManager] Managed certificate request failed for {Domain}", appDomain);
        }
    }

    /// <summary>
    /// Undeploy is handled entirely by AppUndeployer; dataHandling defaults to deleting the
    /// instance data.
    /// </summary>
    public async Task<DeploymentResult> UndeployAppAsync(string instanceId, string? knownContainerId = null, UndeployDataHandling dataHandling = UndeployDataHandling.Delete)
    {
        return await _undeployer.UndeployAppAsync(instanceId, knownContainerId, dataHandling);
    }

    /// <summary>
    /// Redeploy of an already-installed app from its persisted compose.yaml:
    ///
    ///   1. Read the current compose.yaml from disk (the SSoT).
    ///   2. Pull the latest main-service image (skipped for local overrides).
    ///   3. Stop the existing containers.
    ///   4. Refresh the install env and interpolate the compose with it.
    ///   5. Convert to ServiceSpecs via ComposeToServiceSpecs and call the
    ///      direct orchestrator.
    /// </summary>
    public async Task<DeploymentResult> RecreateAppAsync(
        string instanceId,
        Action<string>? onLog = null,
        CancellationToken ct = default)
    {
        DeploymentResult result;
        try
        {
            // Wraps the core with an audit entry: failures reported as results are audited with
            // their error text, and exceptions are audited and then rethrown.
            result = await RecreateAppAsyncCore(instanceId, onLog, ct);
            if (result.Success)
            {
                await AuditAsync("app.recreate", "app-instance", instanceId, "ok");
            }
            else
            {
                await AuditAsync("app.recreate.failed", "app-instance", instanceId, $"failed; {result.Error}");
            }
            return result;
        }
        catch (Exception ex)
        {
            await AuditAsync("app.recreate.failed", "app-instance", instanceId, $"error={ex.Message}");
            throw;
        }
    }

    private async Task<DeploymentResult> RecreateAppAsyncCore(
        string instanceId,
        Action<string>? onLog = null,
        CancellationToken ct = default)
    {
        try
        {
            var composeDir = await _storageService.GetAppComposeDirAsync(instanceId);
            var composePath = Path.Combine(composeDir, "compose.yaml");
            // Both the directory and compose.yaml must exist; nothing is stopped when either is
            // missing.
            if (!Directory.Exists(composeDir) || !File.Exists(composePath))
            {
                onLog?.Invoke($"[recreate] compose.yaml not found for {instanceId}");
                return new DeploymentResult
                {
                    Success = false,
                    Error = "compose.yaml not found",
                    InstanceId = instanceId
                };
            }

            // The orchestrator check also happens before any container is removed.
            if (_orchestrator == null)
            {
                onLog?.Invoke("[recreate] the direct deploy orchestrator is not configured");
                return new DeploymentResult
                {
                    Success = false,
                    Error = "direct deploy orchestrator is not configured",
                    InstanceId = instanceId
                };
            }

            var compose = await File.ReadAllTextAsync(composePath);

            var catalogEntry = await _catalog.GetAsync(instanceId);
            var lanDomain = await _configService.GetBaseLanDomain();

            var domain = catalogEntry?.Domain;
            // The subdomain is the first label of the stored domain, so wiki.home.lan gives wiki;
            // without a catalog domain the instanceId stands in.
            var subdomain = !string.IsNullOrEmpty(domain) ? domain.Split('.')[0] : instanceId;
            // This first conversion runs on the uninterpolated compose and is used only to find
            // the main service's image for the pull.
            var specs = ComposeToServiceSpecs.Convert(new ComposeToSpecsInput
            {
                RenderedCompose = compose,
                InstanceId = instanceId,
                AppId = catalogEntry?.AppId,
                Subdomain = subdomain,
                BaseDomain = lanDomain,
                PerAppNetwork = PerAppNetworkManager.NetworkName(instanceId),
                AttachMainToSharedNetwork = true,
                DataPath = catalogEntry?.DataDir,
                InfraNeeds = catalogEntry?.InfraNeeds,
            });

            // Pull the latest image for the main service before recreating
            // the container. EnsureLatestImageAsync no-ops when the digests
            // match, so a recreate with the correct latest image is cheap.
            // A locally built override (localhost/...) has no registry to pull from.
            var mainSpec = specs.Services.FirstOrDefault(s => s.ServiceName == specs.MainService)
                ?? specs.Services.FirstOrDefault();
            var currentImageOverride = catalogEntry?.CurrentImage;
            // A catalog image override starting with localhost/ marks a local build, for which the
            // pull is skipped.
            var isLocalOverride = !string.IsNullOrEmpty(currentImageOverride)
                && currentImageOverride.StartsWith("localhost/", StringComparison.Ordinal);
            if (mainSpec != null && !string.IsNullOrEmpty(mainSpec.Image) && !isLocalOverride)
            {
                onLog?.Invoke($"[recreate] pulling latest image for {mainSpec.ServiceName} ({mainSpec.Image})");
                try
                {
                    await _docker.EnsureLatestImageAsync(mainSpec.Image, onLog, ct);
                }
                catch (Exception pullEx)
                {
                    _logger.LogWarning(pullEx, "Recreate: EnsureLatestImageAsync threw for {Image}; continuing with local image", mainSpec.Image);
                    onLog?.Invoke($"[recreate] pull threw: {pullEx.GetType().Name}: {pullEx.Message}; using local image");
                }
            }
            else
            {
                onLog?.Invoke("[recreate] no main-service image found in compose; skipping auto-pull");
            }

            onLog?.Invoke($"[recreate] stopping existing containers for {instanceId}");
            // The existing containers are removed before the env refresh and reinstall, so any
            // failure after this line leaves the instance without its old containers.
            await _undeployer.RemoveProjectContainersByIdAsync(instanceId, null);

            IReadOnlyDictionary<string, string>? refreshedEnv = null;
            if (catalogEntry != null && !string.IsNullOrEmpty(catalogEntry.AppId))
            {
                // Refresh needs the catalog's appId; on any failure it returns null and the
                // sidecar on disk is used as-is.
                refreshedEnv = await RefreshInstallEnvAsync(instanceId, catalogEntry.AppId, subdomain, lanDomain, onLog, ct);
            }
            else
            {
                _logger.LogWarning("{InstanceId}: no catalog entry on recreate; env refresh skipped (existing sidecar retained)", instanceId);
            }

            // The lookup reads the sidecar back from disk, so it sees the refreshed values only if
            // RefreshInstallEnvAsync managed to write them.
            var lookup = await BuildComposeLookupAsync(instanceId, ct);
            var interpolatedCompose = ComposeEnvInterpolator.Interpolate(compose, lookup);
            var recreateSpecs = ComposeToServiceSpecs.Convert(new ComposeToSpecsInput
            {
                RenderedCompose = interpolatedCompose,
                InstanceId = instanceId,
                AppId = catalogEntry?.AppId,
                Subdomain = subdomain,
                BaseDomain = lanDomain,
                PerAppNetwork = PerAppNetworkManager.NetworkName(instanceId),
                AttachMainToSharedNetwork = true,
                DataPath = catalogEntry?.DataDir,
                InfraNeeds = catalogEntry?.InfraNeeds,
            });
            // The refreshed env supplies the backfill values; with a null refresh nothing is
            // added.
            MergePlatformEnvIntoSpecs(recreateSpecs.Services, recreateSpecs.MainService, refreshedEnv, onLog, "[recreate]");

            // Replace the rendered tag with the image the user picked for this
            // recreate (local rebuild override or registry upgrade). Null = no
            // change, and the pull/run path stays identical to before.
            recreateSpecs = ApplyCurrentImageOverride(recreateSpecs, currentImageOverride);

            onLog?.Invoke($"[recreate] recreating containers for {instanceId}");
            // Recreate always passes keepOnFailure: false and forwards the caller's cancellation
            // token.
            var result = await _orchestrator.InstallAsync(
                instanceId, recreateSpecs,
                onLog: msg => onLog?.Invoke(msg),
                ct: ct,
                keepOnFailure: false);

            // A failed recreate does no rollback of its own; ownership warnings are still passed
            // back to the caller.
            if (!result.Success)
            {
                _logger.LogError("Recreate failed for {InstanceId}: {Error}", instanceId, result.Error);
                return new DeploymentResult
                {
                    Success = false,
                    Error = result.Error ?? "recreate failed",
                    InstanceId = instanceId,
                    VolumeOwnershipWarnings = result.VolumeOwnershipWarnings
                };
            }

            // Surface preflight + post-start ownership warnings to the
            // deploy log. These tell the operator why an app might show
            // "stuck starting" or a 500 on /health if the bind mounts were
            // not pre-chowned. Without this, the warnings would only live
            // on DeploymentResult.VolumeOwnershipWarnings, invisible to
            // anyone looking at the .log file.
            if (result.VolumeOwnershipWarnings.Count > 0)
            {
                foreach (var w in result.VolumeOwnershipWarnings)
                {
                    onLog?.Invoke($"[recreate] WARNING: {w}");
                    _logger.LogWarning("[recreate] {Warning}", w);
                }
                onLog?.Invoke($"[recreate] {result.VolumeOwnershipWarnings.Count} volume ownership issue(s) detected. If the app shows \"stuck starting\" or /health returns 500, run `podman unshare chown -R <uid>:<gid> <volume>` on the named volume and restart the service.");
            }

            _logger.LogInformation("App {InstanceId} recreated successfully", instanceId);
            return new DeploymentResult
            {
                Success = true,
                InstanceId = instanceId,
                VolumeOwnershipWarnings = result.VolumeOwnershipWarnings
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Recreate failed for {InstanceId}", instanceId);
            return new DeploymentResult
            {
                Success = false,
                Error = ex.Message,
                InstanceId = instanceId
            };
        }
    }


    /// <summary>
    /// Follows the recreate flow, except that every distinct image named in compose.yaml is pulled
    /// (compared case-insensitively), there is no progress callback or cancellation, and no audit
    /// entry is written.
    /// </summary>
    public async Task<DeploymentResult> UpdateAppAsync(string instanceId)
    {
        _logger.LogInformation("Starting update of instance: {InstanceId}", instanceId);
        try
        {
            var composeDir = await _storageService.GetAppComposeDirAsync(instanceId);
            if (!Directory.Exists(composeDir))
            {
                return new DeploymentResult { Success = false, Error = $"Instance '{instanceId}' not found" };
            }

            var composeFile = Path.Combine(composeDir, "compose.yaml");
            if (!File.Exists(composeFile))
            {
                return new DeploymentResult { Success = false, Error = $"compose.yaml not found for instance '{instanceId}'" };
            }

            _logger.LogInformation("Stopping existing containers for {InstanceId}", instanceId);
            // Containers are removed first; the pulls and the orchestrator check below both come
            // after this point.
            await _undeployer.RemoveProjectContainersByIdAsync(instanceId, null);

            var compose = await File.ReadAllTextAsync(composeFile);
            var parser = new ComposeYamlParser();
            var parsed = parser.Parse(compose);
            foreach (var image in parsed.Services.Values
                .Select(s => s.Image)
                .Where(i => !string.IsNullOrWhiteSpace(i))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    _logger.LogInformation("Pulling image for {InstanceId} update: {Image}", instanceId, image);
                    // A failed pull is logged and the update continues with the next image.
                    await _docker.PullImageAsync(image);
                }
                catch (Exception pullEx)
                {
                    _logger.LogWarning("Pull failed for {Image} during {InstanceId} update (continuing): {Msg}", image, instanceId, pullEx.Message);
                }
            }

            // Re-render via direct orchestration with the refreshed install env.
            if (_orchestrator == null)
            {
                return new DeploymentResult
                {
                    Success = false,
                    Error = "The direct deploy orchestrator is not configured."
                };
            }

            var catalogEntry = await _catalog.GetAsync(instanceId);
            var lanDomain = await _configService.GetBaseLanDomain();

            var domain = catalogEntry?.Domain;
            var subdomain = !string.IsNullOrEmpty(domain) ? domain.Split('.')[0] : instanceId;

            IReadOnlyDictionary<string, string>? refreshedEnv = null;
            if (catalogEntry != null && !string.IsNullOrEmpty(catalogEntry.AppId))
            {
                refreshedEnv = await RefreshInstallEnvAsync(instanceId, catalogEntry.AppId, subdomain, lanDomain, null, CancellationToken.None);
            }
            else
            {
                _logger.LogWarning("{InstanceId}: no catalog entry on update; env refresh skipped (existing sidecar retained)", instanceId);
            }

            var lookup = await BuildComposeLookupAsync(instanceId, CancellationToken.None);
            var interpolatedCompose = ComposeEnvInterpolator.Interpolate(compose, lookup);
            var specs = ComposeToServiceSpecs.Convert(new ComposeToSpecsInput
            {
                RenderedCompose = interpolatedCompose,
                InstanceId = instanceId,
                AppId = catalogEntry?.AppId,
                Subdomain = subdomain,
                BaseDomain = lanDomain,
                PerAppNetwork = PerAppNetworkManager.NetworkName(instanceId),
                AttachMainToSharedNetwork = true,
                DataPath = catalogEntry?.DataDir,
                InfraNeeds = catalogEntry?.InfraNeeds,
            });
            // The label stays "[recreate]", but with a null callback no backfill message is
            // emitted.
            MergePlatformEnvIntoSpecs(specs.Services, specs.MainService, refreshedEnv, null, "[recreate]");
            // The catalog image override replaces the main service's image after conversion, as in
            // recreate.
            specs = ApplyCurrentImageOverride(specs, catalogEntry?.CurrentImage);

            var direct = await _orchestrator.InstallAsync(
                instanceId, specs,
                onLog: null,
                ct: System.Threading.CancellationToken.None,
                keepOnFailure: false);

            if (!direct.Success)
            {
                _logger.LogError("Container update failed for {InstanceId}: {Error}", instanceId, direct.Error);
                return new DeploymentResult { Success = false, Error = direct.Error ?? "container update failed" };
            }

            if (direct.VolumeOwnershipWarnings.Count > 0)
            {
                foreach (var w in direct.VolumeOwnershipWarnings)
                    _logger.LogWarning("[update] {InstanceId}: {Warning}", instanceId, w);
            }

            // The new containers are recorded, as on install, so that uninstall finds them.
            try { await _reconciler.RecordInstanceContainersAsync(instanceId, catalogEntry?.AppId ?? instanceId); }
            catch (Exception recordEx) { _logger.LogWarning(recordEx, "Failed to record container registry for instance {InstanceId}", instanceId); }
            _logger.LogInformation("Instance {InstanceId} updated successfully", instanceId);
            return new DeploymentResult { Success = true, InstanceId = instanceId, VolumeOwnershipWarnings = direct.VolumeOwnershipWarnings };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update instance: {InstanceId}", instanceId);
            return new DeploymentResult { Success = false, Error = ex.Message };
        }
    }

    public async Task<List<DeployedAppInfo>> GetDeployedAppsAsync()
    {
        var result = new List<DeployedAppInfo>();
        var entries = await _catalog.ListAsync();
        var baseDomain = await _configService.GetBaseLanDomain();
        foreach (var entry in entries)
        {
            // Entries without a stored domain are shown as instanceId.baseDomain, the same
            // fallback RegisterRoutesAsync uses when no subdomain is given.
            var domain = !string.IsNullOrWhiteSpace(entry.Domain)
                ? entry.Domain
                : $"{entry.InstanceId}.{baseDomain}";
            result.Add(new DeployedAppInfo
            {
                AppId = entry.AppId,
                InstanceId = entry.InstanceId,
                Domain = domain,
                Port = entry.Port,
                ComposeDir = entry.ComposeDir,
                DataDir = entry.DataDir,
                State = entry.State,
                LastError = entry.LastError,
            });
        }
        return result;
    }

    private static string InjectSharedNetwork(string compose)
    {
        // Any occurrence of the network name, even inside a comment, counts as already wired.
        // Otherwise a top-level networks block is appended that makes the external
        // melnevex_private_lan the default network for every service.
        if (compose.Contains("melnevex_private_lan", StringComparison.Ordinal))
            return compose;

        return compose.TrimEnd() + "\nnetworks:\n  default:\n    name: melnevex_private_lan\n    external: true\n";
    }

    private static string InjectHostPortMapping(string compose, int hostPort)
    {
        // A zero or negative port leaves the compose unchanged.
        if (hostPort <= 0) return compose;

        // CRLF is normalized first; lines are written back with AppendLine, so the output uses the
        // platform's newline.
        var lines = compose.Replace("\r\n", "\n").Split('\n');
        var output = new System.Text.StringBuilder();
        int i = 0;
        bool inServices = false;

        while (i < lines.Length)
        {
            output.AppendLine(lines[i]);
            var trimmedLine = lines[i].TrimStart();
            var indent = lines[i].Length - lines[i].TrimStart().Length;

            // Detect top-level "services:" key
            if (indent == 0 && trimmedLine.EndsWith(':') && !trimmedLine.StartsWith('#'))
            {
                // Any top-level key ending in ':' switches the services flag: on for services:,
                // off for anything else.
                inServices = trimmedLine.StartsWith("services:", StringComparison.OrdinalIgnoreCase);
                i++;
                continue;
            }

            // Inside services, detect a service key (indent=2, ends with ':')
            if (inServices && indent == 2 && trimmedLine.EndsWith(':') && !trimmedLine.StartsWith('#'))
            {
                // Each service body is scanned ahead without advancing i, so the outer loop still
                // copies those lines itself afterwards.
                var serviceIndent = indent;
                var alreadyHasPorts = false;

                // Scan the service body (indent > serviceIndent) until the next
                // sibling or dedent.
                int scanStart = i + 1;
                var serviceLines = new List<(string text, int indent, int index)>();

                for (int j = scanStart; j < lines.Length; j++)
                {
                    var raw = lines[j];
                    var trimmed = raw.TrimStart();
                    var curIndent = raw.Length - raw.TrimStart().Length;

                    // Blank line — keep going.
                    if (string.IsNullOrWhiteSpace(trimmed))
                    {
                        serviceLines.Add((raw, curIndent, j));
                        continue;
                    }

                    // Dedent: this service block ended
                    if (curIndent <= serviceIndent)
                        break;

                    // Only a ports: key at exactly four spaces marks the service as already
                    // mapped.
                    if (curIndent == 4 && trimmed.StartsWith("ports:", StringComparison.OrdinalIgnoreCase))
                        alreadyHasPorts = true;

                    serviceLines.Add((raw, curIndent, j));
                }

                if (!alreadyHasPorts)
                {
                    var envPort = 8080;
                    foreach (var (text, _, _) in serviceLines)
                    {
                        var t = text.TrimStart();
                        if (t.StartsWith("ASPNETCORE_URLS", StringComparison.OrdinalIgnoreCase))
                        {
                            var portMatch = System.Text.RegularExpressions.Regex.Match(
                                text, @":(\d+)\s*$");
                            if (portMatch.Success && int.TryParse(portMatch.Groups[1].Value, out var p))
                            {
                                envPort = p;
                                break;
                            }
                        }
                        if (t.StartsWith("ASPNETCORE_HTTP_PORTS", StringComparison.OrdinalIgnoreCase))
                        {
                            var portMatch = System.Text.RegularExpressions.Regex.Match(
                                text, @"\b(\d+)\b");
                            if (portMatch.Success && int.TryParse(portMatch.Groups[1].Value, out var p))
                            {
                                envPort = p;
                                break;
                            }
                        }
                    }

                    // The new ports block goes right after the service key line, before the body
                    // that the outer loop copies next.
                    output.AppendLine("    ports:");
                    output.AppendLine($"      - \"127.0.0.1:{hostPort}:{envPort}\"");
                }
            }

            i++;
        }

        return output.ToString();
    }

    private static IEnumerable<string> ExtractContainerNamesFromCompose(
        string compose,
        IReadOnlyDictionary<string, string>? envValues = null)
    {
        // Line-based: any line whose trimmed text starts with container_name:, at any depth,
        // contributes its value after quotes are removed and ${VAR} references resolved; blank
        // values are dropped.
        var names = new List<string>();
        var lines = compose.Split('\n');
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (!line.StartsWith("container_name:", StringComparison.OrdinalIgnoreCase))
                continue;
            var value = line.Substring("container_name:".Length).Trim();
            // Strip surrounding quotes that YAML allows
            value = Unquote(value);

            // Resolve compose ${VAR} patterns from envValues
            if (envValues != null && value.Contains("${"))
            {
                value = ResolveEnvReferences(value, envValues);
            }

            if (!string.IsNullOrWhiteSpace(value))
                names.Add(value);
        }
        return names;
    }

    private async Task AuditAsync(string action, string resourceType, string resourceId, string details)
    {
        // With no scope factory, or no audit service registered in the scope, nothing is written;
        // write errors are logged as warnings and never reach the caller.
        if (_scopeFactory == null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var auditService = scope.ServiceProvider.GetService<MelneVex.Platform.Domain.Interfaces.IAuditLogService>();
            if (auditService != null)
            {
                await auditService.LogAsync(action, resourceType, resourceId, details);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write audit log: {Action} {ResourceId}", action, resourceId);
        }
    }

    internal static string InjectFsGroup(string compose, int fsGroupId)
    {
        // Trailing whitespace, including a stray \r, is removed from every output line, and
        // AppendLine adds a newline after the final piece as well.
        var lines = compose.Split('\n');
        var sb = new System.Text.StringBuilder();
        bool inServices = false;

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var trimmedLine = line.TrimEnd();
            var indent = line.Length - line.TrimStart().Length;
            var trimmed = trimmedLine.TrimStart();

            // Track services block
            if (indent == 0 && trimmed == "services:")
            {
                inServices = true;
                sb.AppendLine(trimmedLine);
                continue;
            }

            // The first non-comment top-level line after services: ends the block, so keys such as
            // volumes: or networks: are never treated as services.
            if (indent == 0 && inServices && trimmed.Length > 0 && !trimmed.StartsWith("#"))
                inServices = false;

            // Inside services, detect service key at 2-space indent, add group_add after it
            if (inServices && indent == 2 && trimmed.EndsWith(":") && !trimmed.Contains(" ") && !trimmed.StartsWith("#"))
            {
                // A service key is a two-space-indented token ending in ':' with no inner spaces,
                // such as "  web:"; the look-ahead stops at the next non-blank line indented two
                // spaces or less.
                sb.AppendLine(trimmedLine);
                // Peek: only add if this service doesn't already have group_add
                bool hasGroupAdd = false;
                for (int j = i + 1; j < lines.Length; j++)
                {
                    var nextIndent = lines[j].Length - lines[j].TrimStart().Length;
                    if (lines[j].Trim().Length > 0 && nextIndent <= 2) break;
                    if (lines[j].TrimStart().StartsWith("group_add:", StringComparison.Ordinal))
                    {
                        hasGroupAdd = true;
                        break;
                    }
                }
                // Example: "  web:" without group_add gains "    group_add: ["2000"]" on the next
                // line when called with 2000.
                if (!hasGroupAdd)
                    sb.AppendLine($"    group_add: [\"{fsGroupId}\"]");
            }
            else
            {
                sb.AppendLine(trimmedLine);
            }
        }

        return sb.ToString();
    }

    // ─── Host port binding shape rewriter ─────────────────────────

    /// <summary>
    /// Rewrites literal host bindings inside compose <c>ports:</c> lists to
    /// the templated form (<c>"{{HOST_PORT}}:CONTAINER"</c>). Other entries
    /// are untouched: already-templated <c>{{HOST_PORT}}:CONTAINER</c>, value
    /// expressions, exposure ports without a host bind.
    /// </summary>
    private static string RewriteLiteralHostPorts(string compose)
    {
        var lines = compose.Split('\n');
        var sb = new StringBuilder();
        // inPorts and portsIndent track one open ports list at a time; the list closes at the
        // first non-blank line indented less than its ports: key, or as deep and not a "- " item
        // (YamlDotNet, which writes the compose after an image override, puts items at the key's
        // indent).
        bool inPorts = false;
        int portsIndent = -1;

        foreach (var line in lines)
        {
            var trimmed = line.TrimEnd();
            var indent = line.Length - line.TrimStart().Length;
            var stripped = trimmed.TrimStart();

            // Open a ports list when we see ports: at >=2 indentation.
            if (!inPorts && (stripped == "ports:" || stripped.StartsWith("ports: ", StringComparison.Ordinal)))
            {
                // A ports: key at indent 0 is not treated as a service port list.
                if (indent >= 2)
                {
                    inPorts = true;
                    portsIndent = indent;
                    sb.AppendLine(trimmed);
                    continue;
                }
            }

            if (inPorts)
            {
                // List items must be indented deeper than ports:, or as deep with a leading "- ", to
                // be rewritten; the closing line falls through and is copied as-is.
                if (!string.IsNullOrWhiteSpace(stripped)
                    && (indent < portsIndent || (indent == portsIndent && !stripped.StartsWith("- ", StringComparison.Ordinal))))
                {
                    inPorts = false;
                    // Fall through: line is the next key, not a port.
                }
                else
                {
                    var rewritten = RewritePortItem(stripped);
                    if (rewritten != null)
                    {
                        // Rewritten items keep their original indentation; every line loses its
                        // trailing whitespace.
                        sb.AppendLine(new string(' ', indent) + rewritten);
                        continue;
                    }
                }
            }

            sb.AppendLine(trimmed);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Rewrites one trimmed compose port-list entry. Returns the new trimmed
    /// line (including any leading dash), or null when the entry should be
    /// left alone.
    /// </summary>
    private static string? RewritePortItem(string trimmed)
    {
        if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#")) return null;
        if (!trimmed.StartsWith("- ")) return null;

        // Example: - "8080:80" unquotes to 8080:80, maps to {{HOST_PORT}}:80 and is emitted as -
        // {{HOST_PORT}}:80. An entry the mapper leaves unchanged returns null, and the caller
        // keeps the original line.
        var value = trimmed.Substring(2).Trim();
        value = Unquote(value);
        var newValue = RewritePortMapping(value);
        if (newValue == value) return null;

        // Re-emit in the most common compose style: dash + double-quoted string.
        // The original was quoted or not; either produces valid YAML after the swap.
        return value.StartsWith('"') || value.StartsWith('\'')
            ? $"- \"{newValue}\""
            : $"- {newValue}";
    }

    private static string Unquote(string s)
    {
        // Strips one matching pair of double or single quotes; mismatched or lone quotes leave the
        // string unchanged.
        if (s.Length >= 2 &&
            ((s.StartsWith('"') && s.EndsWith('"')) ||
             (s.StartsWith('\'') && s.EndsWith('\''))))
        {
            return s[1..^1];
        }
        return s;
    }

    /// <summary>
    /// Rewrites the inner value of a compose port string (e.g. <c>8080:80</c>,
    /// <c>0.0.0.0:5432:5432</c>, <c>80/tcp</c>) to the templated form.
    /// Anything that isn't a literal host:... bind is returned unchanged.
    /// </summary>
    private static string RewritePortMapping(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return value;

        // Already templated or env-substituted.
        if (value.Contains("{{", StringComparison.Ordinal) ||
            value.Contains("${", StringComparison.Ordinal))
        {
            return value;
        }

        // Preserve a trailing /proto (e.g. /tcp, /udp) — port specs rarely use
        // them, but be defensive.
        var protoSuffix = "";
        var slash = value.IndexOf('/');
        if (slash > 0)
        {
            protoSuffix = value[slash..];
            value = value[..slash];
        }

        var parts = value.Split(':');
        return parts.Length switch
        {
            1 => value + protoSuffix,                            // Container-only port, no host bind
            3 => "{{HOST_PORT}}:" + parts[2] + protoSuffix,    // Input carries a host iface
            2 => parts[0].Contains('-') || parts[1].Contains('-')
                    ? value + protoSuffix                       // port ranges: leave literal
                    : "{{HOST_PORT}}:" + parts[1] + protoSuffix,  // host:container -> templated host
            _ => value + protoSuffix,
        };
    }

    public async Task<DeploymentResult> UpdateAppDomainAsync(string instanceId, string newSubdomain)
    {
        _logger.LogInformation("Updating domain for instance {InstanceId} to {Subdomain}", instanceId, newSubdomain);

        try
        {
            // Unlike in deploy, an empty subdomain is rejected here.
            if (!IsValidSubdomain(newSubdomain))
            {
                return new DeploymentResult { Success = false, Error = "Invalid subdomain format." };
            }

            var lanDomain = await _configService.GetBaseLanDomain();
            var newDomain = $"{newSubdomain}.{lanDomain}";

            // The instance is looked up through the catalog listing, whose domain already falls
            // back to instanceId.baseDomain.
            var apps = await GetDeployedAppsAsync();
            var app = apps.FirstOrDefault(a => a.InstanceId == instanceId);
            if (app == null)
            {
                return new DeploymentResult { Success = false, Error = $"Instance '{instanceId}' not found" };
            }

            var oldDomain = app.Domain;
            // The old DNS record and route are removed only when the domain actually changes;
            // re-setting the same subdomain just re-issues the certificate and re-adds DNS and
            // route.
            if (!string.IsNullOrEmpty(oldDomain) && oldDomain != newDomain)
            {
                _dnsResponder.RemoveRecord(oldDomain);
                _proxyRouteService.RemoveAppRoute(instanceId);
                _logger.LogInformation("Removed old domain {OldDomain} for {InstanceId}", oldDomain, instanceId);
            }

            try
            {
                await _caService.IssueLeafCertificateAsync(newDomain, 365);
                _logger.LogInformation("Issued TLS certificate for new domain {Domain}", newDomain);
            }
            catch (Exception caEx)
            {
                _logger.LogWarning(caEx, "Failed to issue TLS certificate for {Domain}", newDomain);
            }

            var serverIp = await _configService.GetServerIp();
            if (!string.IsNullOrEmpty(serverIp))
            {
                _dnsResponder.AddRecord(newDomain, serverIp);
                _logger.LogInformation("Registered DNS record: {Domain} -> {Ip}", newDomain, serverIp);
            }

            // A route failure here is not caught locally; it reaches the outer catch and the call
            // returns a failed result.
            _proxyRouteService.AddAppRoute(instanceId, newDomain, $"http://localhost:{app.Port}");
            _logger.LogInformation("Registered YARP proxy route for {Domain}", newDomain);

            return new DeploymentResult
            {
                Success = true, InstanceId = instanceId, Port = app.Port, Domain = newDomain
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update domain for {InstanceId}", instanceId);
            return new DeploymentResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Writes a 0600 JSON sidecar with the fully-resolved per-service env
    /// dict produced by PlatformEnvProvider. Recreate() reads this
    /// back instead of falling through to Environment.GetEnvironmentVariable:
    /// in a daemon-hosted process the values never exist as process env vars —
    /// the auto-provisioner generates random passwords at runtime and
    /// hands them straight to the deploy pipeline.
    ///
    /// Best-effort: if the write fails we log and continue. The next
    /// Recreate will fall through to the process-env path and likely fail —
    /// but loudly, not silently.
    /// </summary>
    private void TryWriteInstallEnvSidecar(
        string instanceId,
        IReadOnlyDictionary<string, string>? envValues,
        IReadOnlyDictionary<string, string>? legacyVariables)
    {
        try
        {
            // Nothing is written when both maps are null, and an existing sidecar is then left as
            // it was.
            if (envValues == null && legacyVariables == null) return; // nothing to capture

            // Blocks on the async config-dir lookup, since this method is synchronous.
            var configDir = _storageService.GetAppConfigDirAsync(instanceId).GetAwaiter().GetResult();
            Directory.CreateDirectory(configDir);
            var sidecarPath = Path.Combine(configDir, "install-env.json");

            // Positional record: the instance id, a null second field, the write time, the env
            // values (an empty case-insensitive map when null) and the legacy variables as given.
            var sidecar = new InstallEnvSidecar(
                instanceId,
                null,
                DateTimeOffset.UtcNow,
                envValues ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                legacyVariables);

            var json = System.Text.Json.JsonSerializer.Serialize(sidecar, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true,
            });

            // Atomic write: stage to .tmp then rename so a torn write never
            // leaves a half-baked sidecar.
            var tmpPath = sidecarPath + ".tmp";
            // The .tmp file replaces an existing sidecar or is renamed into place; if that fails,
            // the old sidecar is deleted and the rename retried, so readers see either the old or
            // the new file except during that fallback.
            File.Delete(tmpPath);
            using (var w = new StreamWriter(OwnerOnlyFile.Open(tmpPath, FileMode.CreateNew)))
                w.Write(json);
            try
            {
                if (File.Exists(sidecarPath)) File.Replace(tmpPath, sidecarPath, destinationBackupFileName: null);
                else File.Move(tmpPath, sidecarPath);
            }
            catch
            {
                if (File.Exists(sidecarPath)) File.Delete(sidecarPath);
                File.Move(tmpPath, sidecarPath);
            }

            try
            {
                // Owner read and write only (0600); platforms without Unix file modes throw here,
                // and the error is ignored.
                File.SetUnixFileMode(sidecarPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch { /* NTFS / no-op */ }

            // The logged count is the number of envValues entries, whatever their prefixes.
            _logger.LogInformation(
                "Wrote install-env sidecar for {InstanceId} ({Keys} MELNEVEX/PG/REDIS/MINIO/NATS keys)",
                instanceId, envValues?.Count ?? 0);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to write install-env sidecar for {InstanceId}; a later recreate may fail",
                instanceId);
        }
    }

    private async Task<InstallEnvSidecar?> LoadInstallEnvSidecarAsync(string instanceId, CancellationToken ct)
    {
        try
        {
            var configDir = await _storageService.GetAppConfigDirAsync(instanceId);
            var sidecarPath = Path.Combine(configDir, "install-env.json");
            // A missing file and an unreadable or malformed one both return null, which callers
            // treat as no sidecar.
            if (!File.Exists(sidecarPath)) return null;
            await using var stream = File.OpenRead(sidecarPath);
            return await System.Text.Json.JsonSerializer.DeserializeAsync<InstallEnvSidecar>(stream, cancellationToken: ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read install-env sidecar for {InstanceId}; recreate will fall back to Environment.GetEnvironmentVariable", instanceId);
            return null;
        }
    }


    /// <summary>
    /// At Recreate time, rebuild the env dict for the existing instance by
    /// re-calling <see cref="PlatformEnvProvider.CollectAsync"/> and overlaying
    /// user-set schema-field values from the existing sidecar.
    ///
    /// The install-env sidecar is captured once at install time. Post-install
    /// writes (a fresh OIDC client secret, per-app NATS credentials landing in
    /// the secrets catalog) never refreshed it, so recreate would re-feed stale
    /// values into every consumer container. This re-reads the current sources
    /// at recreate time and writes the refreshed sidecar back.
    ///
    /// Returns the new env dict, or null on any failure. Caller falls back to
    /// the stale sidecar contents when this returns null.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, string>?> RefreshInstallEnvAsync(
        string instanceId, string appId, string? subdomain, string baseDomain,
        Action<string>? onLog, CancellationToken ct)
    {
        if (_envProvider == null || _perAppInfra == null || _packageStore == null || _paths == null)
        {
            // Deps are nullable for backward-compat with tests that build
            // AppDeployer directly. Reading the existing sidecar is the
            // right answer when we can't compute a fresh env.
            _logger.LogWarning(
                "{InstanceId}: env-refresh dependencies not injected; Recreate will use the existing install-env sidecar as-is",
                instanceId);
            return null;
        }

        try
        {
            // 1. Load the source package. If it's not in the local store,
            //    we can't recompute deterministic env; fall back to sidecar.
            var package = _packageStore.GetForInstall(appId, null);
            if (package == null)
            {
                onLog?.Invoke($"[recreate] package '{appId}' not in the local store; skipping env refresh (existing sidecar values retained)");
                _logger.LogWarning("{InstanceId}: package {AppId} not in local store; env refresh skipped",
                    instanceId, appId);
                return null;
            }

            var oldSidecar = await LoadInstallEnvSidecarAsync(instanceId, ct);
            // Without a readable old sidecar there are no user field values to preserve, and the
            // fresh collection stands alone.
            var oldEnvValues = oldSidecar?.EnvValues
                ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // 2. Compute the infra connection info, then re-provision the
            //    per-app credentials for every enabled infra kind.
            var spec = ResolveInfraSpec(package);
            // The subdomain doubles as the app slug for infra connection info and re-provisioning;
            // recreate and update pass the first label of the stored domain, or the instanceId.
            var appSlug = subdomain;
            var infraInfo = _perAppInfra.ComputeConnectionInfo(appId, instanceId, appSlug, spec);
            // Per-kind re-provision failures are only reported through the callback and never stop
            // the refresh.
            await ReProvisionPerAppCredentialsAsync(_perAppInfra, appSlug, instanceId, spec, onLog, ct);

            // 3. Build a fresh InstanceContext using the same path resolver
            //    the original install used.
            var ctx = await InstanceContext.CreateAsync(
                appId, instanceId, subdomain, baseDomain, _paths);

            // 4. Preserve user-set non-infra schema-field values. Without
            //    this, any user customisation of a package schema field
            //    would revert to its schema default on every Recreate.
            //
            //    Any key in the OLD sidecar that isn't in the platform-known
            //    env catalog is treated as a user-set schema-field value and
            //    re-applied AFTER CollectAsync. Platform-provided keys
            //    (MELNEVEX_OIDC_*, PG_*, …) are always overridden by the fresh
            //    collect, which can re-resolve transient credentials.
            var platformKnownKeys = new HashSet<string>(
                PlatformEnvVarCatalog.AllKnownVarNames(),
                StringComparer.OrdinalIgnoreCase);
            // Always-synthesized platform keys (not in catalog because they're
            // per-instance and not shared-infra credentials).
            // These are recomputed by CollectAsync on Recreate; the overlay
            // would just clobber fresh values with stale ones.
            foreach (var k in new[] {
                "APP_ID", "APP_DATA_DIR", "LAN_DOMAIN",
                "HOST_IP", "TRUSTED_CA_PATH", "TRUSTED_CA_HOST_PATH", "image"})
            {
                platformKnownKeys.Add(k);
            }
            // Example: an old sidecar holding PG_HOST, APP_ID and SITE_TITLE keeps only
            // SITE_TITLE, provided SITE_TITLE is not a platform-known name; the match is
            // case-insensitive.
            var fieldValues = oldEnvValues
                .Where(kv => !platformKnownKeys.Contains(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            if (fieldValues.Count > 0)
            {
                onLog?.Invoke($"[recreate] preserving {fieldValues.Count} user-set " +
                              $"schema-field value(s) across env refresh: {string.Join(", ", fieldValues.Keys.Take(8))}" +
                              (fieldValues.Count > 8 ? ", …" : ""));
            }

            // 5. Call CollectAsync with fresh request + infra info. The
            //    schema-field map carries the user's prior picks.
            var request = new InstallRequest(
                package,
                "",  // Not used by CollectAsync
                subdomain,
                baseDomain,
                instanceId,
                false,
                fieldValues.Count > 0 ? fieldValues : null,
                false,
                false);

            // CollectAsync builds the fresh env from the package, the request (which carries the
            // preserved field values, or null when there are none), the infra info and the new
            // instance context.
            var freshEnv = await _envProvider.CollectAsync(package, request, infraInfo, ctx, ct);

            // 6. Overlay user-set schema-field values LAST.
            var merged = new Dictionary<string, string>(freshEnv, StringComparer.OrdinalIgnoreCase);
            foreach (var (k, v) in fieldValues)
            {
                merged[k] = v;
            }

            // 6b. Contract-based packages store the canonical
            //     MELNEVEX_OIDC_CLIENT_ID/MELNEVEX_OIDC_CLIENT_SECRET pair in
            //     the SSO secret store. Overlay from SsoSecretStore so the
            //     refreshed sidecar carries the actual credentials the
            //     running app expects.
            if (package.IsContractBased
                && package.Schema?.Sso?.Enabled == true
                && _ssoSecretStore != null)
            {
                // Only contract-based packages with SSO enabled read the SSO store, and
                // BuildSsoVariables writes into merged directly.
                var ssoClient = await _ssoSecretStore.LoadAsync(instanceId, ct);
                if (ssoClient != null)
                {
                    SsoAwareDeploymentService.BuildSsoVariables(
                        merged, ssoClient, null,
                        appId, null, true);
                    onLog?.Invoke($"[recreate] overlaid OIDC client credentials from SsoSecretStore");
                }
                else
                {
                    onLog?.Invoke($"[recreate] WARNING: no SSO client found in SsoSecretStore; MELNEVEX_OIDC_CLIENT_ID/SECRET will be empty in the sidecar");
                    _logger.LogWarning(
                        "{InstanceId}: no SSO client in SsoSecretStore; OIDC handler will likely fail validation",
                        instanceId);
                }
            }

            // 6c. Per-app NATS credentials live in the per-app secrets
            //     catalog (NatsUser/NatsPassword). Mirror the OIDC overlay
            //     above: if the catalog has per-app NATS creds, make sure
            //     they end up in the sidecar.
            if (_secretCatalog != null)
            {
                var perAppSecrets = await _secretCatalog.LoadAsync(instanceId, ct);
                if (!string.IsNullOrEmpty(perAppSecrets?.NatsUser)
                    && !string.IsNullOrEmpty(perAppSecrets.NatsPassword))
                {
                    // Both single- and double-underscore spellings are set; in .NET configuration
                    // the double underscore maps to a NATS:USER section key. User and password
                    // must both be non-empty, otherwise merged keeps its collected values.
                    merged["NATS_USER"]     = perAppSecrets.NatsUser;
                    merged["NATS_PASSWORD"] = perAppSecrets.NatsPassword;
                    merged["NATS__USER"]     = perAppSecrets.NatsUser;
                    merged["NATS__PASSWORD"] = perAppSecrets.NatsPassword;
                    onLog?.Invoke("[recreate] overlaid NATS credentials from the secrets catalog");
                }
            }

            // 7. Write the refreshed sidecar.
            TryWriteInstallEnvSidecar(instanceId, merged, oldSidecar?.LegacyVariables);
            onLog?.Invoke($"[recreate] env sidecar refreshed ({merged.Count} keys, " +
                          $"policy={PlatformEnvVarCatalog.AllKnownVarNames().Count()} platform-known)");
            _logger.LogInformation(
                "{InstanceId}: install-env sidecar refreshed on recreate ({Count} keys)",
                instanceId, merged.Count);

            // The caller uses merged for backfilling while compose interpolation reads the sidecar
            // from disk, so the two agree only when the write above succeeded; the old sidecar's
            // legacy variables are carried forward.
            return merged;
        }
        catch (Exception ex)
        {
            onLog?.Invoke($"[recreate] WARNING: env refresh failed; existing install-env sidecar values will be used");
            _logger.LogError(ex,
                "{InstanceId}: env refresh failed; existing sidecar retained", instanceId);
            return null;
        }
    }

    /// <summary>
    /// Copies refreshed env values into the main service spec only
    /// when the original compose/package template did not declare them.
    /// Compose values and operator-set required fields are not mutated.
    /// </summary>
    internal static void MergePlatformEnvIntoSpecs(
        IReadOnlyList<ServiceSpec> specs,
        string? mainServiceName,
        IReadOnlyDictionary<string, string>? refreshedEnv,
        Action<string>? onLog,
        string logLabel = "[recreate]")
    {
        if (refreshedEnv == null || refreshedEnv.Count == 0) return;

        // The main service is chosen by name, else by the IsMain flag; when neither matches
        // nothing changes, and other services never receive backfilled keys.
        ServiceSpec? svc = specs.FirstOrDefault(s => s.ServiceName == mainServiceName)
            ?? specs.FirstOrDefault(s => s.IsMain);
        if (svc == null) return;

        var existingKeys = svc.Environment.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var backfilled = new List<string>();
        foreach (var (key, value) in refreshedEnv)
        {
            // A key is added only when the platform catalog knows it and the main service lacks
            // it, compared case-insensitively. Example: refreshed PG_HOST and PG_PASSWORD, both
            // catalog keys, with PG_HOST already declared adds only PG_PASSWORD. The spec's
            // Environment is changed in place.
            if (value == null) continue;
            if (!PlatformEnvVarCatalog.IsKnown(key)) continue;
            if (!existingKeys.Add(key)) continue;
            svc.Environment[key] = value;
            backfilled.Add(key);
        }

        if (backfilled.Count > 0 && onLog != null)
        {
            onLog($"{logLabel} compose template predates the current platform env contract; " +
                  $"added {string.Join(", ", backfilled)} to the main service env");
        }
    }

    /// <summary>
    /// Applies the user's image override from the catalog entry to the
    /// converted specs before they run.
    ///
    /// Operates on the main service in the specs collection,
    /// replacing its image when CurrentImage is non-empty.
    /// </summary>
    internal static ComposeToSpecsResult ApplyCurrentImageOverride(
        ComposeToSpecsResult specs,
        string? currentImage)
    {
        if (string.IsNullOrWhiteSpace(currentImage)) return specs;

        // Locate the main service.
        var main = specs.Services.FirstOrDefault(s => s.ServiceName == specs.MainService)
                   ?? specs.Services.FirstOrDefault(s => s.IsMain)
                   ?? specs.Services.FirstOrDefault();
        // The lookup adds a third fallback, the first service, so any non-empty service list
        // receives the override.
        if (main == null) return specs;

        // The main spec is copied with the new image and swapped in by reference, producing a new
        // result while the input specs object keeps its original list.
        var replaced = main with { Image = currentImage };
        var updated = specs.Services.Select(s => ReferenceEquals(s, main) ? replaced : s).ToList();

        return specs with { Services = updated };
    }

    private static InfrastructureSpec ResolveInfraSpec(
        PlatformAppDefinition package)
    {
        // With no schema or infra section every kind is disabled, every slot list is empty and the
        // mode is per-app.
        var infra = package.Schema?.Infra;
        return new InfrastructureSpec
        {
            Postgres = infra?.Postgres.Enabled == true,
            Redis = infra?.Redis.Enabled == true,
            Minio = infra?.Minio.Enabled == true,
            Nats = infra?.Nats.Enabled == true,
            PostgresSlots = infra?.Postgres.Slots?.ToList() ?? new List<string>(),
            RedisSlots = infra?.Redis.Slots?.ToList() ?? new List<string>(),
            MinioSlots = infra?.Minio.Slots?.ToList() ?? new List<string>(),
            NatsSlots = infra?.Nats.Slots?.ToList() ?? new List<string>(),
            Mode = infra?.Mode ?? "per-app",
        };
    }

    private static async Task ReProvisionPerAppCredentialsAsync(
        IPerAppInfraProvisioningService perAppInfra,
        string appSlug,
        string instanceId,
        InfrastructureSpec spec,
        Action<string>? onLog,
        CancellationToken ct)
    {
        // Flag and label carry the same four names; each enabled kind is re-provisioned in turn,
        // and its outcome is only written to the progress callback, never thrown.
        var slots = new List<(string Flag, string Label)>();
        if (spec.Postgres) slots.Add(("postgres", "postgres"));
        if (spec.Redis)    slots.Add(("redis",    "redis"));
        if (spec.Minio)    slots.Add(("minio",    "minio"));
        if (spec.Nats)     slots.Add(("nats",     "nats"));
        if (slots.Count == 0)
        {
            onLog?.Invoke("[recreate] no per-app infra to re-provision");
            return;
        }
        foreach (var (flag, label) in slots)
        {
            try
            {
                var (ok, diag) = await perAppInfra.ReProvisionAsync(appSlug, label, instanceId, ct);
                if (ok) onLog?.Invoke($"[recreate] re-provisioned per-app {flag} credentials");
                else onLog?.Invoke($"[recreate] WARNING: per-app {flag} re-provision failed: {diag ?? "(no diagnostic)"}");
            }
            catch (Exception ex)
            {
                onLog?.Invoke($"[recreate] WARNING: per-app {flag} re-provision threw: {ex.Message}");
            }
        }
    }

    private async Task<Func<string, string?>> BuildComposeLookupAsync(string instanceId, CancellationToken ct)
    {
        var sidecar = await LoadInstallEnvSidecarAsync(instanceId, ct);
        // Without a sidecar only the process environment is consulted, and the host env guard is
        // skipped too.
        if (sidecar == null)
        {
            _logger.LogWarning(
                "{InstanceId}: no install-env sidecar; compose interpolation will use Environment.GetEnvironmentVariable and will fail for ${{MELNEVEX_*}}/${{PG_*}}/${{MELNEVEX_OIDC_*}}. Re-install this app to recover.",
                instanceId);
            return name => Environment.GetEnvironmentVariable(name);
        }

        var defaultStorageRoot = await _configService.GetDefaultStorageRoot();
        var composeHostEnvPath = Path.Combine(defaultStorageRoot, ".env");
        string? hostEnvFilePath = composeHostEnvPath;

        // Precedence: sidecar env values, then legacy variables, then null for guarded platform
        // host names, then the process environment; null stored values fall through to the next
        // source.
        return name =>
        {
            if (sidecar.EnvValues.TryGetValue(name, out var v) && v != null) return v;
            if (sidecar.LegacyVariables != null
                && sidecar.LegacyVariables.TryGetValue(name, out var lv)
                && lv != null)
            {
                return lv;
            }
            if (PlatformHostEnvGuard.IsPlatformHostValue(name, hostEnvFilePath))
            {
                return null;
            }
            return Environment.GetEnvironmentVariable(name);
        };
    }

    private static bool IsValidSubdomain(string subdomain)
    {
        if (string.IsNullOrWhiteSpace(subdomain)) return false;
        // Examples: wiki and my-app pass; a (too short), -app, app- and Wiki fail; dotted names
        // such as team.docs pass because each label is checked on its own.
        if (subdomain.Length < 2 || subdomain.Length > 63) return false;
        return Regex.IsMatch(subdomain, @"^[a-z0-9]([a-z0-9-]*[a-z0-9])?(\.[a-z0-9]([a-z0-9-]*[a-z0-9])?)*$");
    }

    /// <summary>
    /// Scans a rendered compose YAML for the primary service's internal access
    /// port (8080 for .NET, 80 for nginx, etc.). Checks common .NET-style
    /// environment variables and falls back to the supplied default.
    /// </summary>
    private static int ExtractInternalPort(string compose, int defaultPort = 8080)
    {
        var lines = compose.Split('\n');
        bool inServices = false;

        // The first matching line in any service wins, not only in the main service; only lines
        // that begin with the variable name match, so list-style entries starting with a dash are
        // not read.
        foreach (var line in lines)
        {
            var trimmed = line.TrimStart();
            var indent = line.Length - trimmed.Length;

            // Detect top-level "services:" key
            if (indent == 0 && trimmed.EndsWith(':') && !trimmed.StartsWith('#'))
            {
                inServices = trimmed.StartsWith("services:", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            // Inside services block, scan for environment variables carrying port info
            if (inServices && indent >= 4)
            {
                // ASPNETCORE_URLS=http://+:8080  or  ASPNETCORE_URLS="http://*:8080"
                if (trimmed.StartsWith("ASPNETCORE_URLS", StringComparison.OrdinalIgnoreCase))
                {
                    var portMatch = System.Text.RegularExpressions.Regex.Match(line, @":(\d+)\s*$");
                    if (portMatch.Success && int.TryParse(portMatch.Groups[1].Value, out var port))
                        return port;
                }

                // ASPNETCORE_HTTP_PORTS=8080
                if (trimmed.StartsWith("ASPNETCORE_HTTP_PORTS", StringComparison.OrdinalIgnoreCase))
                {
                    var portMatch = System.Text.RegularExpressions.Regex.Match(line, @"\b(\d+)\b");
                    if (portMatch.Success && int.TryParse(portMatch.Groups[1].Value, out var port))
                        return port;
                }
            }
        }

        // With no match the supplied default is returned; DeployAppAsync passes the allocated host
        // port.
        return defaultPort;
    }
}
