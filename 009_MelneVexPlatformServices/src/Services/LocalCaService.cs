/*
 * The platform's own certificate authority. It keeps a self-signed root (root-ca.crt in PEM, with
 * its private key in root-ca.key) in the LocalCa:DataDir folder and issues TLS leaf certificates
 * for LAN host names, each stored as a password-less PFX under leaf/ so Kestrel can serve it.
 * InitializeAsync creates the root when it is missing (or always, when forced); issuing creates the
 * root first if needed. The info, PEM and DER reads serve the root to devices that must trust it,
 * the issued list and revoke work on the leaf files, and CheckHealth reports root defects that
 * RegenerateAllAsync repairs by minting a new root and re-issuing every leaf under it.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>Root CA summary; IsInitialized is false (and the rest empty) before a root exists.</summary>
public sealed class CaInfo
{
    public bool IsInitialized { get; init; }
    public string Subject { get; init; } = "";
    public DateTime NotBefore { get; init; }
    public DateTime NotAfter { get; init; }
    /// <summary>SHA-256 fingerprint of the root, upper-case hex.</summary>
    public string Thumbprint { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    public string CertDerBase64 { get; init; } = "";
}

/// <summary>One leaf certificate file that the CA issued.</summary>
public sealed class IssuedCertificateInfo
{
    public string Filename { get; init; } = "";
    public string Hostname { get; init; } = "";
    public string Subject { get; init; } = "";
    public DateTime NotBefore { get; init; }
    public DateTime NotAfter { get; init; }
    public string Thumbprint { get; init; } = "";
}

/// <summary>Result of <see cref="LocalCaService.CheckHealth"/>.</summary>
public sealed class CaHealthReport
{
    public bool IsHealthy => Issues.Count == 0;
    public List<string> Issues { get; } = new();
}

/// <summary>
/// Local certificate authority for *.{LAN domain} TLS certificates.
/// </summary>
public sealed class LocalCaService
{
    public const string RootSubject = "CN=MelneVex Local Root CA, O=MelneVex";
    private const int RootValidityYears = 10;
    private const int RenewRootWithinDays = 30;

    private readonly ILogger<LocalCaService> _logger;
    private readonly string? _defaultDomain;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public LocalCaService(IConfiguration configuration, ILogger<LocalCaService> logger)
    {
        _logger = logger;
        DataDir = configuration["LocalCa:DataDir"] ?? "/data/certs";
        _defaultDomain = configuration["LocalCa:DefaultDomain"] ?? configuration["MelneVex:BaseDomain"];
    }

    public string DataDir { get; }
    public string RootCertPath => Path.Combine(DataDir, "root-ca.crt");
    public string RootKeyPath => Path.Combine(DataDir, "root-ca.key");
    public string LeafDir => Path.Combine(DataDir, "leaf");

    /// <summary>
    /// Creates the root CA when it is missing or when <paramref name="force"/> is set. With
    /// <paramref name="generateBaseRoot"/> the wildcard leaf for the configured base domain is
    /// issued too when it doesn't exist yet.
    /// </summary>
    public async Task InitializeAsync(bool force = false, bool generateBaseRoot = false)
    {
        await _lock.WaitAsync();
        try
        {
            if (force || !File.Exists(RootCertPath) || !File.Exists(RootKeyPath))
                CreateRoot();
        }
        finally
        {
            _lock.Release();
        }

        if (generateBaseRoot && !string.IsNullOrWhiteSpace(_defaultDomain))
        {
            var wildcard = "*." + _defaultDomain.Trim().TrimStart('.');
            if (!File.Exists(GetLeafCertPath(wildcard)))
                await IssueLeafCertificateAsync(wildcard, 365);
        }
    }

    /// <summary>
    /// Issues (or re-issues) a server certificate for <paramref name="hostname"/>, stores it as
    /// PFX at <see cref="GetLeafCertPath"/> and returns it with its private key.
    /// </summary>
    public async Task<X509Certificate2> IssueLeafCertificateAsync(string hostname, int validityDays = 365)
    {
        hostname = (hostname ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        if (!DnsService.IsValidHostName(hostname))
            throw new ArgumentException($"'{hostname}' is not a valid host name", nameof(hostname));
        if (validityDays <= 0)
            throw new ArgumentOutOfRangeException(nameof(validityDays), "Validity must be at least one day");

        await _lock.WaitAsync();
        try
        {
            if (!File.Exists(RootCertPath) || !File.Exists(RootKeyPath))
                CreateRoot();
            using var root = LoadRootWithKey();
            // A leaf never outlives the root that signs it.
            var notAfter = DateTimeOffset.UtcNow.AddDays(validityDays);
            if (notAfter > root.NotAfter) notAfter = root.NotAfter.ToUniversalTime();

            using var key = RSA.Create(2048);
            var req = new CertificateRequest($"CN={hostname}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName(hostname);
            if (hostname.StartsWith("*.", StringComparison.Ordinal)) san.AddDnsName(hostname[2..]);
            req.CertificateExtensions.Add(san.Build());
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(root, true, false));

            using var signed = req.Create(root, DateTimeOffset.UtcNow.AddMinutes(-5), notAfter, NewSerial());
            using var withKey = signed.CopyWithPrivateKey(key);
            var pfx = withKey.Export(X509ContentType.Pkcs12);

            Directory.CreateDirectory(LeafDir);
            var path = GetLeafCertPath(hostname);
            WriteFileAtomic(path, pfx, secret: true);
            _logger.LogInformation("[LocalCA] Issued leaf for {Host}, valid until {NotAfter:u}", hostname, notAfter);
            return X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.Exportable);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Where the PFX for <paramref name="hostname"/> lives ("*" becomes "_wildcard").</summary>
    public string GetLeafCertPath(string hostname)
        => Path.Combine(LeafDir, LeafFileName(hostname));

    public CaInfo GetCaInfo()
    {
        var root = TryLoadRootCert();
        if (root is null) return new CaInfo { IsInitialized = false };
        using (root)
        {
            return new CaInfo
            {
                IsInitialized = File.Exists(RootKeyPath),
                Subject = root.Subject,
                NotBefore = root.NotBefore.ToUniversalTime(),
                NotAfter = root.NotAfter.ToUniversalTime(),
                Thumbprint = root.GetCertHashString(HashAlgorithmName.SHA256),
                SerialNumber = root.SerialNumber,
                CertDerBase64 = Convert.ToBase64String(root.RawData)
            };
        }
    }

    /// <summary>The root in DER form; empty before the root exists.</summary>
    public byte[] GetRootCaDerBytes()
    {
        using var root = TryLoadRootCert();
        return root?.RawData ?? [];
    }

    /// <summary>The root in PEM form; null before the root exists.</summary>
    public string? GetRootCaPem()
    {
        using var root = TryLoadRootCert();
        return root?.ExportCertificatePem();
    }

    public Task<List<IssuedCertificateInfo>> GetIssuedCertificatesAsync()
    {
        var list = new List<IssuedCertificateInfo>();
        if (!Directory.Exists(LeafDir)) return Task.FromResult(list);
        foreach (var file in Directory.GetFiles(LeafDir, "*.pfx").OrderBy(f => f, StringComparer.Ordinal))
        {
            try
            {
                using var cert = X509CertificateLoader.LoadPkcs12FromFile(file, null);
                list.Add(new IssuedCertificateInfo
                {
                    Filename = Path.GetFileName(file),
                    Hostname = cert.GetNameInfo(X509NameType.DnsName, false),
                    Subject = cert.Subject,
                    NotBefore = cert.NotBefore.ToUniversalTime(),
                    NotAfter = cert.NotAfter.ToUniversalTime(),
                    Thumbprint = cert.GetCertHashString(HashAlgorithmName.SHA256)
                });
            }
            catch (CryptographicException ex)
            {
                _logger.LogWarning(ex, "[LocalCA] Unreadable leaf file {File}", file);
            }
        }
        return Task.FromResult(list);
    }

    /// <summary>
    /// Deletes an issued leaf by its file name as listed by GetIssuedCertificatesAsync. Names with
    /// a directory part are refused. False when no such leaf exists.
    /// </summary>
    public bool RevokeCertificate(string filename)
    {
        if (string.IsNullOrWhiteSpace(filename) || Path.GetFileName(filename) != filename ||
            !filename.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase))
            return false;
        var path = Path.Combine(LeafDir, filename);
        if (!File.Exists(path)) return false;
        File.Delete(path);
        _logger.LogInformation("[LocalCA] Revoked (deleted) leaf {File}", filename);
        return true;
    }

    /// <summary>Checks the stored root for defects that make clients reject its leaves.</summary>
    public CaHealthReport CheckHealth()
    {
        var report = new CaHealthReport();
        if (!File.Exists(RootCertPath)) { report.Issues.Add("root certificate missing"); return report; }
        if (!File.Exists(RootKeyPath)) report.Issues.Add("root private key missing");

        X509Certificate2 root;
        try { root = X509CertificateLoader.LoadCertificateFromFile(RootCertPath); }
        catch (CryptographicException ex) { report.Issues.Add($"root certificate unreadable: {ex.Message}"); return report; }

        using (root)
        {
            if (root.NotAfter.ToUniversalTime() < DateTime.UtcNow.AddDays(RenewRootWithinDays))
                report.Issues.Add($"root expires {root.NotAfter.ToUniversalTime():u}");
            var bc = root.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault();
            if (bc is null || !bc.CertificateAuthority) report.Issues.Add("root lacks the CA basic constraint");
            var ku = root.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
            if (ku is null || !ku.KeyUsages.HasFlag(X509KeyUsageFlags.KeyCertSign))
                report.Issues.Add("root lacks the keyCertSign key usage");
            if (root.Extensions.OfType<X509SubjectKeyIdentifierExtension>().FirstOrDefault() is null)
                report.Issues.Add("root lacks a subject key identifier");
            if (File.Exists(RootKeyPath))
            {
                try { using var _ = LoadRootWithKey(); }
                catch (Exception ex) when (ex is CryptographicException or ArgumentException)
                { report.Issues.Add("root private key does not match the certificate"); }
            }
        }
        return report;
    }

    /// <summary>Mints a new root and re-issues every existing leaf under it.</summary>
    public async Task RegenerateAllAsync()
    {
        var leaves = await GetIssuedCertificatesAsync();
        await InitializeAsync(force: true);
        foreach (var leaf in leaves)
        {
            var host = HostFromFileName(leaf.Filename);
            var days = Math.Max(1, (int)Math.Round((leaf.NotAfter - leaf.NotBefore).TotalDays));
            await IssueLeafCertificateAsync(host, days);
        }
        _logger.LogInformation("[LocalCA] Regenerated root and {Count} leaf certificate(s)", leaves.Count);
    }

    // ------------------------------------------------------------------ helpers

    private void CreateRoot()
    {
        Directory.CreateDirectory(DataDir);
        using var key = RSA.Create(3072);
        var req = new CertificateRequest(RootSubject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        using var root = req.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(RootValidityYears));
        WriteFileAtomic(RootKeyPath, System.Text.Encoding.ASCII.GetBytes(key.ExportPkcs8PrivateKeyPem()), secret: true);
        WriteFileAtomic(RootCertPath, System.Text.Encoding.ASCII.GetBytes(root.ExportCertificatePem()), secret: false);
        _logger.LogInformation("[LocalCA] Created root CA {Subject}, valid until {NotAfter:u}", root.Subject, root.NotAfter);
    }

    private X509Certificate2 LoadRootWithKey()
        => X509Certificate2.CreateFromPemFile(RootCertPath, RootKeyPath);

    private X509Certificate2? TryLoadRootCert()
    {
        if (!File.Exists(RootCertPath)) return null;
        try { return X509CertificateLoader.LoadCertificateFromFile(RootCertPath); }
        catch (CryptographicException ex)
        {
            _logger.LogWarning(ex, "[LocalCA] Root certificate at {Path} is unreadable", RootCertPath);
            return null;
        }
    }

    private static byte[] NewSerial()
    {
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F; // positive
        return serial;
    }

    internal static string LeafFileName(string hostname)
    {
        var host = (hostname ?? "").Trim().TrimEnd('.').ToLowerInvariant();
        if (host.StartsWith("*.", StringComparison.Ordinal)) host = "_wildcard" + host[1..];
        return host + ".pfx";
    }

    private static string HostFromFileName(string filename)
    {
        var host = filename[..^".pfx".Length];
        return host.StartsWith("_wildcard.", StringComparison.Ordinal) ? "*" + host["_wildcard".Length..] : host;
    }

    private static void WriteFileAtomic(string path, byte[] content, bool secret)
    {
        var tmp = path + ".tmp";
        File.Delete(tmp);
        using (var fs = secret ? OwnerOnlyFile.Open(tmp, FileMode.CreateNew) : File.Create(tmp))
            fs.Write(content);
        if (secret && !OperatingSystem.IsWindows())
            File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(tmp, path, overwrite: true);
    }
}
