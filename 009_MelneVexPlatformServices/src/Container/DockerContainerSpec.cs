/*
 * Plain data carriers for the container layer: DockerContainerSpec describes what to run, while
 * DockerContainerInspect and HealthCheckLogEntry hold what the daemon reports for an existing
 * container. DockerNotRunningException wraps a connection failure and adds a hint that depends on
 * the runtime. The data types hold no logic beyond init-only properties and defaults, so a spec or
 * inspect result cannot change once it is built. Only the exception has behavior: it chooses its
 * message from the socket path it is given.
 */
namespace MelneVex.Platform.Services.Container;

/// <summary>
/// Inspection result — what the daemon reports for an existing container.
/// </summary>
public sealed class DockerContainerInspect
{
    /// <summary>
    /// Required members must be set in the object initializer, and the compiler rejects any
    /// construction that leaves one out.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Image { get; init; }
    public required string State { get; init; }
    public string? HealthStatus { get; init; }
    public IReadOnlyList<HealthCheckLogEntry>? HealthLog { get; init; }
    public int? ExitCode { get; init; }
    public string? Error { get; init; }
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? FinishedAt { get; init; }
    public IReadOnlyDictionary<string, string>? NetworkSettings { get; init; }
    /// <summary>
    /// Env and PortMappings default to empty collections, so callers can enumerate them without a
    /// null check. Here Env is a name-to-value dictionary, while the spec's Env is a flat string
    /// list.
    /// </summary>
    public IReadOnlyDictionary<string, string> Env { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<string> PortMappings { get; init; } = Array.Empty<string>();
}

/// <summary>
/// One health-probe run. As a record it compares by value, so two entries with identical fields are
/// equal.
/// </summary>
public sealed record HealthCheckLogEntry(DateTimeOffset Start, DateTimeOffset End, int ExitCode, string Output);

/// <summary>
/// Immutable description of a container the Docker runner must run.
/// </summary>
public sealed class DockerContainerSpec
{
    public required string Name { get; init; }
    public required string Image { get; init; }

    /// <summary>Docker HEALTHCHECK test — e.g. ["CMD-SHELL", "wget -qO- http://127.0.0.1:8099/readyz"].</summary>
    public IReadOnlyList<string>? Healthcheck { get; init; }
    /// <summary>--health-interval, e.g. TimeSpan.FromSeconds(15).</summary>
    public TimeSpan? HealthcheckInterval { get; init; }
    /// <summary>--health-timeout.</summary>
    public TimeSpan? HealthcheckTimeout { get; init; }
    /// <summary>--health-start-period.</summary>
    public TimeSpan? HealthcheckStartPeriod { get; init; }
    /// <summary>--health-retries.</summary>
    public int? HealthcheckRetries { get; init; }

    /// <summary>Override ENTRYPOINT (--entrypoint). First element is the binary, rest are args.</summary>
    public IReadOnlyList<string>? Entrypoint { get; init; }
    /// <summary>Container COMMAND (after image).</summary>
    public IReadOnlyList<string>? Command { get; init; }

    /// <summary>--add-host entries, each in the form "host.docker.internal:host-gateway".</summary>
    public IReadOnlyList<string>? ExtraHosts { get; init; }
    /// <summary>--init — Tini as PID 1 to reap zombies.</summary>
    public bool? Init { get; init; }
    /// <summary>--user, e.g. "0" or "1000:1000".</summary>
    public string? User { get; init; }
    /// <summary>--workdir inside the container.</summary>
    public string? WorkingDir { get; init; }
    /// <summary>--group-add groups, e.g. ["video", "render"] for GPU access.</summary>
    public IReadOnlyList<string>? GroupAdd { get; init; }
    /// <summary>
    /// Collections left unset default to empty, never null, so a consumer can iterate every list
    /// and dictionary on a spec directly.
    /// </summary>
    public IReadOnlyList<string> Env { get; init; } = Array.Empty<string>();
    /// <summary>-p mappings: "hostPort:containerPort/proto", e.g. "1883:1883/tcp".</summary>
    public IReadOnlyList<string> PortMappings { get; init; } = Array.Empty<string>();
    /// <summary>-v host-path:container-path.</summary>
    public IReadOnlyList<string> BindMounts { get; init; } = Array.Empty<string>();
    /// <summary>-v named-volume:container-path.</summary>
    public IReadOnlyList<string> NamedVolumes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Networks { get; init; } = Array.Empty<string>();
    /// <summary>
    /// A spec that leaves this unset gets "unless-stopped".
    /// </summary>
    public string RestartPolicy { get; init; } = "unless-stopped";
    public IReadOnlyDictionary<string, string> Labels { get; init; } = new Dictionary<string, string>();
}

/// <summary>Raised when the Docker daemon is unreachable on the configured Unix socket.</summary>
public sealed class DockerNotRunningException(string socketPath, Exception inner)
    : Exception(BuildMessage(socketPath), inner)
{
    /// <summary>
    /// Kept separately so handlers can read the path without parsing the message.
    /// </summary>
    public string SocketPath { get; } = socketPath;

    /// <summary>
    /// Static because it runs inside the base constructor call, before the instance exists.
    /// </summary>
    private static string BuildMessage(string socketPath)
    {
        // The socket path is the signal: anything containing "podman" is the podman runtime.
        bool isPodman = socketPath.Contains("podman", StringComparison.OrdinalIgnoreCase);
        // Matching is a case-insensitive substring test. A path such as
        // /run/user/1000/podman/podman.sock yields the podman hint, while /var/run/docker.sock
        // falls through to the docker one.
        if (isPodman)
        {
            return $"Container runtime (podman) is not reachable at {socketPath}. " +
                   "Fix: ensure the rootless podman socket is running " +
                   "(systemctl --user start podman.socket, or restart melnevex-admin so " +
                   "XDG_RUNTIME_DIR/DOCKER_HOST apply).";
        }

        return $"Container runtime (docker) is not reachable at {socketPath}. " +
               "Fix: sudo systemctl enable --now docker";
    }
}
