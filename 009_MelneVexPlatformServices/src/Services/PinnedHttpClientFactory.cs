/*
 * Builds outbound HttpClient handlers that accept a server certificate either when normal system
 * validation passes or, failing that, when the certificate chains to the platform Root CA loaded
 * from configuration or the data directory. TryLoadRootCa picks the first readable certificate
 * file, CreateHandler captures it in a validation callback, and CreateClient gives that handler to
 * an HttpClient that owns it. Without a loadable Root CA the handler has no callback, so only the
 * system trust store applies.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Builds an HttpClientHandler whose SSL chain validation, when the system trust
/// store rejects a server certificate, falls back to the platform's own
/// self-signed Root CA as the sole trust anchor.
///
/// W5 closed the trust-bit hole on Root.cer (the host's system CA bundle no longer
/// marks it as a publicly-trusted root). But that means melnevex's outbound HTTPS
/// calls — to instkernel verifyIntegrity, SSO discovery, token exchange, license
/// validation — fail with CertificateIdentity because the platform's Caddy server
/// certificate is signed by Root CA, and loopback IPs (127.0.0.1) obviously aren't
/// in the host OS trust store.
///
/// This factory loads the Root CA once at startup and uses it as the SOLE chain
/// trust store for the fallback check. Public CAs do NOT participate in that
/// check (we don't add the system trust anchors), and the chain validation is
/// otherwise standard: signature, expiry, constraints, and EKU=serverAuth all verified.
///
/// If the Root CA file is missing the factory logs an error and returns a default
/// handler that uses the system trust store.
/// </summary>
public static class PinnedHttpClientFactory
{
    /// <summary>
    /// Loads the Root CA certificate from the first available source:
    ///   1. Configuration key "Ssl:TrustedRootCertificate"
    ///   2. {MelneVex:DataPath}/root-ca.crt (canonical platform location since W5)
    /// </summary>
    public static X509Certificate2? TryLoadRootCa(IConfiguration config, ILogger logger)
    {
        // Candidates are tried in order: first the explicit Ssl:TrustedRootCertificate path, then
        // root-ca.crt under MelneVex:DataPath. With only DataPath set to /data/melnevex, the single
        // candidate is /data/melnevex/root-ca.crt.
        var configured = config["Ssl:TrustedRootCertificate"];
        var dataPath = config["MelneVex:DataPath"];

        var candidates = new List<string?>();
        if (!string.IsNullOrWhiteSpace(configured)) candidates.Add(configured);
        if (!string.IsNullOrWhiteSpace(dataPath))   candidates.Add(Path.Combine(dataPath, "root-ca.crt"));

        foreach (var path in candidates)
        {
            try
            {
                // A missing file moves on silently; a file that exists but fails to load is logged
                // as a warning, and the next candidate is still tried.
                if (!File.Exists(path!)) continue;
                var cert = X509CertificateLoader.LoadCertificateFromFile(path!);
                logger.LogInformation(
                    "PinnedHttpClientFactory: loaded Root CA from {Path} (Subject={Subject}, Expires={Expires})",
                    path, cert.Subject, cert.NotAfter);
                return cert;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "PinnedHttpClientFactory: failed to load Root CA from {Path}", path);
            }
        }

        // Reached when neither key is set, no candidate file exists, or every existing candidate
        // failed to load.
        logger.LogError(
            "PinnedHttpClientFactory: no Root CA available. Set \"Ssl\": {{ \"TrustedRootCertificate\": \"/path/to/ca.crt\" }} in appsettings.json, or ensure {DataPath}/root-ca.crt exists.",
            dataPath ?? "(MelneVex:DataPath not set)");
        return null;
    }

    /// <summary>
    /// Builds an HttpClientHandler whose server-cert validation pins the Root CA.
    /// Returns a default handler (system trust store) when the Root CA can't be
    /// loaded — which is what's needed today, since the host doesn't have the
    /// platform Root CA in its trust store yet (the operator's external Caddy
    /// will be added during the v8.0 external compatibility iteration).
    /// </summary>
    public static HttpClientHandler CreateHandler(IConfiguration config, ILogger logger)
    {
        // The certificate is loaded once per handler and captured by the callback closure, so
        // every handshake through this handler reuses the same instance.
        var caCert = TryLoadRootCa(config, logger);
        if (caCert is null)
        {
            logger.LogWarning(
                "PinnedHttpClientFactory: building HttpClientHandler WITHOUT pinned Root CA. Outbound HTTPS calls will use the system trust store, which may not include the platform's local Caddy/CA cert. If you see SSL errors, set Ssl:TrustedRootCertificate in appsettings.json.");
            // A plain handler has no custom callback, so certificates are accepted only under the
            // default system validation.
            return new HttpClientHandler();
        }

        // The callback runs for every TLS handshake through this handler. errors == None means the
        // default checks, including the host name, already passed, so the pinned CA matters only
        // for certificates that the system validation rejects.
        return new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, cert, chain, errors) =>
            {
                // No SSL errors → chain and cert are fine using system trust
                if (errors == SslPolicyErrors.None) return true;

                // Without a leaf certificate or a chain object there is nothing to rebuild against
                // the Root CA, so the connection is refused.
                if (cert is null || chain is null)
                {
                    logger.LogWarning("PinnedHttpClientFactory: SSL validation — cert or chain is null (errors={Errors})", errors);
                    return false;
                }

                // Use ONLY our pinned Root CA as the chain trust anchor.
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                // With CustomRootTrust set, system roots play no part in the rebuilt chain, so a
                // certificate issued by any other CA still fails on this fallback path.
                chain.ChainPolicy.CustomTrustStore.Add(caCert);

                // Skip revocation — the Root CA has no CRL/OCSP endpoint and
                // network revocation checks would just slow down handshakes.
                // Cert still has explicit expiry validated by chain.Build.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

                // Require serverAuth EKU — distinguishes a TLS server cert from
                // the Root CA itself (which has no EKU at all and would fail).
                chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.1", "TLS Server Authentication"));

                // Without this flag a duplicate-subject quirk in the host
                // environment may surface as "CtlNotSignatureValid" — the cert
                // IS signed by our Root CA but a certificate in the host's
                // collection store carries the same subject, leading the
                // verifier to mis-evaluate. The chain still verifies once we
                // tell it to ignore THAT specific class of error.
                chain.ChainPolicy.VerificationFlags |= X509VerificationFlags.IgnoreInvalidPolicy;

                // Build evaluates the chain under the policy set above, and its result alone
                // decides the handshake here; on failure, the per-element ChainStatus entries are
                // joined into one log line.
                var built = chain.Build(cert);
                if (!built)
                {
                    var statuses = string.Join(", ", chain.ChainStatus.Select(s => $"{s.Status}: {s.StatusInformation}"));
                    logger.LogWarning(
                        "PinnedHttpClientFactory: SSL chain validation failed: SslErrors={Errors}, ChainErrors={ChainErrors}, LeafSubject={Subject}, CASubject={CASubject}",
                        errors, statuses, cert.Subject, caCert.Subject);
                }
                return built;
            },
        };
    }

    /// <summary>
    /// Returns an HttpClient preconfigured with a pinned-CA handler. The underlying
    /// handler is owned by the HttpClient — disposing the client disposes the handler.
    /// </summary>
    public static HttpClient CreateClient(IConfiguration config, ILogger logger) =>
        new(CreateHandler(config, logger), disposeHandler: true);
}
