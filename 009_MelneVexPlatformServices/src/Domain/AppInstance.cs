/*
 * Holds a snapshot of one deployed app: its identity, domain, container and SSO details, all set
 * at initialization; FullDomain is computed on each read, and SsoClient is nullable.
 */
namespace MelneVex.Platform.Services.Domain;

public sealed record SsoClientInfo(string ClientId, string DisplayName);

public sealed class AppInstance
{
    public string InstanceId { get; init; } = "";
    public string AppId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Subdomain { get; init; } = "";
    public string BaseDomain { get; init; } = "";
    /// <summary>
    /// Yields "" unless both parts are non-empty. For example, Subdomain "wiki" with BaseDomain
    /// "lan" gives "wiki.lan", while an empty Subdomain gives "" rather than ".lan".
    /// </summary>
    public string FullDomain => !string.IsNullOrEmpty(Subdomain) && !string.IsNullOrEmpty(BaseDomain)
        ? $"{Subdomain}.{BaseDomain}"
        : "";
    public string Version { get; init; } = "";

    public string ContainerState { get; init; } = "";
    public bool IsRunning { get; init; }
    public string Image { get; init; } = "";
    public string ContainerId { get; init; } = "";
    public int HostPort { get; init; }
    public int InternalPort { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public bool IsOrphaned { get; init; }
    public SsoClientInfo? SsoClient { get; init; }
    public bool IsSelfAuth { get; init; }
}
