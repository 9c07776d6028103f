/*
 * Contract for the lifecycle of app containers: run one from a spec under a restart policy, then
 * start, stop, restart, toggle autostart, reapply a policy, remove or check existence by container
 * name.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Domain.Enums;
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Services.Container;
/// <summary>
/// Lifecycle operations for app containers.
/// </summary>
public interface IAppContainerRuntime
{
    bool IsSupported { get; }

    /// <summary>
    /// Only this call takes the instance id and full spec; every other member addresses an existing
    /// container by name.
    /// </summary>
    Task<ContainerStartResult> EnsureRunningAsync(string instanceId, DockerContainerSpec spec, AppRestartPolicy policy, CancellationToken ct = default);
    Task StartAsync(string containerName, CancellationToken ct = default);
    Task StopAsync(string containerName, CancellationToken ct = default);
    Task RestartAsync(string containerName, CancellationToken ct = default);
    Task SetAutoStartAsync(string containerName, bool enabled, CancellationToken ct = default);
    Task ApplyPolicyAsync(string containerName, AppRestartPolicy policy, CancellationToken ct = default);
    Task RemoveAsync(string containerName, CancellationToken ct = default);
    Task<bool> UnitExistsAsync(string containerName, CancellationToken ct = default);
}
