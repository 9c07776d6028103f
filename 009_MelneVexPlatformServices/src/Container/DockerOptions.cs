namespace MelneVex.Platform.Services.Container;

/// <summary>
/// Configuration for the platform Docker abstraction. Bound from the
/// <c>Docker</c> section in appsettings.
/// </summary>
public sealed class DockerOptions
{
    /// <summary>Bound from <c>appsettings.json → Docker</c>.</summary>
    public const string SectionName = "Docker";

    /// <summary>
    /// Docker daemon endpoint. Defaults to the local Unix socket; on Windows
    /// set to the named-pipe URI ("npipe://./pipe/docker_engine") or a TCP
    /// endpoint ("tcp://127.0.0.1:2375").
    /// </summary>
    public string SocketPath { get; set; } = "unix:///var/run/docker.sock";

    /// <summary>
    /// Container runtime: "auto" (detect by deploy mode), "docker", or "podman".
    /// </summary>
    public string Runtime { get; set; } = "auto";

    /// <summary>
    /// Default agent deploy mode ("direct" or "inspector") used when no per-call
    /// mode is given. Defaults to "direct".
    /// </summary>
    public string DeployMode { get; set; } = "direct";

    /// <summary>
    /// Name of the docker network agent containers attach to.
    /// </summary>
    public string AppNetworkName { get; set; } = "melnevex";

    /// <summary>
    /// True → persist agent data in named volumes (<c>melnevex-&lt;name&gt;</c>).
    /// False → host bind mounts.
    /// </summary>
    public bool UseNamedVolumes { get; set; }

    /// <summary>Root directory for agent data on the host.</summary>
    public string DataRoot { get; set; } = "/opt/melnevex/native-data";

    /// <summary>
    /// Where the platform extracts uploaded artifact tarballs in Direct
    /// mode. Sits next to <see cref="DataRoot"/>.
    /// </summary>
    public string InstallRoot { get; set; } = "/opt/melnevex/native-apps";

    /// <summary>
    /// Seconds to wait for a freshly-started container to pass its health check
    /// before flipping to Running.
    /// </summary>
    public int DefaultHealthCheckTimeoutSeconds { get; set; } = 90;
}
