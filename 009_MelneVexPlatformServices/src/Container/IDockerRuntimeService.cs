/*
 * Describes access to the container engine, grouped as engine checks, image handling, container
 * lifecycle and logs, volumes and stats, a one-shot run helper, networks, and file copy.
 * VolumeOwnershipInitializer uses InspectImageAsync, CreateContainerAsync, StartContainerAsync,
 * InspectContainerAsync, GetContainerLogsAsync and RemoveContainerAsync in that order. It reads a
 * null inspect result as a missing image or a vanished container. EnsureLatestImageOutcome names
 * the three results of refreshing an image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MelneVex.Platform.Services.Container;

/// <summary>Outcome of a single image-pull during <see cref="IDockerRuntimeService.EnsureLatestImageAsync"/>.</summary>
public enum EnsureLatestImageOutcome
{
    /// <summary>Pull reported new layers or fresh digest — container should recreate.</summary>
    Updated,
    /// <summary>Pull reported no new data — digest unchanged, no recreate needed.</summary>
    AlreadyUpToDate,
    /// <summary>Pull failed. Caller decides what to do (warn + continue).</summary>
    PullFailed,
}

/// <summary>Access to the container engine: images, containers, volumes and networks.</summary>
public interface IDockerRuntimeService
{
    /// <summary>
    /// PingAsync gives a plain yes or no for reaching the engine, while GetRuntimeInfoAsync returns
    /// details as ContainerRuntimeInfo.
    /// </summary>
    Task<bool> PingAsync(CancellationToken ct = default);
    Task<ContainerRuntimeInfo> GetRuntimeInfoAsync(CancellationToken ct = default);

    Task<IReadOnlyList<DockerImageSummary>> ListImagesAsync(string? referenceFilter = null, CancellationToken ct = default);
    Task<bool> PullImageAsync(string reference, CancellationToken ct = default);
    Task<bool> PullImageWithProgressAsync(string reference, Action<ImagePullProgress>? onProgress = null, CancellationToken ct = default);
    /// <summary>
    /// Can return null instead of an image record; the ownership initializer then skips its work
    /// with a reason naming the null inspect.
    /// </summary>
    Task<DockerImageInspect?> InspectImageAsync(string reference, CancellationToken ct = default);
    Task<bool> RemoveImageAsync(string reference, CancellationToken ct = default);
    Task<bool> TagImageAsync(string sourceRef, string targetRepo, string targetTag, CancellationToken ct = default);
    Task<IReadOnlyList<PrunedImageRecord>> PruneUnusedImagesAsync(CancellationToken ct = default);
    Task<EnsureLatestImageResult> EnsureLatestImageAsync(string reference, Action<string>? onLog = null, CancellationToken ct = default);
    Task<DockerLoadResult> LoadImageAsync(Stream tarStream, CancellationToken ct = default);
    Task<DockerBuildResult> BuildImageAsync(string contextDirectory, string dockerfileRelativePath, IReadOnlyList<string> tags, Action<DockerBuildProgress>? onProgress = null, CancellationToken ct = default);

    /// <summary>
    /// Create and start are separate calls, so a created container does not run until
    /// StartContainerAsync. The create result carries Success, ContainerId and Diagnostic, as the
    /// ownership initializer reads them.
    /// </summary>
    Task<DockerCreateResult> CreateContainerAsync(DockerContainerSpec spec, CancellationToken ct = default);
    Task StartContainerAsync(string containerId, CancellationToken ct = default);
    Task<bool> StopContainerAsync(string containerId, int timeoutSeconds = 10, CancellationToken ct = default);
    /// <summary>
    /// force and removeVolumes both default to false; the ownership initializer passes force true
    /// so a still-running init container is removed too.
    /// </summary>
    Task RemoveContainerAsync(string containerId, bool force = false, bool removeVolumes = false, CancellationToken ct = default);
    /// <summary>
    /// Can return null; the ownership initializer reads null as a container that no longer exists,
    /// and State running as not yet exited.
    /// </summary>
    Task<DockerContainerInspect?> InspectContainerAsync(string containerId, CancellationToken ct = default);
    /// <summary>
    /// tailLines defaults to the last 200 lines; the ownership initializer asks for 50.
    /// </summary>
    Task<string> GetContainerLogsAsync(string containerId, int tailLines = 200, CancellationToken ct = default);
    /// <summary>
    /// Streaming counterpart with a shorter default tail of 50, yielding strings as an async
    /// sequence.
    /// </summary>
    IAsyncEnumerable<string> StreamContainerLogsAsync(string containerId, int tailLines = 50, CancellationToken ct = default);
    /// <summary>
    /// All filters are optional, and stopped containers are included by default.
    /// </summary>
    Task<IReadOnlyList<DockerContainerSummary>> ListContainersAsync(IReadOnlyDictionary<string, string>? labelFilter = null, string? nameFilter = null, bool includeStopped = true, CancellationToken ct = default);
    Task<string> ExecAsync(string containerId, string command, CancellationToken ct = default);

    Task<bool> CreateVolumeAsync(string volumeName, CancellationToken ct = default);
    Task<bool> RemoveVolumeAsync(string volumeName, bool force = false, CancellationToken ct = default);
    Task<DockerContainerStatsSummary> GetContainerStatsAsync(string containerIdOrName, CancellationToken ct = default);

    /// <summary>Runs a disposable container with the given mounts and command, passing its output to <paramref name="onLog"/>.</summary>
    Task<DockerRunOneShotResult> RunOneShotAsync(string image, IReadOnlyList<string> namedVolumes, IReadOnlyList<string> bindMounts, IReadOnlyList<string> command, Action<string>? onLog = null, CancellationToken ct = default);

    /// <summary>
    /// Network calls address networks by name; ConnectNetworkAsync attaches a container by id.
    /// </summary>
    Task<bool> CreateNetworkAsync(string networkName, CancellationToken ct = default);
    Task<bool> ConnectNetworkAsync(string networkName, string containerId, CancellationToken ct = default);
    Task<IReadOnlyList<DockerNetworkEndpoint>> ListNetworkEndpointsAsync(string networkName, CancellationToken ct = default);
    Task<bool> NetworkExistsAsync(string networkName, CancellationToken ct = default);
    Task<IReadOnlyList<string>> ListNetworksAsync(CancellationToken ct = default);
    Task<bool> RemoveNetworkAsync(string networkName, CancellationToken ct = default);

    Task RestartContainerAsync(string containerId, CancellationToken ct = default);
    /// <summary>
    /// The copy calls take their paths in opposite order: container first for
    /// CopyFromContainerAsync, host first for CopyToContainerAsync.
    /// </summary>
    Task<bool> CopyFromContainerAsync(string containerId, string containerPath, string hostPath, CancellationToken ct = default);
    Task<bool> CopyToContainerAsync(string hostPath, string containerId, string containerPath, CancellationToken ct = default);
}
