/*
 * Read-side shape of an external provider, returned by all three queries. It has no client-secret
 * field, so the secret supplied at creation is never returned by these reads.
 */
namespace MelneVex.Identity.Application.IdentityProviders.DTOs;

public sealed record ExternalIdpDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    /// <summary>
    /// Holds IdpProtocol.Value as plain text rather than the domain protocol type.
    /// </summary>
    public string Protocol { get; init; } = string.Empty;
    public string Authority { get; init; } = string.Empty;
    public string ClientId { get; init; } = string.Empty;
    public string CallbackPath { get; init; } = string.Empty;
    public string Scopes { get; init; } = string.Empty;
    public bool AutoProvisionUsers { get; init; }
    public string AllowedDomains { get; init; } = string.Empty;
    public bool IsActive { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
}
