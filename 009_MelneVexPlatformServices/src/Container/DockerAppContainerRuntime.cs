/*
 * Maps container lifecycle calls onto IDockerRuntimeService. EnsureRunningAsync creates a
 * container from a spec and then starts it. Start, stop, restart and remove act on a container
 * name. Errors from creation or inspect become result values or false rather than propagating,
 * except in StartAsync, which throws when the name is not found. Restart-policy and auto-start
 * requests are only logged, so callers see success while nothing changes on the daemon.
 */
using MelneVex.Platform.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Container;

public sealed class DockerAppContainerRuntime : IAppContainerRuntime
{
    private readonly IDockerRuntimeService _docker;
    private readonly ILogger<DockerAppContainerRuntime> _logger;

    public DockerAppContainerRuntime(
        IDockerRuntimeService docker,
        ILogger<DockerAppContainerRuntime> logger)
    {
        _docker = docker;
        _logger = logger;
    }

    public bool IsSupported => true;

    public async Task<ContainerStartResult> EnsureRunningAsync(
        string instanceId,
        DockerContainerSpec spec,
        AppRestartPolicy policy,
        CancellationToken ct = default)
    {
        try
        {
            // Create runs before start, and a failed create returns its diagnostic without any
            // start attempt, so the container id comes back null.
            var create = await _docker.CreateContainerAsync(spec, ct);
            if (!create.Success)
                return new ContainerStartResult(false, null, create.Diagnostic);

            // Start is called with the id returned by create, not with spec.Name.
            await _docker.StartContainerAsync(create.ContainerId, ct);
            return new ContainerStartResult(true, create.ContainerId, null);
        }
        catch (Exception ex)
        {
            // Any exception from create or start, cancellation included, is logged and returned as
            // a failed result. If start throws after a successful create, the container remains
            // and its id is not returned.
            _logger.LogError(ex,
                "[AppRuntime:Docker] ensure failed for {Name} (instance {InstanceId})",
                spec.Name, instanceId);
            return new ContainerStartResult(false, null, ex.Message);
        }
    }

    public async Task StartAsync(string containerName, CancellationToken ct = default)
    {
        // The name is resolved through inspect first so the daemon start call receives the
        // container id. A null inspect result throws InvalidOperationException.
        var inspect = await _docker.InspectContainerAsync(containerName, ct)
                      ?? throw new InvalidOperationException($"container {containerName} not found");
        await _docker.StartContainerAsync(inspect.Id, ct);
    }

    public Task StopAsync(string containerName, CancellationToken ct = default)
        => _docker.StopContainerAsync(containerName, timeoutSeconds: 10, ct);

    public Task RestartAsync(string containerName, CancellationToken ct = default)
        => _docker.RestartContainerAsync(containerName, ct);

    public Task SetAutoStartAsync(string containerName, bool enabled, CancellationToken ct = default)
    {
        _logger.LogDebug(
            "[AppRuntime:Docker] SetAutoStartAsync({Name}, {Enabled}) is a no-op (docker runtime)",
            containerName, enabled);
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string containerName, CancellationToken ct = default)
        => _docker.RemoveContainerAsync(containerName, force: true, removeVolumes: false, ct);

    public async Task<bool> UnitExistsAsync(string containerName, CancellationToken ct = default)
    {
        try
        {
            var inspect = await _docker.InspectContainerAsync(containerName, ct);
            return inspect != null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "[AppRuntime:Docker] UnitExistsAsync inspect failed for {Name}", containerName);
            // Any inspect error, not only a missing container, reports false.
            return false;
        }
    }

    public Task ApplyPolicyAsync(
        string containerName,
        AppRestartPolicy policy,
        CancellationToken ct = default)
    {
        _logger.LogInformation(
            "[AppRuntime:Docker] restart-policy change to {Policy} for {Name} is a no-op (docker runtime)",
            policy, containerName);
        return Task.CompletedTask;
    }
}
