namespace MelneVex.Platform.Services.Container;

/// <summary>
/// Daemon-neutral snapshot of the active container runtime. One schema serves Docker and Podman,
/// rootless or rootful, so the UI renders a single card shape regardless of which runtime is active.
/// </summary>
public sealed record ContainerRuntimeInfo
{
    /// <summary><c>docker</c> | <c>docker-compat</c> | <c>podman</c>.</summary>
    public required string Kind { get; init; }

    /// <summary>True when the backing daemon is Podman.</summary>
    public bool IsPodman { get; init; }

    /// <summary>Socket URI the client is connected to.</summary>
    public required string SocketPath { get; init; }

    /// <summary>Persisted supervisor setting: <c>auto</c> | <c>docker</c> | <c>podman</c>.</summary>
    public required string RuntimeSetting { get; init; }

    /// <summary>Server version string.</summary>
    public string? ServerVersion { get; init; }

    /// <summary>API version reported by the daemon.</summary>
    public string? ApiVersion { get; init; }

    /// <summary>Host OS string.</summary>
    public string? OperatingSystem { get; init; }

    /// <summary>Host OS type, e.g. linux.</summary>
    public string? OsType { get; init; }

    /// <summary>Host architecture, e.g. amd64 / arm64.</summary>
    public string? Architecture { get; init; }

    /// <summary>Kernel version string.</summary>
    public string? KernelVersion { get; init; }

    /// <summary>
    /// Storage driver reported by the daemon (overlay2 etc.).
    /// </summary>
    public string? Driver { get; init; }

    /// <summary>Number of running containers reported by the daemon.</summary>
    public int ContainersRunning { get; init; }

    /// <summary>Number of images known to the daemon.</summary>
    public int Images { get; init; }

    /// <summary>Supervision mode string.</summary>
    public required string SupervisionMode { get; init; }
}
