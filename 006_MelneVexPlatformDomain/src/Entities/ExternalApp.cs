/*
 * An operator-supplied compose app run behind the platform: its slug, host name, listen port, the
 * shared infrastructure it asked for, and how far platform setup got (infra, OIDC client, route),
 * with the cached infra values and client secret kept encrypted.
 */
namespace MelneVex.Platform.Domain.Entities;

public class ExternalApp
{
    public int Id { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string ComposeContent { get; set; } = string.Empty;
    public string Subdomain { get; set; } = string.Empty;
    public string BaseDomain { get; set; } = string.Empty;
    public int ListenPort { get; set; }
    public bool InfraPostgres { get; set; }
    public bool InfraRedis { get; set; }
    public bool InfraMinio { get; set; }
    public bool InfraNats { get; set; }
    public ExternalAppStatus Status { get; set; }
    public string? LastError { get; set; }
    public bool InfraProvisioned { get; set; }
    public string? EncryptedInfraInfo { get; set; }
    public string? OidcClientId { get; set; }
    public string? EncryptedOidcClientSecret { get; set; }
    public bool RouteRegistered { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
