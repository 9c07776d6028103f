/*
 * Rebuilds the wildcard server certificate for a base domain from the root CA files on disk. It
 * loads the CA certificate and RSA key, then builds a 2048-bit RSA leaf request covering both the
 * wildcard and the bare domain, and signs it with the CA. It then deletes any other wildcard leaf
 * files and writes the new certificate as PEM, its key as PEM, and both together as PFX. The
 * result is reported only through the boolean and the log, because any exception is caught and
 * turned into false.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Regenerates the wildcard leaf certificate for a new base domain using the persisted Root CA.
/// Called after a base domain change so a certificate matching the new domain is served.
/// </summary>
public class CertificateService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<CertificateService> _logger;

    public CertificateService(IConfiguration configuration, ILogger<CertificateService> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Generates a new wildcard leaf certificate for the specified domain, signed by the
    /// existing Root CA. Old wildcard certificate files are removed before the new ones are written.
    /// </summary>
    /// <param name="newDomain">The new base domain, e.g. "lan2".</param>
    /// <returns>True if the certificate was regenerated successfully.</returns>
    public bool RegenerateLeafCertificate(string newDomain)
    {
        // This default directory is used when LocalCa:DataDir is not configured; the CA files and
        // the leaf subdirectory both live under it.
        var certDir = _configuration["LocalCa:DataDir"] ?? "/data/certs";
        var caCertPath = Path.Combine(certDir, "root-ca.crt");
        var caKeyPath = Path.Combine(certDir, "root-ca.key");

        // Both CA files must exist, because without the key the leaf cannot be signed.
        if (!File.Exists(caCertPath) || !File.Exists(caKeyPath))
        {
            _logger.LogError("[CA] Root CA not found at {CertPath} or {KeyPath}. Run install.sh to generate certificates first.", caCertPath, caKeyPath);
            return false;
        }

        try
        {
            var caCertPem = File.ReadAllText(caCertPath);
            var caKeyPem = File.ReadAllText(caKeyPath);

            // Load CA keypair
            using var caKey = RSA.Create();
            caKey.ImportFromPem(caKeyPem);
            // Strips the PEM header and footer and decodes the remaining Base64; the Base64
            // decoder ignores line breaks in the body.
            var caCertParts = caCertPem
                .Replace("-----BEGIN CERTIFICATE-----", "")
                .Replace("-----END CERTIFICATE-----", "")
                .Trim();
            var loadedCaCert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(caCertParts));
            // The issuer passed to req.Create must carry its private key, so the loaded
            // certificate is paired with the CA key here.
            var caCert = loadedCaCert.CopyWithPrivateKey(caKey);

            // Generate new wildcard leaf certificate
            var wildcardDomain = $"*.{newDomain}";
            // For example, "lan2" gives "*.lan2" and the file stem "wildcard-lan2", while
            // "home.arpa" gives "wildcard-home-arpa".
            var certFileName = wildcardDomain.Replace("*", "wildcard").Replace(".", "-");
            var leafDir = Path.Combine(certDir, "leaf");
            Directory.CreateDirectory(leafDir);

            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest(
                $"CN={wildcardDomain}, O=MelneVex, OU=LAN",
                rsa,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);

            var sanBuilder = new SubjectAlternativeNameBuilder();
            sanBuilder.AddDnsName(wildcardDomain);
            // The bare domain is added because a wildcard name does not cover the domain itself.
            sanBuilder.AddDnsName(newDomain);
            req.CertificateExtensions.Add(sanBuilder.Build(critical: false));

            // Marks the leaf as not a CA, so it cannot be used to sign further certificates.
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(
                certificateAuthority: false, hasPathLengthConstraint: false, pathLengthConstraint: 0, critical: false));

            req.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, critical: true));

            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new("1.3.6.1.5.5.7.3.1") }, critical: true));

            // Clear the top bit so the serial number stays positive
            var serialBytes = RandomNumberGenerator.GetBytes(16);
            serialBytes[0] &= 0x7F;

            // Validity starts at the CA's own start and runs one year from now. req.Create throws
            // if this range reaches past the CA's validity, and the catch then returns false.
            var notBefore = caCert.NotBefore;
            var notAfter = DateTimeOffset.UtcNow.AddDays(365);

            var leafCert = req.Create(caCert, notBefore, notAfter, serialBytes);
            // The signed certificate carries no key, so it is paired with the new RSA key here for
            // the PFX export.
            var leafCertWithKey = leafCert.CopyWithPrivateKey(rsa);

            var certPath = Path.Combine(leafDir, $"{certFileName}.crt");
            var keyPath = Path.Combine(leafDir, $"{certFileName}.key");
            var pfxPath = Path.Combine(leafDir, $"{certFileName}.pfx");

            // Remove old wildcard files before writing the new ones
            foreach (var oldFile in Directory.GetFiles(leafDir, "wildcard-*.pfx"))
            {
                // Every other wildcard-* file in the leaf directory is deleted, so only one base
                // domain's certificate remains. The current domain's files are skipped here and
                // overwritten below.
                if (oldFile != pfxPath)
                {
                    _logger.LogInformation("[CA] Removing old cert: {Path}", oldFile);
                    File.Delete(oldFile);
                }
            }
            foreach (var oldFile in Directory.GetFiles(leafDir, "wildcard-*.crt"))
            {
                if (oldFile != certPath) File.Delete(oldFile);
            }
            foreach (var oldFile in Directory.GetFiles(leafDir, "wildcard-*.key"))
            {
                if (oldFile != keyPath) File.Delete(oldFile);
            }

            // Export(Cert) yields the DER bytes, which are wrapped here as PEM with line breaks
            // every 76 characters.
            File.WriteAllText(certPath,
                "-----BEGIN CERTIFICATE-----\n" +
                Convert.ToBase64String(leafCertWithKey.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks) +
                "\n-----END CERTIFICATE-----");

            // The leaf key is written in PKCS#1 PEM form.
            File.WriteAllText(keyPath, rsa.ExportRSAPrivateKeyPem());
            // The PFX bundles the certificate and its private key in a single file.
            File.WriteAllBytes(pfxPath, leafCertWithKey.Export(X509ContentType.Pfx));

            _logger.LogInformation("[CA] Regenerated wildcard certificate for {Domain} at {Path}", wildcardDomain, pfxPath);
            _logger.LogWarning("[CA] App restart required for Kestrel to load the new certificate.");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[CA] Failed to regenerate leaf certificate for {Domain}", newDomain);
            return false;
        }
    }
}
