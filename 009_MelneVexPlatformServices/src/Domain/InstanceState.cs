/*
 * Carries a precomputed snapshot of one installed instance: its identity, domain, image and port
 * data, its desired state, the observed container state and health, and its sign-in client data.
 * The serving flag and the dashboard label are computed on each read from these stored values, and
 * InstanceStatusCalculator produces the label. Because of that they always match the values set at
 * construction and never need a separate update.
 */
using MelneVex.Licensing;

namespace MelneVex.Platform.Services.Domain;

// ── Final state models ─────────────────────────────────────────────

/// <summary>Pre-computed runtime state for one installed instance.</summary>
public sealed class InstanceState
{
    public string InstanceId { get; init; } = "";
    public string AppId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Subdomain { get; init; } = "";
    public string BaseDomain { get; init; } = "";
    /// <summary>
    /// A domain is formed only when both parts are non-empty. If either part is missing the result
    /// is empty, never a partial name such as "app.".
    /// </summary>
    public string FullDomain =>
        !string.IsNullOrEmpty(Subdomain) && !string.IsNullOrEmpty(BaseDomain)
            ? Subdomain + "." + BaseDomain
            : "";
    public string Version { get; init; } = "";
    public string Image { get; init; } = "";
    public string ContainerId { get; init; } = "";
    public int HostPort { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>
    /// Desired is what the platform intends for the instance. Together with ContainerRunning and
    /// IsOrphan it decides both IsRunning and DisplayStatus.
    /// </summary>
    public InstanceDesiredState Desired { get; init; }
    /// <summary>Whether the container is currently running (Docker-observed).</summary>
    public bool ContainerRunning { get; init; }
    /// <summary>Computed health state from Docker container state.</summary>
    public InstanceHealthState Health { get; init; }
    /// <summary>
    /// Whether this is an orphan instance with no parent account.
    /// Orphan instances cannot be started and should be uninstalled.
    /// </summary>
    public bool IsOrphan { get; init; }
    /// <summary>
    /// Whether the instance is actually serving traffic: container running,
    /// desired state is Deployed, and not an orphan.
    /// </summary>
    public bool IsRunning => ContainerRunning && Desired == InstanceDesiredState.Deployed && !IsOrphan;

    /// <summary>
    /// Pre-formatted status string matching the displayed dashboard label.
    /// </summary>
    public string DisplayStatus => InstanceStatusCalculator.ComputeDisplayStatus(this);
    public SsoClientInfo? SsoClient { get; init; }
    /// <summary>
    /// Whether this client is a self-auth identity — a core instance
    /// designated via <c>melnevex core-client</c> that authenticates
    /// itself to the MelneVex API. Self-auth instances cannot be
    /// installed, updated, or uninstalled.
    /// </summary>
    public bool IsSelfAuth { get; init; }
}
