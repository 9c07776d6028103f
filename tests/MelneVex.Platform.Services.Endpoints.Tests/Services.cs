/*
 * Builds the services these tests use the way AddMelneVexAgentServices and Program register them
 * (package store, validator, preflight checks, config service, orchestrator pieces), with the
 * container engine replaced by the recording test double.
 */
using MelneVex.Platform.Services.AppStore;
using MelneVex.Platform.Services.Container;
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Endpoints.Tests;

public static class Services
{
    /// <summary>
    /// Each call builds a new provider, so callers share no singletons. Configuration comes from
    /// the given temporary folder, and the engine is whatever double the caller passes in.
    /// </summary>
    public static ServiceProvider Build(TempData data, IDockerRuntimeService docker)
    {
        var services = new ServiceCollection();
        services.AddLogging(b => b.SetMinimumLevel(LogLevel.Warning));
        // Generic inference registers this under IConfiguration, the static type returned, so
        // services that take configuration get the temporary folder's values.
        services.AddSingleton(data.Configuration());
        // Registered under IDockerRuntimeService, so every service that uses the engine receives
        // the double.
        services.AddSingleton(docker);
        services.AddSingleton<SystemConfigService>();
        services.AddSingleton<IInstancePathResolver, InstancePathResolver>();
        services.AddSingleton<PerInstanceSettingsService>();
        services.AddSingleton<PortAllocator>();
        services.AddSingleton<PackageParser>();
        services.AddSingleton<AppPackageStore>();
        services.AddSingleton<TemplateStructureValidator>();
        services.AddSingleton<AppPackageValidator>();
        services.AddSingleton<ComposeContractReader>();
        // All checks share one interface, so resolving IEnumerable<IPreflightCheck> yields all
        // seven in this registration order.
        services.AddSingleton<IPreflightCheck, TemplateStructurePreflightCheck>();
        services.AddSingleton<IPreflightCheck, YamlParsePreflightCheck>();
        services.AddSingleton<IPreflightCheck, PlaceholderPreflightCheck>();
        services.AddSingleton<IPreflightCheck, ImagePreflightCheck>();
        services.AddSingleton<IPreflightCheck, PortPreflightCheck>();
        services.AddSingleton<IPreflightCheck, ContractPreflightCheck>();
        services.AddSingleton<IPreflightCheck, ContainerNamePreflightCheck>();
        // Singletons are created only when first resolved, so registering dependencies after their
        // consumers works.
        services.AddSingleton<IPreflightChecker, PreflightChecker>();
        services.AddSingleton<IPerAppNetworkManager, PerAppNetworkManager>();
        services.AddSingleton<VolumeOwnershipInitializer>();
        services.AddSingleton<IAppContainerRuntime, DockerAppContainerRuntime>();
        services.AddSingleton<IAppOrchestrator, DirectRunOrchestrator>();
        return services.BuildServiceProvider();
    }
}
