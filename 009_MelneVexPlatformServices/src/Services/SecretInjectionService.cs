/*
 * Defines two mutable result types for secret injection: a per-operation outcome with counts,
 * mount path and errors, and a per-secret record with its key, mount path, time and active flag.
 */
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Result of secret injection operation.
/// </summary>
public class SecretInjectionResult
{
    public bool Success { get; set; }
    public string AppId { get; set; } = "";
    public int SecretsInjected { get; set; }
    public string MountPath { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so callers can add errors without a null check.
    /// </summary>
    public List<string> Errors { get; set; } = [];
}

/// <summary>
/// Information about an injected secret.
/// </summary>
public class InjectedSecretInfo
{
    public string AppId { get; set; } = "";
    public string Key { get; set; } = "";
    public string MountPath { get; set; } = "";
    public DateTime InjectedAt { get; set; }
    public bool IsActive { get; set; }
}
