/*
 * Flat per-app snapshot built by LicenseTierResolver. Edition holds the lowercase tier name and
 * EditionValue the raw enum number. The two booleans reflect this app's edition, not necessarily
 * the license-wide one.
 */
namespace MelneVex.Licensing.Models;

public sealed record AppLicenseStatus
{
    public string AppId { get; init; } = string.Empty;
    public string Edition { get; init; } = "community";
    public int EditionValue { get; init; }
    public string LicenseId { get; init; } = string.Empty;
    public string IssuedTo { get; init; } = string.Empty;
    public string InstallId { get; init; } = string.Empty;
    public DateTime? IssuedAt { get; init; }
    public DateTime? ExpiresAt { get; init; }
    public bool IsValid { get; init; }
    public bool IsExpired { get; init; }
    public bool IsBusinessProOrHigher { get; init; }
    public bool IsEnterprise { get; init; }
}
