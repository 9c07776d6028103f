/*
 * Holds the deploy runtime's settings: the compose binary path, the podman flag that picks the
 * injected SSO host alias, and a timeout for each operation.
 */
namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Configuration knobs for the external-app deploy runtime.
/// </summary>
public sealed class ExternalAppDeployOptions
{
    /// <summary>
    /// Name of the configuration section for these settings.
    /// </summary>
    public const string SectionName = "ExternalAppDeploy";

    /// <summary>
    /// Path to the <c>podman-compose</c> binary MelneVex runs.
    /// </summary>
    public string PodmanComposePath { get; set; } = "/usr/bin/podman-compose";

    /// <summary>
    /// Whether the SSO host provider runs podman. When true, the
    /// rootless-podman host alias IP
    /// (<see cref="ExternalAppComposeAssembler.PodmanRootlessHostAliasIp"/>)
    /// is injected as the <c>extra_hosts</c> value instead of the Docker
    /// <c>host-gateway</c> keyword.
    /// </summary>
    public bool RuntimeIsPodman { get; set; } = true;

    /// <summary>Generous timeout for pull/build of a cold-cache image.</summary>
    public TimeSpan StartTimeout { get; set; } = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Stop and restart get one minute each, and logs and status reads get fifteen seconds, far
    /// shorter than the ten-minute start allowance.
    /// </summary>
    public TimeSpan StopTimeout { get; set; } = TimeSpan.FromSeconds(60);
    public TimeSpan RestartTimeout { get; set; } = TimeSpan.FromSeconds(60);
    public TimeSpan LogsTimeout { get; set; } = TimeSpan.FromSeconds(15);
    public TimeSpan StatusTimeout { get; set; } = TimeSpan.FromSeconds(15);
}
