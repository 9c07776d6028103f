/*
 * How a managed certificate is obtained, and whether it is currently ready; and the per-domain
 * certificate record itself.
 */
namespace MelneVex.Platform.Domain.Entities;

public enum ManagedCertificateMode
{
    LetsEncryptHttp01 = 0,
    Custom = 1,
    SelfSigned = 2
}

public enum ManagedCertificateStatus
{
    Ready = 0,
    NotReady = 1
}

/// <summary>
/// One certificate kept for a host name: its SANs (comma separated, primary first), how and for
/// whom it was obtained, where the PFX lives, whether it is ready, and its expiry and renewal state.
/// </summary>
public class ManagedCertificate
{
    /// <summary>A ready certificate is renewed once fewer than this many days remain.</summary>
    public static readonly TimeSpan RenewalWindow = TimeSpan.FromDays(30);

    public int Id { get; set; }
    public string Domain { get; set; } = string.Empty;
    public string SanNames { get; set; } = string.Empty;
    public ManagedCertificateMode Mode { get; set; }
    public string Source { get; set; } = string.Empty;
    public string? PfxPath { get; set; }
    public ManagedCertificateStatus Status { get; set; } = ManagedCertificateStatus.NotReady;
    public DateTime? IssuedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime? LastRenewalAt { get; set; }
    public string? RenewalError { get; set; }

    public bool IsReady => Status == ManagedCertificateStatus.Ready;

    /// <summary>True when the certificate is not ready, has no expiry, or expires within <see cref="RenewalWindow"/>.</summary>
    public bool NeedsRenewal => !IsReady || ExpiresAt is null || ExpiresAt.Value - DateTime.UtcNow <= RenewalWindow;

    public void MarkReady(DateTime expiresAtUtc)
    {
        Status = ManagedCertificateStatus.Ready;
        ExpiresAt = expiresAtUtc;
        LastRenewalAt = DateTime.UtcNow;
        RenewalError = null;
    }

    public void MarkNotReady(string error)
    {
        Status = ManagedCertificateStatus.NotReady;
        LastRenewalAt = DateTime.UtcNow;
        RenewalError = error;
    }
}
