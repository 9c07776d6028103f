/*
 * One row of the security trail: a login failure or success, a block raised or lifted, or an
 * allow-list hit, for an address and optional username.
 */
namespace MelneVex.Platform.Domain.Entities;

public sealed class SecurityTrailEvent
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTime OccurredAtUtc { get; init; } = DateTime.UtcNow;
    public SecurityTrailKind Kind { get; init; }
    public string IpAddress { get; init; } = string.Empty;
    public string? Username { get; init; }
    public string? Detail { get; init; }
}
