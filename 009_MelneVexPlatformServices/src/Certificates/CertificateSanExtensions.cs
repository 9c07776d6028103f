/*
 * Reads the DNS names a certificate covers from its Subject Alternative Name extension, for
 * messages that tell the operator which hostnames a supplied certificate is valid for.
 */
using System.Security.Cryptography.X509Certificates;

namespace MelneVex.Platform.Services.Certificates;

public static class CertificateSanExtensions
{
    /// <summary>The DNS names of the certificate's SAN extension; empty when it has none.</summary>
    public static IReadOnlyList<string> SanNames(this X509Certificate2 certificate)
    {
        foreach (var extension in certificate.Extensions)
        {
            if (extension.Oid?.Value == "2.5.29.17")
                return new X509SubjectAlternativeNameExtension(extension.RawData, extension.Critical).EnumerateDnsNames().ToList();
        }
        return Array.Empty<string>();
    }
}
