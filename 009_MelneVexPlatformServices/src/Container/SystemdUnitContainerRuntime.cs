/*
 * IInfraContainerRuntime for Podman hosts: the platform's shared infrastructure containers run as
 * systemd user units, the same way app containers do, through SystemdAppContainerRuntime. Infra
 * services always come back after a failure or a reboot, so each unit gets the Always policy; the
 * env file lives in the config folder keyed by the container name.
 */
using MelneVex.Platform.Domain.ValueObjects;
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Container;

/// <summary>Shared infrastructure containers as systemd user units.</summary>
public sealed class SystemdUnitContainerRuntime : IInfraContainerRuntime
{
    private readonly SystemdAppContainerRuntime _units;

    public SystemdUnitContainerRuntime(ILogger<SystemdAppContainerRuntime> logger, IInstancePathResolver paths)
    {
        _units = new SystemdAppContainerRuntime(logger, paths);
    }

    public Task<ContainerStartResult> CreateAndStartAsync(DockerContainerSpec spec, CancellationToken ct = default) =>
        _units.EnsureRunningAsync(spec.Name, spec, AppRestartPolicy.Always, ct);

    public Task StartAsync(string containerName, CancellationToken ct = default) => _units.StartAsync(containerName, ct);

    public Task StopAsync(string containerName, CancellationToken ct = default) => _units.StopAsync(containerName, ct);

    public Task RemoveAsync(string containerName, CancellationToken ct = default) => _units.RemoveAsync(containerName, ct);

    public Task RestartAsync(string containerName, CancellationToken ct = default) => _units.RestartAsync(containerName, ct);
}
