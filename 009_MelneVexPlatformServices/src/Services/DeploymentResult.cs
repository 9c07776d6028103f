/*
 * Carries the outcome of one deployment and a summary of one deployed instance as plain mutable
 * property bags. The string properties default to empty, so readers never see null in them; the
 * optional container, compose and SSO values stay nullable.
 */
namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Outcome of deploying an app instance.
/// </summary>
public class DeploymentResult
{
    /// <summary>
    /// Defaults to false, so a result that was never filled in reads as a failure.
    /// </summary>
    public bool Success { get; set; }
    public int Port { get; set; }
    public string? PrimaryContainerName { get; set; }
    public bool PrimaryContainerNameResolvedFromCompose { get; set; }
    public string? RenderedCompose { get; set; }
    public string? SsoClientId { get; set; }
    public bool KeepResources { get; set; }
    public string? KeptContainerName { get; set; }
    public string AppId { get; set; } = "";
    public string InstanceId { get; set; } = "";
    public string Domain { get; set; } = "";
    public string DataDir { get; set; } = "";
    public string ComposeDir { get; set; } = "";
    /// <summary>
    /// Empty rather than null on success, so a check for an empty string is enough to detect that
    /// no error was recorded.
    /// </summary>
    public string Error { get; set; } = "";
    /// <summary>
    /// Starts as an empty array, so callers can enumerate the warnings without a null check when
    /// none were set.
    /// </summary>
    public IReadOnlyList<string> VolumeOwnershipWarnings { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Information about a deployed app instance.
/// </summary>
public class DeployedAppInfo
{
    public int Port { get; set; }
    public string? LastError { get; set; }
    public string AppId { get; set; } = "";
    public string InstanceId { get; set; } = "";
    public string Domain { get; set; } = "";
    public string ComposeDir { get; set; } = "";
    public string DataDir { get; set; } = "";
    public string State { get; set; } = "";
}
