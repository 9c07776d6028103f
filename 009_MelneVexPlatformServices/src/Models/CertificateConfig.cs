/*
 * Holds the certificate settings, the status of an installed certificate and the outcome of one
 * provisioning attempt. CertificateConfig holds both ACME fields and custom-file fields next to a
 * Mode value. CertificateStatus derives its expiry figures from NotAfter.
 */
namespace MelneVex.Platform.Services.Models;

public class CertificateConfig
{
    /// <summary>
    /// Without an initializer, Mode starts at its enum's zero value.
    /// </summary>
    public CertificateMode Mode { get; set; }
    public string CertDataDir { get; set; } = "/data/certs";

    // Let's Encrypt
    public string AcmeEmail { get; set; } = "";
    public string AcmeDirectoryUrl { get; set; } = "https://acme-staging-v02.api.letsencrypt.org/directory";
    public List<string> DomainNames { get; set; } = new();
    public string ChallengeType { get; set; } = "http-01";
    public string DnsProvider { get; set; } = "";
    public Dictionary<string, string> DnsCredentials { get; set; } = new();

    // custom
    public string CustomCertPath { get; set; } = "";
    public string CustomKeyPath { get; set; } = "";
    public string CustomCertPassword { get; set; } = "";

    public string BaseDomain { get; set; } = "mylan.test";

    // tracking
    public DateTime? CertificateExpiry { get; set; }
    public DateTime? LastProvisionedAt { get; set; }
}

public class CertificateStatus
{
    public CertificateMode Mode { get; set; }
    public bool IsConfigured { get; set; }
    public string Subject { get; set; } = "";
    public string Issuer { get; set; } = "";
    public string Thumbprint { get; set; } = "";
    public DateTime NotBefore { get; set; }
    public DateTime NotAfter { get; set; }
    /// <summary>
    /// Gives whole days left, truncated by the int cast and clamped at 0. Example: NotAfter 45.7
    /// days ahead gives 45, and a past date gives 0. DateTime subtraction ignores Kind, so NotAfter
    /// is compared as if it were UTC.
    /// </summary>
    public int DaysUntilExpiry => Math.Max(0, (int)(NotAfter - DateTime.UtcNow).TotalDays);
    /// <summary>
    /// True within 30 days, after expiry, and for an unset NotAfter (DateTime.MinValue), because
    /// each makes DaysUntilExpiry 30 or less.
    /// </summary>
    public bool NeedsRenewal => DaysUntilExpiry <= 30;
    public List<string> DomainNames { get; set; } = new();
    public string? RootCaSubject { get; set; }
    public string? RootCaThumbprint { get; set; }
}

public class CertificateProvisionResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string? CertPath { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? Thumbprint { get; set; }
}
