/*
 * Contract for the lifecycle of app containers: run one from a spec under a restart policy, then
 * start, stop, restart, toggle autostart, reapply a policy, remove or check existence by container
 * name. Only EnsureRunningAsync takes the instance id and full spec; every other member addresses
 * an existing container by name.
 */
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Services.Container;

/// <summary>
/// Runs a container spec according to the instance's <see cref="AppRestartPolicy"/> and reports
/// the effect on the systemd user unit.
/// </summary>
public interface IAppContainerRuntime
{
    /// <summary>True on hosts where this runtime can operate.</summary>
    bool IsSupported { get; }

    /// <summary>
    /// Ensures the container for an instance is running and enabled per
    /// <paramref name="policy"/>. Creates the per-instance config dir, writes the env file,
    /// (re)writes the systemd user unit, and reloads systemd. Idempotent on a deterministic
    /// container name derived from <paramref name="spec"/>.
    /// </summary>
    Task<ContainerStartResult> EnsureRunningAsync(
        string instanceId,
        DockerContainerSpec spec,
        AppRestartPolicy policy,
        CancellationToken ct = default);

    /// <summary>Starts the container via <c>systemctl --user start</c>.</summary>
    Task StartAsync(string containerName, CancellationToken ct = default);

    /// <summary>Stops the container via <c>systemctl --user stop</c>.</summary>
    Task StopAsync(string containerName, CancellationToken ct = default);

    /// <summary>Restarts the container via <c>systemctl --user restart</c>.</summary>
    Task RestartAsync(string containerName, CancellationToken ct = default);

    /// <summary>
    /// Enables the unit, or disables and stops it.
    /// </summary>
    Task SetAutoStartAsync(string containerName, bool enabled, CancellationToken ct = default);

    /// <summary>Stops, disables, removes the unit file, removes the container, then daemon-reload.</summary>
    Task RemoveAsync(string containerName, CancellationToken ct = default);

    /// <summary>True if a unit file exists for the given container name (regardless of active state).</summary>
    Task<bool> UnitExistsAsync(string containerName, CancellationToken ct = default);

    /// <summary>
    /// Re-applies the restart policy to an already-installed instance: rewrites the unit's
    /// <c>Restart=</c> directive and enables or disables in line with the policy. Does not
    /// restart the running container.
    /// </summary>
    Task ApplyPolicyAsync(string containerName, AppRestartPolicy policy, CancellationToken ct = default);
}
