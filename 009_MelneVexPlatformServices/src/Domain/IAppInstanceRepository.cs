/*
 * Declares read-only queries over app instances and their single-sign-on clients, plus enums for
 * an instance's desired lifecycle state and its observed health.
 */
using MelneVex.Platform.Domain.ValueObjects;
using MelneVex.Platform.Domain.Entities;

namespace MelneVex.Platform.Services.Domain;

/// <summary>Read access to app instances and their SSO clients.</summary>
public interface IAppInstanceRepository
{
    Task<IReadOnlyList<AppInstance>> ListDeployedAsync(CancellationToken ct = default);

    Task<IReadOnlyList<AppInstance>> ListAllForAdminAsync(CancellationToken ct = default);

    Task<IReadOnlyList<AppInstance>> ListDeployedWithSsoAsync(CancellationToken ct = default);

    /// <summary>
    /// Both single lookups return null when nothing matches, one by instance id and the other by
    /// client id.
    /// </summary>
    Task<AppInstance?> GetAsync(string instanceId, CancellationToken ct = default);

    Task<AppInstance?> GetByClientIdAsync(string clientId, CancellationToken ct = default);

    Task<IReadOnlyList<ClientStatusEntry>> ListAllClientsWithStatusAsync(CancellationToken ct = default);
}

/// <summary>
/// Desired lifecycle state of an app instance.
/// </summary>
public enum InstanceDesiredState
{
    /// <summary>
    /// Unknown comes first, so it is the default value 0 of an unset state.
    /// </summary>
    Unknown,
    Deploying,
    Deployed,
    Uninstalling,
    Removed,
}

/// <summary>Observed health of a deployed instance.</summary>
public enum InstanceHealthState
{
    Healthy,
    Degraded,
    CrashLooping,
    StuckStarting,
    Down,
}
