/*
 * Holds one sign-in client's display data for a client list, with three flags set at construction
 * and an orphan flag computed from two of them. A client counts as an orphan only when it is
 * neither a self-auth registration nor deployed, and HasSecret plays no part in that.
 */
namespace MelneVex.Platform.Services.Domain;

/// <summary>
/// Lightweight projection of <see cref="ConnectionClientStatus"/> combining
/// the SSO client record, instance data, and self-auth registry for
/// client manager UI.
/// </summary>
public sealed class ClientStatusEntry
{
    /// <summary>Whether a client secret is persisted on disk.</summary>
    public bool HasSecret { get; init; }

    /// <summary>Whether the client is a core self-authentication registration.</summary>
    public bool IsSelfAuth { get; init; }

    /// <summary>Whether the client's app instance is currently deployed.</summary>
    public bool IsDeployed { get; init; }

    /// <summary>
    /// Whether this is an orphan client with no matching self-auth or
    /// deployed instance.
    /// </summary>
    public bool IsOrphan => !IsSelfAuth && !IsDeployed;

    /// <summary>
    /// These identity and domain strings default to empty rather than null, so readers can format
    /// them without null checks.
    /// </summary>
    public string ClientId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string AppId { get; init; } = "";
    public string InstanceId { get; init; } = "";
    public string Subdomain { get; init; } = "";
    public string FullDomain { get; init; } = "";
}
