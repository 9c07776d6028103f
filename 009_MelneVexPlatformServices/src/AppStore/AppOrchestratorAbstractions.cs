/*
 * Declares the contracts and status types around app installation: installing a compose as a set
 * of containers, owning each install's private Docker network, running ordered preflight checks,
 * and reporting the volume-ownership step's outcome. IAppOrchestrator takes specs already derived
 * from the compose. IPerAppNetworkManager works per instance id, except GetStatusAsync, which
 * takes a network name. Preflight checks share one PreflightContext and write into one
 * PreflightReport, and IOrderedPreflightCheck.Order places each check in the pipeline.
 */
using MelneVex.Platform.Domain.ValueObjects;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Domain;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Unknown is declared first, so it is the default value 0 of an unset verdict.
/// </summary>
public enum ContractVerdict
{
    Unknown,
    Starting,
    Ready,
    Failed
}

/// <summary>
/// Orchestrates multi-container app installations from a yaml-compose manifest.
/// The abstraction allows swapping out the container engine without changing callers.
/// </summary>
public interface IAppOrchestrator
{
    /// <summary>
    /// keepOnFailure comes after the cancellation token, so a positional call that sets it must
    /// also pass ct; named arguments avoid that. onLog may be null.
    /// </summary>
    Task<OrchestrationResult> InstallAsync(
        string instanceId,
        ComposeToSpecsResult specs,
        Action<string>? onLog = null,
        CancellationToken ct = default,
        bool keepOnFailure = false);
}

/// <summary>
/// Network lifecycle manager — owns the per-app docker network of each install
/// so that every install gets its own DNS namespace and two installs of the
/// same compose don't collide on container names.
/// </summary>
public interface IPerAppNetworkManager
{
    /// <summary>Create (idempotently) the per-app isolated docker network for this install.</summary>
    Task<string> EnsureExistsAsync(string instanceId, Action<string>? onLine = null, CancellationToken ct = default);

    /// <summary>Force-remove the per-app network, detaching any container still attached so the network can actually be removed.</summary>
    Task<string> ForceDeleteAsync(string instanceId, Action<string>? onLine = null, CancellationToken ct = default);

    /// <summary>Returns an existence snapshot of a per-app network by name, used by preflight's pre-existing-network check.</summary>
    Task<PerAppNetworkStatus> GetStatusAsync(string name, CancellationToken ct = default);
}

/// <summary>
/// Existence snapshot for a given network name. Distinguishes 'does not exist
/// yet' (fine to create) from 'exists with no containers attached' (a previous
/// install died without cleanup) from 'actively attached' (someone else owns it).
/// </summary>
public enum PerAppNetworkStatus
{
    /// <summary>Network does not exist — first install on this name, safe to create.</summary>
    NotFound = 2,
    /// <summary>Exists but 0 attached containers — left over from a prior install, safe to reuse or remove.</summary>
    ExistsButUnused = 1,
    /// <summary>Exists with 1+ attached containers — someone else owns it, do not clone or remove.</summary>
    Live = 0,
    /// <summary>Docker unreachable or inspect failed.</summary>
    Unknown = 3,
}

/// <summary>
/// One step in the install/update/reload preflight pipeline. Each check receives
/// the shared context + report and appends its findings. The order of the checks
/// is declared in the <see cref="PreflightOrders"/> constants.
/// </summary>
public interface IPreflightCheck
{
    string Name { get; }

    /// <summary>
    /// Returns only a Task: findings are written into the report passed in, and every check in a
    /// run receives the same report instance.
    /// </summary>
    Task CheckAsync(PreflightContext context, PreflightReport report, CancellationToken ct);
}

/// <summary>A preflight check with an explicit position in the pipeline (see <see cref="PreflightOrders"/>).</summary>
public interface IOrderedPreflightCheck : IPreflightCheck
{
    /// <summary>
    /// Holds one of the PreflightOrders values, where the lower number runs first; for example, a
    /// check with Order 200 (YamlParse) runs after one with 100 (Structure).
    /// </summary>
    int Order { get; }
}

/// <summary>
/// Outcome of <see cref="VolumeOwnershipInitializer.EnsureAsync"/>. The caller
/// renders a distinct user-facing reason per status so an operator on the install
/// page sees WHICH arm of the volume-ownership decision tree actually fired,
/// instead of a generic "init chown not Ok" string that hides the real cause.
/// </summary>
public enum VolumeOwnershipStatus
{
    /// <summary>Chown ran and exited 0; volumes are now owned by the image's <c>config.User</c>.</summary>
    Applied,
    /// <summary>Image <c>config.User</c> is empty or root — chown is a no-op (and would mask misconfiguration).</summary>
    SkippedRootUser,
    /// <summary>Compose contributed no named volumes to chown; the init container is skipped.</summary>
    SkippedNoVolumes,
    /// <summary>No usable user could be determined for the image; the init container is skipped.</summary>
    SkippedNoUser,
    /// <summary>Creating the init container failed. No container id was produced.</summary>
    CreateFailed,
    /// <summary>Init container exited with a non-zero code other than 2.</summary>
    ChownFailed,
    /// <summary>Init container exited 2 — the ownership verification after chown found a mismatch.</summary>
    VerificationFailed,
    /// <summary>Init container did not exit within 30s.</summary>
    Timeout,
    /// <summary>Init container could no longer be inspected before it was seen to exit. Treated as failed; install proceeds.</summary>
    Vanished,
    /// <summary>Any other exception. Non-fatal — the install continues.</summary>
    Exception,
    /// <summary>
    /// Differs from SkippedNoVolumes in that NoMounts counts as a warning and SkippedNoVolumes
    /// does not.
    /// </summary>
    NoMounts,
    ExecFailed,
    SnapshotterUnsupported,
    InspectFailed,
    PermissionDenied,
    RuntimeUnavailable,
}
