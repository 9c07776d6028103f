/*
 * Obtains a TLS certificate from an ACME certificate authority and writes it under acmeDir as
 * certificate.pfx, certificate.crt and certificate.key. The flow reuses or creates an ES256
 * account key and account, then opens an order for the configured domains. For HTTP-01 it writes
 * each challenge file and asks the CA to validate. For DNS-01 it stops at the first authorization
 * with a failure result. After validation it polls the order until the CA marks it ready, then
 * generates a fresh certificate key, finalizes the order and reads the expiry and thumbprint back
 * from the PFX. Every outcome, including exceptions, comes back as a CertificateProvisionResult
 * rather than a throw.
 */
using Certes;
using Certes.Acme;
using Certes.Acme.Resource;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography.X509Certificates;
using MelneVex.Platform.Services.Models;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// ACME (Let's Encrypt) certificate provisioning helper.
/// Supports HTTP-01 challenges and manual DNS-01 challenges.
/// </summary>
public static class AcmeHelper
{
    /// <summary>
    /// Provision a TLS certificate via ACME (Let's Encrypt or compatible CA).
    /// HTTP-01: writes challenge responses to a well-known directory.
    /// DNS-01: returns the TXT record value to add manually to the DNS zone.
    /// </summary>
    public static async Task<CertificateProvisionResult> ProvisionCertificateAsync(
        CertificateConfig config, string acmeDir, ILogger logger)
    {
        try
        {
            // CreateDirectory does nothing if the folder already exists, so repeated runs can
            // share the same account key and output files.
            Directory.CreateDirectory(acmeDir);

            var directoryUri = new Uri(config.AcmeDirectoryUrl);
            logger.LogInformation("[ACME] Connecting to {Directory}", directoryUri);

            // Load or generate account key
            var accountKeyPath = Path.Combine(acmeDir, "account-key.pem");
            IKey accountKey;

            if (File.Exists(accountKeyPath))
            {
                logger.LogInformation("[ACME] Loading existing ACME account");
                var keyPem = await File.ReadAllTextAsync(accountKeyPath);
                accountKey = KeyFactory.FromPem(keyPem);
            }
            else
            {
                logger.LogInformation("[ACME] Generating new ACME account key");
                // A new key is written to disk only after a new account is registered with it (see
                // the catch below).
                accountKey = KeyFactory.NewKey(KeyAlgorithm.ES256);
            }

            var acme = new AcmeContext(directoryUri, accountKey);
            IAccountContext account;

            // Get or create account
            try
            {
                // Looking up the account tied to the key fails when the CA has no account for it,
                // as with a freshly generated key. Any failure here falls through to registering a
                // new account.
                account = await acme.Account();
                logger.LogInformation("[ACME] Loaded existing account");
            }
            catch
            {
                logger.LogInformation("[ACME] Creating new ACME account for {Email}", config.AcmeEmail);
                // Terms of service are accepted automatically.
                account = await acme.NewAccount(config.AcmeEmail, termsOfServiceAgreed: true);

                // Save account key
                try
                {
                    var pem = acme.AccountKey.ToPem();
                    await File.WriteAllTextAsync(accountKeyPath, pem);
                    logger.LogInformation("[ACME] Account key saved to {Path}", accountKeyPath);
                }
                catch (Exception keyEx)
                {
                    // Saving the key is best effort. If it fails, the next run finds no key file,
                    // generates another key and registers another account.
                    logger.LogWarning(keyEx, "[ACME] Could not save account key");
                }
            }

            // Create order for domain(s)
            var domains = config.DomainNames.ToArray();
            logger.LogInformation("[ACME] Creating order for domains: {Domains}", string.Join(", ", domains));

            // Domain names are taken verbatim from config. domains[0] later becomes the CSR common
            // name.
            var order = await acme.NewOrder(domains);
            if (order == null)
                return new CertificateProvisionResult
                    { Success = false, Message = "ACME order creation returned null." };
            var authzs  = await order.Authorizations();
            if (authzs is null) return new CertificateProvisionResult { Success = false, Message = "ACME authorizations returned null." };
            foreach (var authz in authzs)
            {
                // The comparison is exact and case-sensitive, so any value other than "dns-01",
                // including null, takes the HTTP-01 branch.
                if (config.ChallengeType == "dns-01")
                {
                    var dnsChallenge = await authz.Dns();
                    if (dnsChallenge is null) return new CertificateProvisionResult { Success = false, Message = "DNS-01 challenge not available." };
                    var dnsToken = dnsChallenge.Token;

                    // The TXT value is derived from the account key and the challenge token. It is
                    // only valid for this account key.
                    var dnsValue = acme.AccountKey.DnsTxt(dnsToken);

                    // Manual mode: report the TXT record value to add to the DNS zone
                    if (string.IsNullOrEmpty(config.DnsProvider) || config.DnsProvider == "manual")
                    {
                        // Every path in the DNS-01 branch returns during the first authorization,
                        // so this mode never reaches order polling or certificate generation.
                        return new CertificateProvisionResult
                        {
                            Success = false,
                            Message = $"DNS-01 challenge requires adding a TXT record. " +
                                      $"Add: _acme-challenge.<your-domain> TXT \"{dnsValue}\". " +
                                      $"Then retry the provisioning."
                        };
                    }

                    return new CertificateProvisionResult
                    {
                        Success = false,
                        Message = "DNS provider '" + config.DnsProvider + "' auto-integration is not yet implemented. Use 'manual' mode or switch to HTTP-01 challenge."
                    };
                }
                else // http-01
                {
                    var httpChallenge = await authz.Http();
                    if (httpChallenge is null) return new CertificateProvisionResult { Success = false, Message = "HTTP-01 challenge not available." };
                    var token = httpChallenge.Token;
                    var keyAuthz = httpChallenge.KeyAuthz;

                    // Write challenge file to well-known directory
                    var challengeDir = Path.Combine(acmeDir, "challenges", ".well-known", "acme-challenge");
                    Directory.CreateDirectory(challengeDir);
                    // Each file is named by its token and holds the key authorization. The CA can
                    // only read it if the challenges folder is served at the domain's
                    // /.well-known/acme-challenge path on port 80, as the error messages advise.
                    await File.WriteAllTextAsync(Path.Combine(challengeDir, token), keyAuthz);
                    logger.LogInformation("[ACME] HTTP-01 challenge file written: {Token}", token);

                    // Validate challenge
                    await httpChallenge.Validate();
                }
            }

            // Wait for order to be ready.
            // The order is polled for up to 2 minutes; only Ready or Valid
            // are accepted as input to Generate().
            logger.LogInformation("[ACME] Domain validation triggered — waiting for CA to mark the order ready...");
            // CancellationToken.None means the wait ends only on a final status or at the
            // deadline.
            var status = await WaitForOrderReadyAsync(order, logger, System.Threading.CancellationToken.None);

            // A timeout (null) and Invalid both fail here. A null status prints as "status=" with
            // nothing after it.
            if (status != OrderStatus.Ready && status != OrderStatus.Valid)
                return new CertificateProvisionResult
                {
                    Success = false,
                    Message = $"ACME order was not ready for finalization (status={status}). " +
                              "The CA may have failed validation — check that port 80 is reachable " +
                              "from the internet for this domain, then retry."
                };

            logger.LogInformation("[ACME] Domain validation complete, generating certificate...");

            // Generate certificate
            var certKey = KeyFactory.NewKey(KeyAlgorithm.ES256);
            var cert = await order.Generate(
                new CsrInfo
                {
                    CountryName = "",
                    State = "",
                    Locality = "",
                    Organization = "",
                    OrganizationUnit = "",
                    CommonName = domains[0]
                },
                certKey);
            // The certificate key is a separate ES256 key from the account key and is generated on
            // every run.
            if (cert == null)
                return new CertificateProvisionResult
                    { Success = false, Message = "Failed to generate certificate." };
            // Save PFX with an empty password.
            var certPath = Path.Combine(acmeDir, "certificate.pfx");
            var pfxBuilder = cert.ToPfx(certKey);
            // "melnevex" is the friendly name stored in the PFX.
            var pfx = pfxBuilder.Build("melnevex", "");
            await File.WriteAllBytesAsync(certPath, pfx);

            // Save the certificate chain and the private key as PEM files.
            var certPem = cert.ToPem();
            await File.WriteAllTextAsync(Path.Combine(acmeDir, "certificate.crt"), certPem);
            // The private key PEM is written unencrypted next to the chain.
            await File.WriteAllTextAsync(Path.Combine(acmeDir, "certificate.key"), certKey.ToPem());

            // The saved PFX bytes are reloaded with the same empty password only to read Subject,
            // NotAfter and Thumbprint for logging and the result.
            var loaded = X509CertificateLoader.LoadPkcs12(pfx, "", X509KeyStorageFlags.Exportable);
            logger.LogInformation("[ACME] Certificate provisioned: {Subject}, expires {Expiry}",
                loaded.Subject, loaded.NotAfter);

            return new CertificateProvisionResult
            {
                Success = true,
                Message = "Let's Encrypt certificate issued for: " + string.Join(", ", domains),
                CertPath = certPath,
                ExpiresAt = loaded.NotAfter,
                Thumbprint = loaded.Thumbprint
            };
        }
        catch (AcmeException aex)
        {
            // AcmeException is caught before the general Exception handler so that protocol errors
            // get their own message prefix.
            logger.LogError(aex, "[ACME] ACME protocol error");
            return new CertificateProvisionResult
                { Success = false, Message = "ACME error: " + aex.Message };
        }
        catch (Exception ex)
        {
            // Everything else, including file I/O errors and failures inside the polling helper,
            // ends up here as a failed result.
            logger.LogError(ex, "[ACME] Certificate provisioning failed");
            return new CertificateProvisionResult
            {
                Success = false,
                Message = "ACME provisioning failed: " + ex.Message + ". " +
                          "Ensure port 80 is accessible from the internet for HTTP-01 challenges, " +
                          "or configure DNS-01 for wildcard certificates."
            };
        }
    }

    /// <summary>
    /// Poll the ACME order until the CA has finished validating the requested
    /// challenges. Returns the first Ready, Valid or Invalid status seen, or
    /// null if the deadline passes first. Failed polls are logged and retried.
    /// </summary>
    private static async Task<OrderStatus?> WaitForOrderReadyAsync(
        IOrderContext order, ILogger logger, CancellationToken ct)
    {
        // With a 3-second delay between polls, a 2-minute deadline allows at most about 40 polls,
        // for example 120 s / 3 s = 40 when each request returns instantly.
        var deadline = DateTime.UtcNow.AddMinutes(2);
        var attempt = 0;
        while (DateTime.UtcNow < deadline)
        {
            // The token is checked once per iteration, before each poll.
            ct.ThrowIfCancellationRequested();
            try
            {
                var current = await order.Resource();
                // A null resource gives a null status, which matches none of the checks below, so
                // polling simply continues.
                var status = current?.Status;
                // attempt is incremented only after Resource() succeeds, so the first logged poll
                // is #1.
                logger.LogInformation("[ACME] order status poll #{Attempt}: {Status}", ++attempt, status);

                if (status is OrderStatus.Ready or OrderStatus.Valid)
                    return status;

                // Invalid is final and is returned at once instead of waiting for the deadline.
                // Pending or Processing keep the loop going.
                if (status == OrderStatus.Invalid)
                {
                    // Error may be absent, in which case a fixed fallback text is logged.
                    var failure = current?.Error?.ToString() ?? "no detail from CA";
                    logger.LogError("[ACME] order invalid: {Error}", failure);
                    return status;
                }
            }
            catch (Exception ex)
            {
                // attempt was not incremented when Resource() threw, so attempt + 1 is the number
                // of the poll that just failed.
                logger.LogWarning(ex, "[ACME] order status poll #{Attempt} failed (retrying)", attempt + 1);
            }

            // Only cancellation escapes the loop as an exception. With the caller's
            // CancellationToken.None, the delay always completes.
            try { await Task.Delay(TimeSpan.FromSeconds(3), ct); }
            catch (OperationCanceledException) { throw; }
        }
        // The deadline check happens before each poll, so a poll that finishes just past the
        // deadline is not followed by another one.
        return null; // caller will treat null as not-ready and report timeout
    }
}
