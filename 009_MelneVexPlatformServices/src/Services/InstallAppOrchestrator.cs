/*
 * Installs one app instance from a package and returns an InstallResult. InstallAsync picks an
 * instance id and opens a per-instance operation through the operation service. InstallCoreAsync
 * then works through fixed stages: validate the request, undeploy the old instance on reinstall,
 * build the instance context, provision per-app infra, collect env values, run preflight, and
 * deploy through either the SSO deployer or the plain deployer. A failed deploy is held,
 * undeployed with data kept, or fully rolled back. After a successful deploy, credentials go into
 * the secret catalog and the NATS and Redis user catalogs are re-applied. The helpers for
 * subdomain and instance-id checks read installation records, the deployed catalog and the host
 * paths.
 */
using MelneVex.Licensing;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.AppStore;
using MelneVex.Platform.Services.Models;
using MelneVex.Platform.Services.Services.InstanceOperations;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Canonical implementation of <see cref="IInstallAppOrchestrator"/>:
/// preflight → per-app infra provisioning → <see cref="IPlatformEnvProvider"/>
/// → app deployer → SSO deployer → compensation on failure → secret
/// persistence. See that interface for the responsibility map.
/// </summary>
public sealed class InstallAppOrchestrator : IInstallAppOrchestrator
{
    /// <summary>
    /// Every collaborator is readonly and set once in the constructor. The class keeps no
    /// per-install state in fields; each install's data moves through parameters and locals.
    /// </summary>
    private readonly ILogger<InstallAppOrchestrator> _logger;
    private readonly IPerAppInfraProvisioningService _perAppInfra;
    private readonly IAppDeployer _deployer;
    private readonly ISsoAppDeployer _ssoDeployer;
    private readonly IPreflightChecker _preflight;
    private readonly PlatformEnvProvider _envProvider;
    private readonly IInfraRegistryService _infraRegistry;
    private readonly AppCatalogService _catalog;
    private readonly IAppSecretCatalog _secretCatalog;
    private readonly SsoSecretStore _ssoStore;
    private readonly IInstancePathResolver _paths;
    private readonly SystemConfigService _configService;
    private readonly IInstalledAppsService _installedApps;
    private readonly IInstanceOperationService _operations;

    /// <summary>
    /// Stores each dependency exactly as given. No argument is checked here, so a null dependency
    /// shows up only when the stage that uses it first runs.
    /// </summary>
    public InstallAppOrchestrator(
        ILogger<InstallAppOrchestrator> logger,
        IPerAppInfraProvisioningService perAppInfra,
        IAppDeployer deployer,
        ISsoAppDeployer ssoDeployer,
        IPreflightChecker preflight,
        PlatformEnvProvider envProvider,
        IInfraRegistryService infraRegistry,
        AppCatalogService catalog,
        IAppSecretCatalog secretCatalog,
        SsoSecretStore ssoStore,
        IInstancePathResolver paths,
        SystemConfigService configService,
        IInstalledAppsService installedApps,
        IInstanceOperationService operations)
    {
        _logger = logger;
        _perAppInfra = perAppInfra;
        _deployer = deployer;
        _ssoDeployer = ssoDeployer;
        _preflight = preflight;
        _envProvider = envProvider;
        _infraRegistry = infraRegistry;
        _catalog = catalog;
        _secretCatalog = secretCatalog;
        _ssoStore = ssoStore;
        _paths = paths;
        _configService = configService;
        _installedApps = installedApps;
        _operations = operations;
    }

    /// <summary>
    /// The instance id is resolved before the operation starts, because the operation service is
    /// keyed by that id. Both the owning caller and a caller that joins a live operation run
    /// InstallCoreAsync. Only the owner marks the operation complete, so only one outcome is
    /// recorded per operation.
    /// </summary>
    public async Task<InstallResult> InstallAsync(
        InstallRequest request,
        Action<string>? onLog = null,
        CancellationToken ct = default)
    {
        // This can throw after ten id collisions. That exception leaves InstallAsync before
        // BeginOrJoinAsync runs, so no operation is recorded for it.
        var instanceId = await ResolveInstanceIdAsync(request, request.Package.Manifest.AppId, onLog);
        onLog?.Invoke($"[orchestrator] instanceId resolved: {instanceId}");

        // Per-instance single-flight: the operation service decides
        // whether this call owns the operation or joins a live one.
        // Only the owner records the outcome.
        var opType = request.Reinstall
            ? (request.KeepData ? InstanceOperationType.Upgrade : InstanceOperationType.Reinstall)
            : InstanceOperationType.Install;
        // SSO identity and keep-data both follow the request's KeepData.
        var (operation, isOwner) = await _operations.BeginOrJoinAsync(
            instanceId, opType,
            preserveSsoIdentity: request.KeepData,
            keepData: request.KeepData,
            startedBy: "install-orchestrator",
            ct: ct);
        // InstallCoreAsync turns most errors into a failed result. The exceptions that still reach
        // this catch come from stages outside its inner try, such as cancellation during the
        // reinstall undeploy or a failure reading the base domain.
        try
        {
            var result = await InstallCoreAsync(request, onLog, ct, instanceId);
            if (isOwner)
            {
                // A returned failure, such as a preflight rejection, is recorded as unsuccessful
                // through result.Success, without any exception.
                await _operations.CompleteAsync(operation, result.Success, ct);
            }
            return result;
        }
        catch (Exception)
        {
            // The failure is recorded before the rethrow, so the operation is closed even when the
            // caller sees an exception. The bare throw keeps the original stack.
            if (isOwner)
                await _operations.CompleteAsync(operation, false, ct);
            throw;
        }
    }

    /// <summary>
    /// The checks that need no side effects come first and return early. Next comes the reinstall
    /// undeploy, which changes state, and then the instance context. Everything from reading the
    /// compose file to deploying sits in one try that maps cancellation and errors to failed
    /// results.
    /// </summary>
    private async Task<InstallResult> InstallCoreAsync(
        InstallRequest request,
        Action<string>? onLog,
        CancellationToken ct,
        string instanceId)
    {
        var package = request.Package;
        var appId = package.Manifest.AppId;
        // isContract decides throughout whether deployers get the resolved env map and contract
        // path, or the legacy variables map.
        var isContract = package.IsContractBased;

        onLog?.Invoke($"[orchestrator] starting install of {appId} (instance={instanceId}, image={request.ImageRef}, subdomain={request.Subdomain}, format={(isContract ? "contract" : "legacy")})");

        // These guards return before any undeploy or provisioning, so a bad request leaves every
        // existing instance untouched.
        if (string.IsNullOrWhiteSpace(request.ImageRef))
        {
            onLog?.Invoke("[orchestrator] no image selected");
            return new InstallResult(false, "No image selected. Pick a local image or upload a tarball first.");
        }
        if (string.IsNullOrWhiteSpace(request.Subdomain))
        {
            onLog?.Invoke("[orchestrator] empty subdomain");
            return new InstallResult(false, "Subdomain is required.");
        }
        // The exclusion is request.InstanceId, not the resolved id. A fresh install passes an
        // empty id, so every record counts. A reinstall passes its own id, so its own subdomain
        // does not block it. The check uses request.BaseDomain, while the context below uses the
        // configured LAN domain.
        if (await IsSubdomainTakenAsync(request.Subdomain, request.BaseDomain, request.InstanceId, ct))
        {
            onLog?.Invoke($"[orchestrator] subdomain {request.Subdomain} already in use");
            return new InstallResult(false,
                $"The subdomain '{request.Subdomain}' is already in use by another " +
                $"instance (including any leftover container from a failed install). " +
                $"Choose a different subdomain, or remove the conflicting instance first.");
        }

        // The install renders compose from the package template.
        // Contract apps carry a compose.yaml; legacy apps a
        // compose.yaml.template.
        if (string.IsNullOrEmpty(package.ComposeTemplatePath) || !File.Exists(package.ComposeTemplatePath))
        {
            // The compose file is checked before the reinstall undeploy. A package without one
            // therefore fails without tearing down the instance it was meant to replace.
            onLog?.Invoke($"[orchestrator] missing compose file at {package.ComposeTemplatePath}");
            return new InstallResult(false,
                "Package does not contain a compose file. The install path needs a Docker compose file to run " +
                "(either compose.yaml.template for the legacy format or compose.yaml + compose.contract.json for " +
                "the new contract format).");
        }

        // Reinstall flow: undeploy the existing instance first
        // (best-effort — if it's already gone that's fine), then deploy
        // a fresh instance with the same instanceId.
        //   - KeepData=false → persistent data is deleted; the app
        //     starts empty.
        //   - KeepData=true → data and the SSO secret are preserved.
        if (request.Reinstall && !string.IsNullOrWhiteSpace(instanceId))
        {
            // This branch runs only on reinstall with a non-blank id. A failed or throwing
            // undeploy is logged and the deploy goes ahead anyway.
            onLog?.Invoke($"[orchestrator] reinstall: undeploying existing instance {instanceId}" +
                (request.KeepData ? " (keeping data — version upgrade)" : ""));
            try
            {
                // Both flags come from KeepData. With KeepData true, data and the SSO secret are
                // kept. With KeepData false, persistent data is deleted and the SSO secret is not
                // preserved.
                var undeploy = await _ssoDeployer.UndeployWithSsoAsync(
                    instanceId, null, ct,
                    preserveSso: request.KeepData,
                    keepData: request.KeepData);
                if (undeploy.Success)
                {
                    onLog?.Invoke("[orchestrator] reinstall: old instance undeployed");
                }
                else
                {
                    // Tolerable (the old resources may already be gone).
                    onLog?.Invoke($"[orchestrator] reinstall: undeploy reported failure (continuing): {undeploy.Error}");
                    // A reported failure does not stop the install. A fresh deploy with the same
                    // instanceId follows right after.
                    _logger.LogWarning("Reinstall undeploy for {InstanceId} reported failure (continuing with deploy): {Error}", instanceId, undeploy.Error);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter excludes OperationCanceledException. This undeploy sits outside the
                // inner try, so a cancellation here escapes InstallCoreAsync and reaches the catch
                // in InstallAsync.
                onLog?.Invoke($"[orchestrator] reinstall: undeploy threw (continuing): {ex.Message}");
                _logger.LogWarning(ex, "Reinstall undeploy for {InstanceId} threw (continuing with deploy)", instanceId);
            }
        }

        // Resolve the board-wide LAN base domain.
        var baseDomain = await _configService.GetBaseLanDomain();

        // context is declared before the try so it stays in scope afterwards. Because the catch
        // always returns, it is definitely assigned after this block.
        InstanceContext context;
        try
        {
            // Path resolution and directory setup problems surface here as exceptions. They are
            // turned into a storage-path error before any infra is provisioned.
            context = await InstanceContext.CreateAsync(appId, instanceId, request.Subdomain, baseDomain, _paths);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Install: failed to compute instance context for {AppId}/{InstanceId}", appId, instanceId);
            return new InstallResult(false, "Failed to prepare the instance's host storage paths. Check that the dataRoot and secrets paths are configured and reachable from the platform process.");
        }

        onLog?.Invoke($"[orchestrator] instance context: dataDir={context.DataDir}, secrets={context.SecretsHostPath}");

        // Any exception from here to the deploy result becomes a failed InstallResult instead of
        // propagating. None of these catch paths performs a rollback.
        try
        {
            // The read honours ct, so a cancellation during the read lands in the
            // OperationCanceledException catch below.
            var composeYaml = await File.ReadAllTextAsync(package.ComposeTemplatePath, ct);
            onLog?.Invoke($"[orchestrator] loaded compose template ({composeYaml.Length} bytes) from {package.ComposeTemplatePath} (package source, read-only — each instance gets its own rendered copy at apps/{instanceId}/compose/compose.yaml)");

            // ---------------------------------------------------------
            // Per-app infra provisioning
            // ---------------------------------------------------------
            var capabilities = BuildCapabilities(package);

            // With no schema or no infra block, every flag is false, every slot list is empty and
            // Mode is "per-app". ToList gives the spec its own copy of each slot list.
            var infraRequirements = package.Schema?.Infra;
            var spec = new InfrastructureSpec
            {
                Postgres = infraRequirements?.Postgres.Enabled ?? false,
                Redis    = infraRequirements?.Redis.Enabled    ?? false,
                Minio    = infraRequirements?.Minio.Enabled    ?? false,
                Nats     = infraRequirements?.Nats.Enabled     ?? false,
                PostgresSlots = infraRequirements?.Postgres.Slots?.ToList() ?? new(),
                RedisSlots    = infraRequirements?.Redis.Slots?.ToList()    ?? new(),
                MinioSlots    = infraRequirements?.Minio.Slots?.ToList()    ?? new(),
                NatsSlots     = infraRequirements?.Nats.Slots?.ToList()     ?? new(),
                Mode          = infraRequirements?.Mode ?? "per-app"
            };

            // This stays null when nothing is requested. Env collection and secret saving receive
            // null and leave the infra values out.
            InfraConnectionInfo? infraConnection = null;
            if (spec.AnyRequested)
            {
                _logger.LogInformation("Install: provisioning per-app infra for {AppId} (pg={Pg} redis={Redis} minio={Minio} nats={Nats})",
                    appId, spec.Postgres, spec.Redis, spec.Minio, spec.Nats);

                // In shared mode the registry check runs before ProvisionAsync. A backend that is
                // missing or down stops the install before any per-app provisioning happens.
                if (spec.IsSharedMode)
                {
                    // Shared-infra apps: every requested infra type must
                    // be recorded and running in the infra registry.
                    var (sharedOk, sharedMessage) = await EnsureSharedInfraReadyAsync(spec, onLog, ct);
                    if (!sharedOk)
                    {
                        // sharedMessage lists every failing backend, separated by semicolons. It
                        // is appended after the fixed operator guidance.
                        _logger.LogWarning("Install aborted for {AppId}: shared infra not ready — {Message}",
                            appId, sharedMessage);
                        return new InstallResult(false,
                            "Shared infrastructure is not ready for containerized apps. " +
                            "Go to /admin/infra to check the status and error details, then retry.\n\n" +
                            sharedMessage);
                    }

                    onLog?.Invoke("[orchestrator] shared infra ready");
                }

                // A null result fails the whole install. A non-null result is then checked type by
                // type through its Outcomes.
                var prov = await _perAppInfra.ProvisionAsync(appId, instanceId, request.Subdomain, spec, ct);
                if (prov == null)
                {
                    return new InstallResult(false, $"Failed to provision per-app infrastructure for {appId}.");
                }
                foreach (var (type, outcome) in prov.Outcomes)
                {
                    // Types that were not attempted are skipped silently. They never block the
                    // install and are never logged.
                    if (!outcome.Attempted) continue;
                    if (outcome.Created)
                    {
                        // The type names matched below are exact, case-sensitive strings. Only
                        // "PostgreSQL" and "Redis" are fatal; any other name falls to the warning
                        // branch.
                        onLog?.Invoke($"[orchestrator] per-app {type}: provisioned");
                    }
                    else if (type is "PostgreSQL" or "Redis")
                    {
                        // Fatal for PostgreSQL and Redis: the app cannot
                        // start without its role/database. MinIO / NATS
                        // failures below stay soft (warn + proceed).
                        var msg = $"Per-app {type} provisioning FAILED for {appId}: {outcome.Error ?? "unknown error"}. " +
                                  $"The app cannot start without a {type} role/database. " +
                                  $"Fix the underlying issue and retry the install.";
                        // The method returns on the first fatal outcome in iteration order.
                        // Outcomes after it are neither logged nor checked.
                        onLog?.Invoke($"[orchestrator] per-app {type}: FAILED — {outcome.Error}");
                        return new InstallResult(false, msg);
                    }
                    else
                    {
                        // Soft failures still let the install continue. The app then gets whatever
                        // connection values prov.Info holds for that type.
                        onLog?.Invoke($"[orchestrator] WARNING: per-app {type} provisioning failed: {outcome.Error}");
                    }
                }
                foreach (var warning in prov.Warnings)
                {
                    onLog?.Invoke($"[orchestrator] WARNING: {warning}");
                }
                // infraConnection is assigned only after every attempted outcome has been
                // accepted.
                infraConnection = prov.Info;
            }
            else
            {
                onLog?.Invoke("[orchestrator] no infra requested by package");
            }

            // ---------------------------------------------------------
            // PlatformEnvProvider builds the variables map for BOTH
            // legacy and contract paths.
            // ---------------------------------------------------------
            var envValues = await _envProvider.CollectAsync(
                package, request, infraConnection, context, ct);
            // The doubled braces print as literal braces, so the legacy format appears as "legacy
            // {}" in the log.
            onLog?.Invoke($"[orchestrator] collected {envValues.Count} values " +
                          $"(format={(isContract ? "contract .env" : "legacy {{}}")})");

            // ---------------------------------------------------------
            // Preflight: inventory check before deploy, so a
            // misconfigured package never half-deploys. The human-
            // readable report goes into the install result.
            // ---------------------------------------------------------
            var preflightCtx = new PreflightContext(
                composeYaml,
                Array.Empty<string>(),
                isContract
                    ? (IReadOnlyList<string>)envValues.Keys.ToList()
                    : Array.Empty<string>(),
                isContract ? package.ContractPath : null,
                capabilities,
                package.Schema?.Fields
                    ?.Where(f => string.IsNullOrEmpty(f.InjectFrom))
                    .Select(f => f.Name)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .ToList());

            // The context sends env keys and the contract path only for contract packages; legacy
            // packages get an empty list and null. The last list names the schema fields that have
            // no InjectFrom and a non-empty name.
            var preflight = await _preflight.CheckAsync(preflightCtx);
            // Only critical findings block the deploy. Other findings are neither returned nor
            // logged on success.
            if (preflight.HasCritical)
            {
                onLog?.Invoke($"[orchestrator] preflight failed");
                // The same human-readable report goes to the log and into the returned error text.
                _logger.LogError("Preflight failed for {AppId}:\n{Report}",
                    appId, preflight.ToHumanReadable());
                return new InstallResult(false,
                    "Preflight check failed. Fix the issues below and try again:\n\n" +
                    preflight.ToHumanReadable());
            }
            onLog?.Invoke("[orchestrator] preflight passed");

            // ---------------------------------------------------------
            // Deploy via the right deployer for the package's SSO
            // opt-in state.
            // ---------------------------------------------------------
            var ssoSchema = package.Schema?.Sso;
            // A missing schema, a missing Sso block or Enabled not set to true all send the
            // install to the plain deployer below.
            if (ssoSchema?.Enabled == true)
            {
                // The default auth label appears only in this log line; ClientAuthMethod goes to
                // the deployer as-is, even when null. In the request, contract apps use
                // ComposeFilePath and fall back to ComposeTemplatePath, while legacy apps pass the
                // template's text. Scopes are joined with spaces, so ["openid","profile"] becomes
                // "openid profile", and an empty list becomes null. The contract file is read
                // twice, once for secret names and once for roles.
                onLog?.Invoke($"[orchestrator] routing through SSO deployer (auth={ssoSchema.ClientAuthMethod ?? "client_secret_basic"})");

                // Contract apps hand the contract path, the resolved env
                // map and the declared roles to the deployer; legacy apps
                // pass the {{var}} map instead.
                var sso = await _ssoDeployer.DeployWithSsoAsync(new SsoDeployRequest
                {
                    AppId = appId,
                    InstanceId = instanceId,
                    Subdomain = request.Subdomain,
                    BaseDomain = request.BaseDomain,
                    ComposeTemplate = isContract ? package.ComposeFilePath ?? package.ComposeTemplatePath! : composeYaml,
                    // Legacy {{var}} map only — contract apps pass nothing here.
                    Variables = isContract ? null : new Dictionary<string, string>(envValues, StringComparer.OrdinalIgnoreCase),
                    ContractPath = isContract ? package.ContractPath : null,
                    // Contract apps: the resolved envelope map + which
                    // keys are secrets.
                    EnvValues = isContract ? envValues : null,
                    EnvSecrets = isContract
                        ? ResolveSecretNames(package.ContractPath)
                        : null,
                    DeclaredRoles = isContract
                        ? ReadDeclaredRoles(package.ContractPath)
                        : null,
                    ClientAuthMethod = ssoSchema.ClientAuthMethod,
                    Scopes = ssoSchema.Scopes is { Count: > 0 }
                        ? string.Join(" ", ssoSchema.Scopes)
                        : null,
                    TrustedCaPath = "/etc/ssl/certs/melnevex-root-ca.crt",
                    Image = request.ImageRef,
                    KeepOnFailure = request.KeepOnFailure,
                    // A failed upgrade must not delete persistent data.
                    KeepData = request.KeepData,
                    InfraNeeds = ResolveInfraNeeds(package.Schema?.Infra),
                }, onLog, ct);

                // No rollback happens here. KeepOnFailure and KeepData are passed to the SSO
                // deployer, and Held reports that either flag was set.
                if (!sso.Success)
                {
                    onLog?.Invoke($"[orchestrator] SSO deploy failed: {sso.Error}");
                    _logger.LogError("SSO install failed for {AppId}: {Error}", appId, sso.Error);
                    return new InstallResult(false, sso.Error!,
                        PrimaryContainerName: sso.PrimaryContainerName,
                        PrimaryContainerNameResolvedFromCompose: sso.PrimaryContainerNameResolvedFromCompose,
                        RenderedCompose: sso.RenderedCompose,
                        InstanceId: instanceId,
                        KeepResources: request.KeepOnFailure || request.KeepData);
                }

                onLog?.Invoke($"[orchestrator] SSO deploy succeeded: domain={sso.Domain} port={sso.Port}");
                // Secrets are saved only after a successful deploy. Domain is asserted non-null
                // because a successful SSO deploy is expected to return one.
                await TrySaveSecretsAsync(instanceId, appId, request.Subdomain, sso.Domain!, sso.SsoClientId, infraConnection, onLog);
                return new InstallResult(true, null,
                    sso.Domain, sso.Port,
                    PrimaryContainerName: sso.PrimaryContainerName,
                    PrimaryContainerNameResolvedFromCompose: sso.PrimaryContainerNameResolvedFromCompose,
                    RenderedCompose: sso.RenderedCompose,
                    SsoClientId: sso.SsoClientId,
                    InstanceId: instanceId);
            }

            // As on the SSO path, contract apps pass the compose file's path and legacy apps the
            // template's text. It sends no DeclaredRoles or KeepData, and ct is not handed to
            // DeployAppAsync.
            onLog?.Invoke($"[orchestrator] routing through plain (non-SSO) deployer (format={(isContract ? "contract" : "legacy")})");
            var plain = await _deployer.DeployAppAsync(new AppDeployRequest
            {
                AppId = appId,
                InstanceId = instanceId,
                ComposeTemplate = isContract ? package.ComposeFilePath ?? package.ComposeTemplatePath! : composeYaml,
                // Legacy {{var}} map only — contract apps pass nothing here.
                Variables = isContract ? null : new Dictionary<string, string>(envValues, StringComparer.OrdinalIgnoreCase),
                Subdomain = request.Subdomain,
                ContractPath = isContract ? package.ContractPath : null,
                EnvValues = isContract ? envValues : null,
                EnvSecrets = isContract
                    ? ResolveSecretNames(package.ContractPath)
                    : null,
                Image = request.ImageRef,
                KeepOnFailure = request.KeepOnFailure,
                InfraNeeds = ResolveInfraNeeds(package.Schema?.Infra),
            }, onLog);

            // KeepOnFailure is checked first, so a request that sets both KeepOnFailure and
            // KeepData is held without any undeploy.
            if (!plain.Success)
            {
                // Failed deploy: KeepOnFailure holds the resources for
                // diagnosis; an upgrade (KeepData) undeploys while keeping
                // data; a fresh install rolls back everything it created.
                onLog?.Invoke($"[orchestrator] deploy failed: {plain.Error}");
                _logger.LogError("Install failed for {AppId}: {Error}", appId, plain.Error);
                if (request.KeepOnFailure)
                {
                    onLog?.Invoke($"[orchestrator] keep-on-failure: leaving resources for {instanceId} in place (inspect, then clean up on the job page)");
                    return new InstallResult(false, plain.Error!,
                        PrimaryContainerName: plain.PrimaryContainerName,
                        PrimaryContainerNameResolvedFromCompose: plain.PrimaryContainerNameResolvedFromCompose,
                        RenderedCompose: plain.RenderedCompose,
                        InstanceId: instanceId,
                        KeepResources: true);
                }
                // Upgrades keep the app's data: the failed new version is
                // undeployed with data retention.
                if (request.KeepData)
                {
                    onLog?.Invoke($"[orchestrator] upgrade failed; keeping data for {instanceId} — roll back to the previous version or retry from the job page");
                    try
                    {
                        // Keep removes the failed deployment but leaves volumes and data. The
                        // returned message replaces plain.Error with fixed text.
                        var cleanup = await _deployer.UndeployAppAsync(instanceId, null, UndeployDataHandling.Keep);
                        if (!cleanup.Success)
                            onLog?.Invoke($"[orchestrator] cleanup incomplete: {cleanup.Error}");
                    }
                    catch (Exception cleanupEx)
                    {
                        // A throwing cleanup is logged and swallowed, and the upgrade result is
                        // still returned as held.
                        _logger.LogError(cleanupEx,
                            "[orchestrator] Keep-data cleanup of failed upgrade for {InstanceId} reported failure; resources may leak", instanceId);
                    }
                    return new InstallResult(false,
                        "Upgrade failed — the app's data, volumes, and login are INTACT. Roll back to the previous version or retry from the job page.",
                        PrimaryContainerName: plain.PrimaryContainerName,
                        PrimaryContainerNameResolvedFromCompose: plain.PrimaryContainerNameResolvedFromCompose,
                        RenderedCompose: plain.RenderedCompose,
                        InstanceId: instanceId,
                        KeepResources: true);
                }
                // This is reached only when neither KeepOnFailure nor KeepData is set.
                onLog?.Invoke($"[orchestrator] install failed; rolling back all side effects for {instanceId}");
                try
                {
                    // Explicit delete: fresh installs own zero state.
                    var cleanup = await _deployer.UndeployAppAsync(
                        instanceId, null, UndeployDataHandling.Delete);
                    if (!cleanup.Success)
                        onLog?.Invoke($"[orchestrator] rollback incomplete: {cleanup.Error}");
                }
                catch (Exception cleanupEx)
                {
                    _logger.LogError(cleanupEx,
                        "[orchestrator] Rollback of failed install for {InstanceId} reported failure; resources may leak", instanceId);
                }
                // Unlike the two branches above, this result does not set Held and passes the
                // deployer's own error through.
                return new InstallResult(false, plain.Error!,
                    PrimaryContainerName: plain.PrimaryContainerName,
                    PrimaryContainerNameResolvedFromCompose: plain.PrimaryContainerNameResolvedFromCompose,
                    RenderedCompose: plain.RenderedCompose,
                    InstanceId: instanceId);
            }

            onLog?.Invoke($"[orchestrator] deploy succeeded: domain={plain.Domain} port={plain.Port}");
            // The plain path passes no client id to TrySaveSecretsAsync, so the saved record has
            // empty SSO fields even though the result carries plain.SsoClientId.
            await TrySaveSecretsAsync(instanceId, appId, request.Subdomain, plain.Domain!, null, infraConnection, onLog);
            return new InstallResult(true, null,
                plain.Domain, plain.Port,
                PrimaryContainerName: plain.PrimaryContainerName,
                PrimaryContainerNameResolvedFromCompose: plain.PrimaryContainerNameResolvedFromCompose,
                RenderedCompose: plain.RenderedCompose,
                SsoClientId: plain.SsoClientId,
                InstanceId: instanceId);
        }
        catch (OperationCanceledException)
        {
            // This covers cancellation anywhere in the inner try, including inside a deployer. The
            // method returns instead of rethrowing, so InstallAsync records the outcome as a plain
            // failure.
            onLog?.Invoke($"[orchestrator] install was cancelled (outcome unknown)");
            _logger.LogWarning("Install for {AppId} was cancelled (outcome unknown — verify state)", appId);
            return new InstallResult(false, "Install cancelled. The server may have completed the work — verify the app state before retrying.");
        }
        catch (Exception ex)
        {
            // Only the exception message reaches the caller. No undeploy or rollback runs for
            // resources created before the exception.
            onLog?.Invoke($"[orchestrator] unhandled exception: {ex.Message}");
            _logger.LogError(ex, "Install orchestrator: unhandled exception for {AppId}", appId);
            return new InstallResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Persist the provisioned connection info + SSO credentials into
    /// the encrypted secrets catalog, then re-apply the NATS and Redis
    /// user catalogs. This is best-effort — the app is already running,
    /// so any failure is logged as a warning and the install still
    /// returns success.
    /// </summary>
    private async Task TrySaveSecretsAsync(
        string instanceId, string appId, string subdomain, string domain,
        string? ssoClientId, InfraConnectionInfo? infra,
        Action<string>? onLog)
    {
        // The order is: load SSO data, build the record, save it, then apply NATS users and then
        // Redis users. Each apply has its own try, so one failing does not skip the other. If the
        // save itself throws, the outer catch skips both applies.
        try
        {
            // SSO credentials are stored under the same instanceId —
            // pull them back to fold into the catalog record.
            string ssoClientSecret = "", ssoAuthority = "", ssoRedirectUri = "", ssoScopes = "";
            if (!string.IsNullOrEmpty(ssoClientId))
            {
                // The store is keyed by instanceId, the same key the record is saved under.
                var sso = await _ssoStore.LoadAsync(instanceId);
                if (sso is not null)
                {
                    ssoClientSecret = sso.ClientSecret;
                    ssoAuthority = sso.Authority;
                    ssoRedirectUri = sso.RedirectUri;
                    ssoScopes = sso.Scopes;
                }
            }

            // AppName is filled with appId. No separate display name is available to this method.
            var record = new AppSecretRecord
            {
                InstanceId       = instanceId,
                AppId            = appId,
                AppName          = appId,
                Domain           = domain,
                SsoClientId      = ssoClientId ?? "",
                SsoClientSecret  = ssoClientSecret,
                SsoAuthority     = ssoAuthority,
                SsoRedirectUri   = ssoRedirectUri,
                SsoScopes        = ssoScopes,
            };

            // With no infra connection, the record keeps its default values for every infra field.
            if (infra is not null)
            {
                record.PgHost     = infra.PgHost;
                record.PgPort     = infra.PgPort;
                record.PgDatabase = infra.PgDatabase;
                record.PgUser     = infra.PgUser;
                record.PgPassword = (string)infra.PgPassword;

                record.RedisHost     = infra.RedisHost;
                record.RedisPort     = infra.RedisPort;
                record.RedisDb       = infra.RedisDb;
                record.RedisUser     = infra.RedisUser;
                record.RedisPassword = infra.RedisPassword;

                record.MinioEndpoint  = infra.MinioEndpoint;
                record.MinioBucket    = infra.MinioBucket;
                record.MinioAccessKey = infra.MinioAccessKey;
                record.MinioSecretKey = infra.MinioSecretKey;

                record.NatsUrl      = infra.NatsUrl;
                record.NatsUser     = infra.NatsUser;
                record.NatsPassword = infra.NatsPassword;
                record.NatsToken    = infra.NatsToken;
            }

            // The save comes before the catalog applies, because those applies work from the
            // stored records.
            await _secretCatalog.SaveAsync(record);
            onLog?.Invoke("[orchestrator] secrets saved to encrypted catalog");

            // Materialise the NATS users catalog. Non-fatal on failure —
            // the next apply picks up the state.
            try
            {
                var natsUsersResult = await _infraRegistry.ApplyNatsUsersAsync();
                onLog?.Invoke($"[orchestrator] {natsUsersResult}");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ApplyNatsUsersAsync failed after saving secrets for {InstanceId} (non-fatal; next apply picks it up)", instanceId);
                onLog?.Invoke($"[orchestrator] warning: NATS users apply failed ({ex.Message})");
            }

            // Materialise the Redis users catalog. Non-fatal on failure —
            // the next apply picks up the state.
            try
            {
                var redisUsersResult = await _infraRegistry.ApplyRedisUsersAsync();
                onLog?.Invoke($"[orchestrator] {redisUsersResult}");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "ApplyRedisUsersAsync failed after saving secrets for {InstanceId} (non-fatal; next apply picks it up)", instanceId);
                onLog?.Invoke($"[orchestrator] warning: Redis users apply failed ({ex.Message})");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save secrets to catalog for {InstanceId} (app is running; only the secrets UI is affected)", instanceId);
            onLog?.Invoke($"[orchestrator] warning: could not save secrets to catalog ({ex.Message})");
        }
    }

    /// <summary>
    /// Pick the <c>instanceId</c> this install will operate on.
    ///
    /// <para>
    /// **Reinstall path** (caller already supplied a non-empty
    /// <see cref="InstallRequest.InstanceId"/>): the id is reused
    /// verbatim, which preserves catalog rows, secrets, and data.
    /// </para>
    ///
    /// <para>
    /// **Fresh-install path**: `{appId}-{12 hex chars}` from a new
    /// GUID. A candidate is rejected if any lingering state for it
    /// exists (see <see cref="IsInstanceIdTakenAsync"/>).
    /// </para>
    ///
    /// <para>
    /// The collision guard bails after 10 attempts instead of
    /// retrying forever. Running out of attempts means something
    /// else is wrong (e.g. stale directories that were never cleaned
    /// up).
    /// </para>
    /// </summary>
    private async Task<string> ResolveInstanceIdAsync(
        InstallRequest request, string appId, Action<string>? onLog)
    {
        // A whitespace-only id counts as absent and triggers generation.
        if (!string.IsNullOrWhiteSpace(request.InstanceId))
        {
            return request.InstanceId!;
        }

        const int maxAttempts = 10;
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            // The "N" format gives 32 hex digits with no hyphens, and the first 12 are kept. For
            // appId "notes", a candidate looks like "notes-3f9a0c1b2d4e".
            var generated = Guid.NewGuid().ToString("N").Substring(0, 12);
            var candidate = appId + "-" + generated;

            // A candidate is rejected if any leftover directory, SSO file or secret record exists
            // for it.
            var collision = await IsInstanceIdTakenAsync(candidate);
            if (!collision)
            {
                onLog?.Invoke($"[orchestrator] generated instanceId {candidate}");
                _logger.LogInformation("Install: generated instanceId {InstanceId} for app {AppId}", candidate, appId);
                return candidate;
            }

            _logger.LogWarning(
                "Install: generated instanceId {Candidate} collided on attempt {Attempt}/{Max}; regenerating",
                candidate, attempt + 1, maxAttempts);
        }

        // This escapes InstallAsync before any operation is opened, so the caller sees the
        // exception directly.
        throw new InvalidOperationException(
            $"Failed to generate a unique instanceId for app '{appId}' " +
            $"after {maxAttempts} attempts. GUID entropy is not the " +
            $"problem — something else is wrong (e.g. the storage " +
            $"root is full of stale directories that were never " +
            $"cleaned up by uninstall). Check {nameof(IsInstanceIdTakenAsync)} " +
            $"and consider running a stale-directory purge.");
    }

    /// <summary>
    /// Whether a subdomain is NOT in use, for form-time validation.
    /// Never-throwing wrapper over <see cref="IsSubdomainTakenAsync"/>.
    /// A check failure resolves to <c>false</c> so a flaky platform
    /// never reports a taken subdomain as free.
    /// </summary>
    public async Task<bool> CheckSubdomainAvailableAsync(string subdomain, string baseDomain, string? excludeInstanceId, CancellationToken ct)
    {
        // Null inputs are coerced to empty strings. IsSubdomainTakenAsync already maps listing
        // failures to "taken"; this catch covers anything that still escapes. Both paths report
        // the subdomain as unavailable.
        try
        {
            return !await IsSubdomainTakenAsync(subdomain ?? "", baseDomain ?? "", excludeInstanceId, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[orchestrator] subdomain availability check failed — treating as unavailable");
            return false;
        }
    }

    // Taken = another installation record owns this subdomain, OR a
    // deployed catalog entry of a still-installed instance serves this
    // FQDN. Any failure treats the subdomain as in use.
    private async Task<bool> IsSubdomainTakenAsync(string subdomain, string baseDomain, string? excludeInstanceId, CancellationToken ct)
    {
        // The label and the base domain are trimmed and lower-cased. For example, " Notes " with
        // base "Home.Lan" becomes "notes" and "notes.home.lan". With an empty base domain, the
        // FQDN is just the label.
        var sanitized = (subdomain ?? "").Trim().ToLowerInvariant();
        var fqdn = string.IsNullOrWhiteSpace(baseDomain)
            ? sanitized
            : sanitized + "." + baseDomain.Trim().ToLowerInvariant();
        try
        {
            // A null list is treated as empty, so the check goes on with no installation records.
            var installations = await _installedApps.ListAsync(ct) ?? Array.Empty<InstalledAppRecord>();
            // Installation records are compared against the bare label, not the FQDN. A null
            // excludeInstanceId excludes only records whose InstanceId is also null.
            if (installations.Any(i =>
                    string.Equals(i.Subdomain, sanitized, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(i.InstanceId, excludeInstanceId, StringComparison.OrdinalIgnoreCase)))
                return true;

            // Catalog entries only count while an installation record
            // for that instance is still present.
            var presentInstanceIds = installations.Select(i => i.InstanceId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var deployed = await _catalog.ListDeployedAsync();
            // Catalog entries are compared against the full FQDN, not the bare label.
            if (deployed.Any(e =>
                    string.Equals(e.Domain, fqdn, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(e.InstanceId, excludeInstanceId, StringComparison.OrdinalIgnoreCase) &&
                    presentInstanceIds.Contains(e.InstanceId)))
                return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[orchestrator] subdomain availability check failed — treating as in-use");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Whether this instanceId is safe to claim for a NEW install: no
    /// non-empty instance directory, no leftover SSO client, no
    /// surviving secret record.
    ///
    /// <para>
    /// Called only on the FRESH-install path — reinstall callers
    /// supply their own instanceId and skip this guard entirely.
    /// </para>
    /// </summary>
    private async Task<bool> IsInstanceIdTakenAsync(string candidate)
    {
        // The checks run in order: a non-empty instance directory, an SSO client file, then a
        // secret record. An empty directory alone does not block the candidate.
        var instanceRoot = await _paths.GetInstanceRootAsync(candidate);
        if (Directory.Exists(instanceRoot))
        {
            try
            {
                // Any file or subdirectory inside the directory marks the candidate as taken.
                if (Directory.EnumerateFileSystemEntries(instanceRoot).Any())
                {
                    return true;
                }
            }
            catch (IOException)
            {
                // Unreadable directory — treat as taken. We can't be
                // sure it's empty, so refuse to overwrite its
                // contents.
                return true;
            }
        }

        try
        {
            var recordPath = await _paths.GetSecretsHostPathAsync(candidate);
            // For a record path "<root>/a/b.json", appDir is "<root>/a" and the secrets root is
            // "<root>". The file checked is "<root>/sso/<candidate>.json".
            var appDir = Path.GetDirectoryName(recordPath) ?? string.Empty;

            // The SSO client lives in the secrets root under `sso/`,
            // keyed by instanceId. The secrets root is the grandparent
            // of the secrets record path.
            if (!string.IsNullOrEmpty(appDir))
            {
                var secretsRoot = Path.GetDirectoryName(appDir) ?? string.Empty;
                if (!string.IsNullOrEmpty(secretsRoot))
                {
                    var ssoPath = Path.Combine(secretsRoot, "sso", candidate + ".json");
                    if (File.Exists(ssoPath))
                        return true;
                }
            }
        }
        catch (IOException)
        {
            // Only IOException is mapped to "taken". Any other exception propagates through
            // ResolveInstanceIdAsync.
            return true;
        }

        try
        {
            // An existing secret record, or one that can't be read,
            // marks the instanceId as taken.
            var existing = await _secretCatalog.LoadAsync(candidate);
            if (existing is not null)
                return true;
        }
        catch (IOException)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Map a package contract's <c>sso.roles</c> into the request's
    /// DeclaredRoles. Returns null when there's no contract, it can't
    /// be read, or it declares none.
    /// </summary>
    private static List<ComposeContractRole>? ReadDeclaredRoles(string? contractPath)
    {
        // A missing path, a missing file, any read or parse error, and an empty role list all give
        // null. The deployer therefore never receives an empty list.
        if (string.IsNullOrEmpty(contractPath) || !File.Exists(contractPath))
            return null;
        try
        {
            // Properties are matched case-insensitively, so "SSO" and "sso" both map to the Sso
            // property.
            var json = File.ReadAllText(contractPath);
            var contract = System.Text.Json.JsonSerializer.Deserialize<ComposeContract>(json,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var roles = contract?.Sso?.Roles;
            return roles is { Count: > 0 } ? roles : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Secret env-var names the package contract declares in
    /// <c>env.secrets</c>. Empty when the package has no contract or
    /// declares none.</summary>
    private static List<string> ResolveSecretNames(string? contractPath)
    {
        // This always returns a new list and never null. Every failure gives an empty list.
        if (string.IsNullOrEmpty(contractPath) || !File.Exists(contractPath))
        {
            return new List<string>();
        }

        try
        {
            var json = File.ReadAllText(contractPath);
            var contract = System.Text.Json.JsonSerializer.Deserialize<ComposeContract>(json,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The list is copied with ToList, so the caller does not share the contract's
            // collection.
            return contract?.Env?.Secrets?.ToList() ?? new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Map an app's <c>infra</c> block into the list of shared-infra
    /// module names the deployer uses. Returns only enabled modules, in
    /// a fixed order (postgres, redis, minio, nats); an empty list means
    /// the app uses no shared infra.
    /// </summary>
    private static IReadOnlyList<string> ResolveInfraNeeds(InfraRequirements? infra)
    {
        // The order is fixed no matter how the schema is laid out. For example, Postgres and NATS
        // enabled gives ["postgres", "nats"].
        var needs = new List<string>();
        if (infra?.Postgres.Enabled == true) needs.Add("postgres");
        if (infra?.Redis.Enabled    == true) needs.Add("redis");
        if (infra?.Minio.Enabled    == true) needs.Add("minio");
        if (infra?.Nats.Enabled     == true) needs.Add("nats");
        return needs;
    }

    private static PackageCapabilities BuildCapabilities(PlatformAppDefinition package)
    {
        // The slot lists are passed through as the schema holds them and are not copied, unlike
        // the InfrastructureSpec above.
        var infra = package.Schema?.Infra;
        var sso = package.Schema?.Sso;

        return new PackageCapabilities(
            Postgres: infra?.Postgres.Enabled ?? false,
            Redis: infra?.Redis.Enabled ?? false,
            Minio: infra?.Minio.Enabled ?? false,
            Nats: infra?.Nats.Enabled ?? false,
            Sso: sso?.Enabled ?? false,
            PostgresSlots: infra?.Postgres.Slots,
            RedisSlots: infra?.Redis.Slots,
            MinioSlots: infra?.Minio.Slots,
            NatsSlots: infra?.Nats.Slots);
    }

    /// <summary>
    /// Fold the resolved infra connection values into the caller's
    /// variables map, overwriting any existing keys of the same name.
    /// </summary>
    internal static void MergeInfraPlaceholders(
        IDictionary<string, string> variables,
        InfraConnectionInfo info)
    {
        // Every key is written on each call, overwriting existing entries. Whether a key differing
        // only in case is replaced depends on the comparer of the dictionary passed in. Numeric
        // ports and the Redis db index are converted to strings.
        variables["pgHost"]              = info.PgHost;
        variables["pgPort"]              = info.PgPort.ToString();
        variables["pgDatabase"]          = info.PgDatabase;
        variables["pgUser"]              = info.PgUser;
        variables["pgPassword"]          = (string)info.PgPassword;
        variables["pgConnectionString"]  = info.PgConnectionString;

        variables["redisHost"]           = info.RedisHost;
        variables["redisPort"]           = info.RedisPort.ToString();
        variables["redisDb"]             = info.RedisDb.ToString();
        variables["redisUser"]           = info.RedisUser;
        variables["redisPassword"]       = info.RedisPassword;
        variables["redisUrl"]            = info.RedisUrl;

        variables["minioEndpoint"]       = info.MinioEndpoint;
        variables["minioBucket"]         = info.MinioBucket;
        variables["minioAccessKey"]      = info.MinioAccessKey;
        variables["minioSecretKey"]      = info.MinioSecretKey;

        variables["natsUrl"]             = info.NatsUrl;
        // Always set, so the placeholder never reaches an app as
        // literal text.
        variables["natsSubjectPrefix"]   = info.NatsSubjectPrefix;
        variables["natsUser"]            = info.NatsUser;
        variables["natsPassword"]        = info.NatsPassword;
        // A null token becomes an empty string, so the key always holds a string value.
        variables["natsToken"]           = info.NatsToken ?? "";
    }

    /// <summary>
    /// Ensure each requested shared infra backend is live and current
    /// before the install proceeds.
    ///
    /// Each infra type is checked independently:
    /// - If no definition exists → the type is reported as not provisioned
    /// - Otherwise → the registry validates it or brings it up
    ///
    /// Any failure returns a combined error listing all infra issues,
    /// so the operator sees everything that's wrong in one go and
    /// can fix it before retrying.
    /// </summary>
    private async Task<(bool Ok, string Message)> EnsureSharedInfraReadyAsync(
        InfrastructureSpec spec,
        Action<string>? onLog,
        CancellationToken ct)
    {
        // Walk every backend the package requested and collect all
        // failures.
        var candidates = new List<(string type, string displayName)>();
        // The lowercase type is the registry key, and the display name is used only in log and
        // error text. The order is fixed: PostgreSQL, Redis, MinIO, NATS.
        if (spec.Postgres) candidates.Add(("postgres",  "PostgreSQL"));
        if (spec.Redis)    candidates.Add(("redis",     "Redis"));
        if (spec.Minio)    candidates.Add(("minio",     "MinIO"));
        if (spec.Nats)     candidates.Add(("nats",      "NATS"));

        var failures = new List<string>();

        // Every requested backend is checked even after one fails, so a single message reports
        // them all.
        foreach (var (type, displayName) in candidates)
        {
            onLog?.Invoke($"[orchestrator] ensuring shared infra: {displayName}");

            // Step 1: Load the recorded definition.
            var definition = await _infraRegistry.GetDefinitionAsync(type);
            // A missing definition is recorded as not provisioned, and EnsureRunningAsync is
            // skipped for that type.
            if (definition == null)
            {
                failures.Add($"{displayName}: not provisioned");
                continue;
            }

            // Step 2: Let the registry validate the recorded definition
            // and make sure the backend is running.
            var result = await _infraRegistry.EnsureRunningAsync(type, definition,
                msg => onLog?.Invoke($"[orchestrator][{displayName}] {msg}"), ct);

            // A null Error still produces an entry, using the text "unknown failure".
            if (!result.Passed)
            {
                failures.Add($"{displayName}: {result.Error ?? "unknown failure"}");
            }
        }

        // With no requested types, the list stays empty and the result is success.
        if (failures.Count == 0)
        {
            return (true, "");
        }

        // The caller logs this and returns it as the install error.
        return (false, string.Join("; ", failures));
    }
}
