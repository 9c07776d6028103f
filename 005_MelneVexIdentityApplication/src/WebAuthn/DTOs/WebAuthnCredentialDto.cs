/*
 * Read-only view of a WebAuthn credential: id, name, Aaguid, creation time and an optional
 * last-use time. Strings default to empty.
 */
namespace MelneVex.Identity.Application.WebAuthn.DTOs;

public sealed record WebAuthnCredentialDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Aaguid { get; init; } = string.Empty;
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? LastUsedAt { get; init; }
}
