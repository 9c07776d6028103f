/*
 * An API access key: only the SHA-256 hash of the full token and a short display prefix are kept,
 * with optional customer details, owner, expiry, revocation and last use.
 */
namespace MelneVex.Platform.Domain.Entities;

public class ApiKey
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string KeyHash { get; set; } = string.Empty;
    public string KeyPrefix { get; set; } = string.Empty;
    public string? Scopes { get; set; }
    public string? CustomerEmail { get; set; }
    public string? CustomerName { get; set; }
    public string? Company { get; set; }
    public string? CreatedBy { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ExpiresAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public DateTime? RevokedAt { get; set; }
    public string? RevokedReason { get; set; }

    /// <summary>Usable: not revoked and not past its expiry.</summary>
    public bool IsActive => RevokedAt is null && (ExpiresAt is null || ExpiresAt.Value >= DateTime.UtcNow);
}
