/*
 * After a deploy, asks Docker for every container labelled with the instance id, including stopped
 * ones, and writes one registry record per container through an InstalledAppContainerService. The
 * service is resolved from a fresh DI scope on each call, so the reconciler can outlive the scoped
 * registry it writes to. If there are no containers, no scope factory or no registered registry,
 * the call returns without writing or logging anything. When records are written, it logs how many
 * containers were listed.
 */
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Writes the instance → container mapping into the installed-app registry after a deploy.
/// </summary>
public sealed class InstanceReconciler
{
    private readonly IDockerRuntimeService _docker;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger _logger;

    public InstanceReconciler(
        IDockerRuntimeService docker,
        IServiceScopeFactory scopeFactory,
        ILogger logger)
    {
        _docker = docker;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public async Task RecordInstanceContainersAsync(string instanceId, string appId)
    {
        // Every container Docker actually stamped with this instance id (the `melnevex.instance-id`
        // deployment label) — across ALL compose projects claiming the instance: the main project
        // plus any sub-projects (migration one-shots, sidecars). `includeStopped` so a crashed/exited
        // container is still recorded: a broken container must stay visible for the operator to see
        // it and recover, never silently drop out of the inventory.
        IReadOnlyList<DockerContainerSummary> containers = await _docker.ListContainersAsync(
            new Dictionary<string, string>
            {
                ["melnevex.instance-id"] = instanceId,
            },
            includeStopped: true);

        // With no containers nothing is recorded, and this method never removes registry rows that
        // already exist.
        if (containers == null || containers.Count == 0)
            return;

        // The null-conditional means a missing scope factory gives a null scope instead of
        // throwing. The scope, and the registry taken from it, are disposed only after every
        // RecordAsync call has finished.
        using var scope = _scopeFactory?.CreateScope();
        if (scope == null)
            return;

        var registry = scope.ServiceProvider.GetService<InstalledAppContainerService>();
        if (registry == null)
            return;

        foreach (var c in containers)
        {
            // A container with no labels gets an empty map, so its compose project is recorded as
            // null instead of throwing.
            var labels = c.Labels ?? new Dictionary<string, string>();
            labels.TryGetValue("com.docker.compose.project", out var project);
            // Records are written one at a time in list order. If RecordAsync throws, the loop
            // stops, the exception propagates, and containers already written stay recorded.
            await registry.RecordAsync(
                instanceId: instanceId,
                appId: appId,
                containerId: c.Id,
                containerName: c.Name.TrimStart('/'),
                composeProject: project,
                image: c.Image ?? "",
                ct: default);
        }

        _logger.LogInformation(
            "[Deploy] Recorded {Count} container(s) for instance {InstanceId} in the registry",
            containers.Count, instanceId);
    }
}
