/*
 * Contract for running the platform's shared infrastructure containers: create and start one from
 * a complete spec, then start, stop, remove or restart it by container name.
 */
namespace MelneVex.Platform.Services.Container;

/// <summary>
/// Infra-container lifecycle layer — what the platform runs the postgres /
/// redis / nats / minio container set with.
///
/// API surface mirrors <see cref="IAppContainerRuntime"/>.
/// </summary>
public interface IInfraContainerRuntime
{
    /// <summary>
    /// Create + start the named container. The spec already carries the
    /// platform's network / volume / env / labels — the runtime is responsible
    /// only for the engine's create+start call.
    /// </summary>
    Task<ContainerStartResult> CreateAndStartAsync(DockerContainerSpec spec, CancellationToken ct = default);

    /// <summary>
    /// After CreateAndStartAsync, these calls address the container by name only, not by spec.
    /// </summary>
    Task StartAsync(string containerName, CancellationToken ct = default);
    Task StopAsync(string containerName, CancellationToken ct = default);
    Task RemoveAsync(string containerName, CancellationToken ct = default);
    Task RestartAsync(string containerName, CancellationToken ct = default);
}
