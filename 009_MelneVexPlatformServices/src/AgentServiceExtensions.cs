/*
 * Registers the agent's services, background workers and request-time services into one dependency
 * injection collection and returns that same collection. The Docker section of the configuration,
 * read once at registration time, decides whether app containers run under systemd units or the
 * Docker runtime. Many workers are registered once as singletons and then handed to
 * AddHostedService through a factory, so the host starts the same object that other services
 * inject. Several interfaces have more than one registration: a consumer of the enumerable gets
 * them all in registration order, and a single resolution gets the last one.
 */
using MelneVex.Licensing;
using MelneVex.Licensing.Models;
using MelneVex.Licensing.Providers;
using MelneVex.Platform.Services.AppStore;
using MelneVex.Platform.Services.Certificates;
using MelneVex.Platform.Services.Container;
using MelneVex.Platform.Services.Domain;
using MelneVex.Platform.Services.Models;
using MelneVex.Platform.Services.Services;
using MelneVex.Platform.Services.Services.InfraInventory;
using MelneVex.Platform.Services.Services.InstanceOperations;
using MelneVex.Platform.Services.Workers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MelneVex.Platform.Services;

/// <summary>
/// Extension constructed for <see cref="IServiceCollection"/> to register all native linux & systemd orchestration agents.
/// </summary>
public static class AgentServiceExtensions
{
    /// <summary>
    /// The configuration parameter is read right away for the Docker, Dns and licensing sections.
    /// DomainSettings instead reads the container's own IConfiguration when it is first resolved.
    /// Nothing is built here; each factory below runs only when its service is first requested, so
    /// a registration may name a service that is registered further down.
    /// </summary>
    public static IServiceCollection AddMelneVexAgentServices(this IServiceCollection services, IConfiguration configuration)
    {
        // The factory runs once, since the service is a singleton, so DomainSettings holds the
        // Domain section as it was at first resolution. If that section is missing, the object
        // keeps its default property values.
        services.AddSingleton(sp =>
        {
            var config = sp.GetRequiredService<IConfiguration>();
            var settings = new DomainSettings();
            config.GetSection("Domain").Bind(settings);
            return settings;
        });
        services.AddSingleton<OledService>();
        services.AddSingleton<DnsService>();
        services.AddSingleton<SystemService>();
        services.AddSingleton<SystemStatsService>();
        services.AddSingleton<AppDiscoveryService>();
        services.AddSingleton<HardwareAuditService>();
        services.AddSingleton<ApiAuditService>();
        services.AddSingleton<DiskHealthService>();
        services.AddSingleton<TailscaleService>();
        services.AddSingleton<RateLimitService>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<LocalCaService>();
        services.AddSingleton<CertificateService>();
        services.AddSingleton<CertificateManager>();
        services.AddSingleton<KestrelCertificateSelector>();
        services.AddSingleton<CertificateChangeNotifier>();
        // Scoped services get one instance per request scope. A singleton that needs one has to
        // create its own scope rather than take it in its constructor.
        services.AddScoped<IManagedCertificateStore, ManagedCertificateStore>();
        services.AddScoped<PerDomainCertificateManager>();
        services.AddScoped<ProxyTargetService>();
        services.AddSingleton<SystemConfigService>();
        // Fully qualified names map each Abstractions interface to its implementation. Consumers
        // resolve them through the interface only.
        services.AddSingleton<MelneVex.Platform.Services.Abstractions.ILanDomainProvider, MelneVex.Platform.Services.Abstractions.LanDomainProvider>();
        services.AddSingleton<MelneVex.Platform.Services.Abstractions.IRuntimeSsoConfig, MelneVex.Platform.Services.Abstractions.RuntimeSsoConfig>();
        services.AddSingleton<IInstancePathResolver, InstancePathResolver>();
        services.AddSingleton<StorageService>();
        services.AddSingleton<DatabaseSetupService>();

        // Per-app registry pull credentials. Singleton because the JSON
        // file is a small key/value map shared by the deployer, the modal
        // endpoints, and the watcher's redeploy path; per-scope instances
        // would just round-trip every read.
        services.AddSingleton<IImageRegistryCredentialStore, ImageRegistryCredentialStore>();
        // DockerRuntimeService is registered whichever container runtime is chosen below.
        // AppUndeployer, InstanceReconciler and CatalogReconciler all require it on both paths.
        services.AddSingleton<IDockerRuntimeService, DockerRuntimeService>();
        var dockerConfig = configuration.GetSection("Docker");
        // A missing Runtime defaults to "auto" and a missing SocketPath to an empty string, so the
        // Contains test below is then simply false.
        var runtime = dockerConfig["Runtime"] ?? "auto";
        var socketPath = dockerConfig["SocketPath"] ?? "";
        // Both tests ignore case. For example, Runtime "Podman" gives true. Runtime left unset
        // with SocketPath "/run/podman/podman.sock" gives true. Runtime "docker" with that same
        // socket gives false, because the socket is only checked in auto mode.
        var usePodmanThroughDefault = runtime.Equals("podman", StringComparison.OrdinalIgnoreCase) ||
                                      (runtime.Equals("auto", StringComparison.OrdinalIgnoreCase) && socketPath.Contains("podman", StringComparison.OrdinalIgnoreCase));
        // The systemd runtimes are used only on Linux. On any other OS, even an explicit podman
        // setting falls through to the Docker app runtime.
        if (OperatingSystem.IsLinux() && usePodmanThroughDefault)
        {
            // IInfraContainerRuntime is registered only in this branch. On the Docker path it has
            // no registration, and GetRequiredService for it would throw.
            services.AddSingleton<IInfraContainerRuntime, SystemdUnitContainerRuntime>();
            services.AddSingleton<IAppContainerRuntime, SystemdAppContainerRuntime>();
        }
        else
        {
            services.AddSingleton<IAppContainerRuntime, DockerAppContainerRuntime>();
        }
        services.AddSingleton<PerInstanceSettingsService>();
        // The first resolution of IHostAddressResolver blocks its thread until GetServerIp
        // completes. The address it returns stays fixed in the resolver for the life of the
        // process.
        services.AddSingleton<IHostAddressResolver>(sp =>
        {
            var config = sp.GetRequiredService<SystemConfigService>();
            var ip = config.GetServerIp().GetAwaiter().GetResult();
            return new HostDockerInternalResolver(ip);
        });
        services.AddSingleton<PortAllocator>();
        // The explicit factory lets the last three arguments use GetService, which passes null
        // instead of throwing when a service is not registered. DnsResponderService and
        // IAppSecretCatalog are registered further down, which works because nothing is resolved
        // until first use.
        services.AddSingleton<AppUndeployer>(sp => new AppUndeployer(
            sp.GetRequiredService<ILogger<AppUndeployer>>(),
            sp.GetRequiredService<SystemConfigService>(),
            sp.GetRequiredService<StorageService>(),
            sp.GetRequiredService<DnsResponderService>(),
            sp.GetRequiredService<IProxyRouteService>(),
            sp.GetRequiredService<IDockerRuntimeService>(),
            sp.GetRequiredService<AppCatalogService>(),
            sp.GetService<IAppSecretCatalog>(),
            sp.GetService<IServiceScopeFactory>(),
            sp.GetService<IOptions<DockerOptions>>()
        ));
        services.AddSingleton<InstanceReconciler>(sp => new InstanceReconciler(
            sp.GetRequiredService<IDockerRuntimeService>(),
            sp.GetService<IServiceScopeFactory>(),
            sp.GetRequiredService<ILogger<InstanceReconciler>>()
        ));
        // AppDeployer is registered as a concrete singleton, and the IAppDeployer registration
        // forwards to it. Both names therefore resolve to one instance and share its state.
        services.AddSingleton<AppDeployer>();
        services.AddSingleton<IAppDeployer>(sp => sp.GetRequiredService<AppDeployer>());
        services.AddScoped<InstalledAppContainerService>();

        // Preflight stage (after download/extract, before any build/render/deploy step).
        // Each check is read-only so the whole pipeline can run without root and without
        // mutating the extracted source tree. Read by CatalogController.InstallAsync.
        services.AddSingleton<TemplateStructureValidator>();
        // These IPreflightCheck registrations and the two further down are collected as one
        // enumerable, in registration order. The contract check and the container-name check come
        // last.
        services.AddSingleton<IPreflightCheck, TemplateStructurePreflightCheck>();
        services.AddSingleton<IPreflightCheck, YamlParsePreflightCheck>();
        services.AddSingleton<IPreflightCheck, PlaceholderPreflightCheck>();
        services.AddSingleton<IPreflightCheck, ImagePreflightCheck>();
        services.AddSingleton<IPreflightCheck, PortPreflightCheck>();
        // Resolving a single IPreflightCheck, rather than the enumerable, returns the last
        // registration: ContainerNamePreflightCheck.
        services.AddSingleton<IPreflightChecker, PreflightChecker>();

        services.AddSingleton<AppCatalogService>();
        services.AddSingleton<IAppInstanceRepository, AppInstanceRepository>();
        services.AddSingleton<NatsUserRegistry>();
        services.AddSingleton<RedisUserRegistry>();
        services.AddSingleton<IInstanceStateRepository, InstanceStateRepository>();
        services.AddSingleton<IInstanceHealthStore, InstanceHealthStore>();
        services.AddSingleton<IncidentService>();
        services.AddSingleton<InfraPreflightService>();
        services.AddSingleton<InfraReconcilerService>();
        // Registering the hosted service by factory starts the existing InfraReconcilerService
        // singleton. A plain AddHostedService<InfraReconcilerService>() would create a second,
        // separate instance. Hosted services start in registration order, so this one starts
        // before the NATS and Redis bootstrappers.
        services.AddHostedService(sp => sp.GetRequiredService<InfraReconcilerService>());
        services.AddHostedService<NatsAuthBootstrapper>();
        services.AddHostedService<RedisUsersBootstrapper>();
        services.AddHostedService<OutboxDispatcherService>();
        services.AddSingleton<MinioNetworkHealthChecker>();
        services.AddScoped<MinioReconfigurer>();
        // IAppContainerRuntime here is whichever implementation the Linux and Podman branch above
        // selected.
        services.AddSingleton<CatalogReconciler>(sp => new CatalogReconciler(
            sp.GetRequiredService<AppCatalogService>(),
            sp.GetRequiredService<IDockerRuntimeService>(),
            sp.GetRequiredService<IAppContainerRuntime>(),
            sp.GetRequiredService<PerInstanceSettingsService>(),
            sp.GetRequiredService<ILogger<CatalogReconciler>>()
        ));
        services.AddSingleton<InstanceLifecycleService>();
        // Uses the same singleton-forwarding pattern, so controllers and the host share one
        // InstanceLifecycleService.
        services.AddHostedService(sp => sp.GetRequiredService<InstanceLifecycleService>());
        services.AddSingleton(sp => new RootFileOpsService(
            sp.GetRequiredService<IDockerRuntimeService>(), sp.GetRequiredService<ILogger<RootFileOpsService>>()));
        services.AddSingleton<MetricsService>();
        // MetricsService is both injectable and running in the background, as one instance.
        services.AddHostedService(sp => sp.GetRequiredService<MetricsService>());
        services.AddHostedService<ContainerHealthWatcher>();
        services.AddHostedService<InstanceHealthWatcher>();
        services.AddSingleton<InstallJobService>();
        services.AddHostedService<InstallJobWorker>();
        // High-level image-based deploy: HTTPS POST /api/catalog/{slug}/deploy
        // kicks off a job that pulls a pre-built OCI image and boots it on
        // the host as an `melnevex-<slug>-app` container. State + restart
        // loop + watchdog live in InstalledAppsWatcher; this singleton just
        // owns the LiteDB-backed registry the watcher reads at startup.
        services.AddSingleton<ImageDeployService>();
        // Per-instance container metrics recorder. Polls every deployed
        // app container once per minute and writes container.cpu.percent,
        // container.memory.usage ... samples so /api/products/{id}/metrics/
        // ...?interval=daily is non-empty for apps whose own /metrics
        // endpoint isn't yet TSDB-backed.
        services.AddSingleton<ContainerMetricsRecorder>();
        // InstalledAppsWatcher is registered as a singleton first, so ImageDeployService consumers
        // and the host see the same watcher.
        services.AddSingleton<InstalledAppsWatcher>();
        services.AddHostedService(sp => sp.GetRequiredService<InstalledAppsWatcher>());
        services.AddSingleton<AppCredentialStore>();
        services.AddSingleton<PhysicalPermissionService>();
        services.AddSingleton<AdaptiveSecurityService>();
        services.AddSingleton<DnsResponderService>();
        services.AddSingleton<SharedNetworkService>();
        // Control-plane infrastructure stacks: PostgreSQL + Redis. LiteDB and
        // MinIO are out of scope today.
        services.AddSingleton<IPostgresService, PostgresService>();
        services.AddSingleton<IRedisService, RedisService>();
        services.AddSingleton<ControlPlaneBackendReconciler>();
        // ControlPlaneBackendReconciler starts after the PostgreSQL and Redis services it depends
        // on are registered. The registration order of the interfaces does not matter here, but
        // the start order of hosted services does.
        services.AddHostedService(sp => sp.GetRequiredService<ControlPlaneBackendReconciler>());
        // Restart loopback-port-forward processes (and DoH/DoT listener)
        // for stacks that were running before the agent process died.
        services.AddHostedService<PortForwardReconciler>();
        services.AddHostedService<MelnevexRoleReconciler>();
        services.AddHostedService<RedisRequirepassReconciler>();
        services.AddSingleton<IInfrastructureStackService, InfrastructureStackService>();
        services.AddSingleton<IAppProvisioningService, AppProvisioningService>();
        // These are two independent scoped registrations. Within one scope, the concrete type and
        // ISsoRegistrationService resolve to two different instances.
        services.AddScoped<SsoRegistrationService>();
        services.AddScoped<ISsoRegistrationService, SsoRegistrationService>();
        services.AddSingleton<IProcessRunner, ProcessRunner>();
        services.AddSingleton<SsoSecretStore>();
        services.AddSingleton<ImageSourceStore>();
        services.AddSingleton<IAppSecretCatalog, AppSecretCatalog>();
        // Per-app SSO secret operations (sync from committed files + manual
        // set/rotate from the dashboard). Scoped because it holds an
        // IServiceScopeFactory the way StorageService does for its DbContext.
        services.AddScoped<AppSecretsService>();
        services.AddScoped<MelneVex.Platform.Services.Services.IRecoveryArtifactService, MelneVex.Platform.Services.Services.RecoveryArtifactService>();
        services.AddScoped<SsoAwareDeploymentService>();
        // The factory forwards to the scoped concrete registration. Within one scope,
        // ISsoAppDeployer and SsoAwareDeploymentService are therefore the same object.
        services.AddScoped<ISsoAppDeployer>(sp => sp.GetRequiredService<SsoAwareDeploymentService>());
        services.AddSingleton<IInfraConnectionTester, InfraConnectionTester>();
        services.AddScoped<ISharedInfraCatalogService, SharedInfraCatalogService>();
        services.AddScoped<IInstallAppOrchestrator, InstallAppOrchestrator>();
        services.AddSingleton<IInstanceOperationStore, InstanceOperationStore>();
        services.AddSingleton<IInstanceOperationService, InstanceOperationService>();
        services.AddSingleton<IInstalledAppsService, InstalledAppsService>();
        services.AddSingleton<PlatformEnvProvider>();
        services.AddSingleton<EnvFileBuilder>();
        services.AddSingleton<ComposeContractReader>();
        // These two checks are added to the IPreflightCheck enumerable after PortPreflightCheck.
        services.AddSingleton<IPreflightCheck, ContractPreflightCheck>();
        services.AddSingleton<IPreflightCheck, ContainerNamePreflightCheck>();
        services.AddSingleton<AppPackageValidator>();

        services.AddSingleton<IResticService, ResticService>();
        services.AddSingleton<BackupEngine>();
        // BackupEngine runs as a background worker and is also injectable as the same singleton.
        services.AddHostedService(sp => sp.GetRequiredService<BackupEngine>());
        services.AddSingleton<IAppBackupInstanceLocator, AppBackupInstanceLocator>();
        services.AddSingleton<IAppBackupResticClient, AppBackupResticClient>();
        services.AddSingleton<IAppBackupHookExecutor, AppBackupHookExecutor>();
        services.AddSingleton<IAppBackupSliceCollector, AppBackupSliceCollector>();
        services.AddSingleton<IAppBackupRestoreService, AppBackupRestoreService>();

        // Read-only Infrastructure inventory aggregator. Scoped so the
        // response cache lifetime aligns with one HTTP request from the Apps tab.
        // Replaces today's "OLED service offline" banner and the unbranded
        // Casdoor secret string with branded, controller-aware health rows.
        services.AddSingleton<IInfraRegistryService, InfraRegistryService>();
        // The inventory is scoped, but the registry it reads is a singleton shared across
        // requests.
        services.AddScoped<IInfraInventoryService, InfraInventoryService>();
        services.AddSingleton<IPerAppInfraProvisioningService, PerAppInfraProvisioningService>();
        services.AddSingleton<IPerAppConnectionValidator, PerAppConnectionValidator>();
        services.AddScoped<ICredentialHealthService, CredentialHealthService>();
        services.AddSingleton<IMinIoAdminService, MinIoAdminService>();
        services.AddSingleton<TemplateRenderer>();
        services.AddSingleton<StartupContractReader>();
        services.AddSingleton<AppContractVerifier>();

        // One-shot, idempotent per-app bootstrap that runs migrations and
        // registers the app under each pre-installed shared control plane
        // (PostgreSQL, Redis, S3) it consumes. Triggered from the install,
        // lifecycle, and backup-restore paths.
        services.AddSingleton<PostDeploySetupService>();

        // A NullUserNotifier singleton so
        // SsoAwareDeploymentService can resolve IUserNotifier from the auto-
        // generated catalog-secret banner. But: IUserNotifier is owned by the
        // Dashboard's SignalR hub, so Services only sees the no-op stub at
        // runtime. The agent process (Services host) will need its own
        // SignalR client connection before this surfaces toasts to users;
        // for now install proceeds with a warn-log, just like
        // PasswordAutoGenerationFailed. The orchestrator + CatalogController
        // still swallow notifier exceptions, so the modern endpoint won't
        // 500 just because the agent process can't reach the hub.
        services.AddSingleton<IUserNotifier, NullUserNotifier>();

        // Structured backend error capture + POST /api/diagnostics/client-error
        // ingestion. Scoped so the FromServices-injected instance lifetime
        // matches a single HTTP request.
        services.AddScoped<UserErrorHandler>();

        // Dnsmasq landlord-subnet migration. Scoped so its DI graph
        // (LiteDB context, IDnsmasqConfigService, etc.) lines up with one HTTP
        // request from CatalogController.RegenerateDnsmasqAsync. The legacy
        // LanDomainMigrationShim was removed once the migration's convergence
        // path replaced its only consumer (PostDeploySetupService).
        services.AddScoped<LanDomainMigrationService>();
        // NetworkService is created once per request scope.
        services.AddScoped<NetworkService>();

        // DnsResponderService was registered as a singleton earlier. Here the host starts that
        // same instance, which AppUndeployer also receives.
        services.AddHostedService(sp => sp.GetRequiredService<DnsResponderService>());
        services.AddHostedService<DiskHealthMonitorService>();
        services.AddHostedService<HardwareButtonService>();
        // These three workers are plain AddHostedService registrations, so nothing else can inject
        // the running instance.
        services.AddHostedService<CertificateRenewalService>();
        services.AddSingleton<ManagedCertificateMaintenanceService>();
        // The maintenance service is available both to callers and as a background worker, through
        // one instance.
        services.AddHostedService(sp => sp.GetRequiredService<ManagedCertificateMaintenanceService>());

        // Licensing
        services.AddMelneVexLicensing(configuration);
        // The licensing registrations above come from a shared extension. LicenseService and the
        // install-id adapter are added alongside them for this host.
        services.AddSingleton<MelneVex.Platform.Services.Services.LicenseService>();
        services.AddSingleton<MelneVex.Platform.Services.Services.PlatformInstallIdService>();
        // IInstallIdProvider is served by PlatformInstallIdAdapter. That adapter is separate from
        // the PlatformInstallIdService registered on the line before.
        services.AddSingleton<IInstallIdProvider, PlatformInstallIdAdapter>();
        services.AddSingleton<MelneVex.Platform.Services.Services.ISecretsVaultService, MelneVex.Platform.Services.Services.SecretsVaultService>();
        services.AddSingleton<MelneVex.Platform.Services.Services.ISecretsAuditService, MelneVex.Platform.Services.Services.SecretsAuditService>();
        services.AddSingleton<MelneVex.Platform.Services.Services.ISecretInjectionService, MelneVex.Platform.Services.Services.SecretInjectionService>();

        // DNS Setup Service
        services.Configure<DnsConfig>(configuration.GetSection("Dns"));
        services.AddSingleton<DnsSetupService>();
        services.AddSingleton<Port53ReleaseService>();

        // Connector Auto-Updates
        services.AddHttpClient("UpdateRegistry");
        // Named clients are created through IHttpClientFactory by these exact names. No handlers
        // or base addresses are configured here, so they start with default settings.
        services.AddHttpClient("webhook");
        services.AddScoped<WebhookService>();
        services.AddScoped<TimeSeriesService>();
        services.AddHostedService<MetricsRecorderWorker>();

        services.AddScoped<ApiKeyService>();

        // MediatR — scans Platform.Services assembly for handlers
        services.AddMediatR(cfg =>
            cfg.RegisterServicesFromAssembly(System.Reflection.Assembly.GetExecutingAssembly()));

        // The same collection is returned so that calls can be chained.
        return services;
    }
}
