/*
 * Resolves containers through Docker labels and names. An instance's containers are those labelled
 * with its id, and the main one is the first whose name mentions no infra service. Shared infra is
 * found through two label lookups, with a name-prefix search as the last resort. Every method
 * issues fresh list calls and nothing is cached.
 */
using MelneVex.Platform.Services.Container;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Finds an instance's containers. Per-instance containers carry
/// melnevex.instance-id; the shared platform infra (MinIO / NATS / Redis /
/// Postgres) belongs to no instance.
/// </summary>
public interface IAppBackupInstanceLocator
{
    /// <summary>All of an instance's containers (any state).</summary>
    Task<IReadOnlyList<DockerContainerSummary>> ListInstanceContainersAsync(string instanceId);

    /// <summary>
    /// The container to docker-exec into for hooks: the first instance
    /// container that is not one of the shared platform infra services.
    /// </summary>
    Task<DockerContainerSummary?> FindMainContainerAsync(string instanceId);

    /// <summary>
    /// The instance's own container whose name contains the service kind.
    /// Null when the instance has no such container.
    /// </summary>
    Task<DockerContainerSummary?> FindOwnInfraContainerAsync(string instanceId, string kind);

    /// <summary>
    /// The shared platform's infra container for a service kind
    /// ("postgres" / "redis" / "minio" / "nats"), looked up by the
    /// melnevex.infra-service and melnevex.infra labels, then by name prefix.
    /// </summary>
    Task<DockerContainerSummary?> FindSharedInfraContainerAsync(string kind);
}

public sealed class AppBackupInstanceLocator(IDockerRuntimeService docker) : IAppBackupInstanceLocator
{
    /// <summary>
    /// A container name that contains any of these, anywhere and in any case, counts as
    /// infrastructure when choosing the main container.
    /// </summary>
    private static readonly string[] InfraNameMarkers = ["postgres", "redis", "minio", "nats"];

    public async Task<IReadOnlyList<DockerContainerSummary>> ListInstanceContainersAsync(string instanceId)
    {
        var all = await docker.ListContainersAsync(
            new Dictionary<string, string> { ["melnevex.instance-id"] = instanceId },
            null,
            true);
        return all;
    }

    public async Task<DockerContainerSummary?> FindMainContainerAsync(string instanceId)
    {
        var all = await ListInstanceContainersAsync(instanceId);
        if (all.Count == 0) return null;

        // The shared platform infra (postgres/redis/minio/nats) is never the app.
        return all.FirstOrDefault(c => !InfraNameMarkers.Any(m => c.Name.Contains(m, StringComparison.OrdinalIgnoreCase)))
            ?? all[0];
    }

    public async Task<DockerContainerSummary?> FindOwnInfraContainerAsync(string instanceId, string kind)
    {
        var all = await ListInstanceContainersAsync(instanceId);
        // This is a substring match in any case, so the first container in list order whose name
        // contains the kind wins.
        return all.FirstOrDefault(c => c.Name.Contains(kind, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<DockerContainerSummary?> FindSharedInfraContainerAsync(string kind)
    {
        var byService = await docker.ListContainersAsync(
            new Dictionary<string, string> { ["melnevex.infra-service"] = kind },
            null,
            true);
        // Lookups go from the exact infra-service label, to the broader infra label, to the name;
        // the first container of the first non-empty lookup is returned.
        if (byService.Count > 0) return byService[0];

        var byFamily = await docker.ListContainersAsync(
            new Dictionary<string, string> { ["melnevex.infra"] = kind },
            null,
            true);
        if (byFamily.Count > 0) return byFamily[0];

        // Unlabelled containers — fall back to the platform's own name prefix.
        var all = await docker.ListContainersAsync(null, $"melnevex-{kind}", true);
        return all.FirstOrDefault();
    }
}
