using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace MelneVex.Platform.Services.Services;

/// <summary>Infrastructure validation outcome produced by IDockerRuntimeService.ValidateInfraAsync.</summary>
public sealed record InfraValidationResult(
    bool Passed,
    string? Error,
    int DurationMs,
    string? Detail
);

/// <summary>
/// Docker container specification for a well-known infrastructure service
/// (PostgreSQL, Redis, MinIO, NATS). Encapsulates image, port, volume, and
/// environment defaults. Used by DockerRuntimeService.StartInfraAsync.
/// </summary>
public record InfraDefinition
{
    /// <summary>Full Docker image reference (e.g. "postgres:16-alpine").</summary>
    public string Image { get; init; } = "";

    /// <summary>Well-known container name (e.g. "melnevex-postgres").</summary>
    public string ContainerName { get; init; } = "";

    /// <summary>Host port to expose (e.g. 5432 for PostgreSQL).</summary>
    public int Port { get; init; }

    /// <summary>Optional secondary host port (e.g. 9001 for MinIO console).</summary>
    public int? SecondaryPort { get; init; }

    /// <summary>Environment variables for the container (e.g. POSTGRES_USER).</summary>
    public Dictionary<string, string> EnvironmentVariables { get; init; } = new();

    /// <summary>
    /// Bind-mount specifications in "hostPath:containerPath" format for
    /// StorageKind.Shared / StorageKind.LocalPath resources.
    /// </summary>
    public List<string> VolumeMounts { get; init; } = new();

    /// <summary>
    /// Named-volume specifications in "volumeName:containerPath" format for
    /// StorageKind.Named resources AND StorageKind.PerApp resources.
    /// For PerApp, resolved by <see cref="Container.IDockerRuntimeService.ResolveInfraDefinition"/>
    /// into a per-instance volume name like
    /// "melnevex-{instanceId}-{serviceType}-{resourceName}".
    /// </summary>
    public List<string> NamedVolumes { get; init; } = new();

    /// <summary>
    /// Storage strategy for this service. Defaults to
    /// <see cref="StorageKind.Named"/> for compatibility with the four
    /// canonical infra services (postgres, redis, minio, nats) — keeping
    /// existing Docker volume names unchanged.
    /// </summary>
    public StorageKind VolumeKind { get; init; } = StorageKind.Named;

    /// <summary>
    /// Extra Docker bind-like entries for modes that cannot be expressed as plain
    /// bind mounts or named volumes.
    /// SidecarContainerShare uses "container:containerName".
    /// Tmpfs uses "tmpfs:containerPath" or "tmpfs:containerPath:mode[:size]".
    /// </summary>
    public List<string> ExtraBinds { get; init; } = new();

    /// <summary>Command override for the container entrypoint (empty = default).</summary>
    public string Command { get; init; } = "";

    /// <summary>Whether this service is a container (default) or a native process.</summary>
    public string Type { get; init; } = "container";

    /// <summary>Whether the service is currently running.</summary>
    public bool IsRunning { get; set; }

    /// <summary>Version of the service, when known.</summary>
    public string? Version { get; set; }

    /// <summary>When the service was last validated.</summary>
    public DateTime? LastValidatedAt { get; set; }

    /// <summary>Status of the last validation.</summary>
    public string? LastValidationStatus { get; set; }

    /// <summary>Error of the last validation, if any.</summary>
    public string? LastValidationError { get; set; }
}
