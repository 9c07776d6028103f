/*
 * Issues and maintains one certificate per hostname under whichever mode the shared
 * CertificateManager config holds at call time. EnsureAsync, RenewAsync and ReissueAllAsync all
 * lead into IssueAsync. IssueAsync builds a fresh record and sends it down the self-signed,
 * custom-file or Let's Encrypt path. It then upserts the outcome through the store, whether it
 * succeeded or failed. Each write or removal raises the change notifier so listeners can pick up
 * the new certificate set. Provisioning failures come back as a failed ManagedCertificateResult
 * carrying mode-specific guidance, not as exceptions.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.Models;
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MelneVex.Platform.Services.Certificates;

/// <summary>
/// Per-domain certificate orchestration: ensure a hostname has a certificate (issuing if needed),
/// re-issue on demand, and surface readiness with actionable error messages.
/// </summary>
public class PerDomainCertificateManager
{
    private readonly IManagedCertificateStore _store;
    /// <summary>
    /// Config is read again on every issuance, so a mode change takes effect on the next Ensure,
    /// Renew or ReissueAll call.
    /// </summary>
    private readonly CertificateManager _certManager;
    private readonly LocalCaService _localCa;
    private readonly CertificateChangeNotifier _changeNotifier;
    private readonly ILogger<PerDomainCertificateManager> _logger;

    public PerDomainCertificateManager(
        IManagedCertificateStore store,
        CertificateManager certManager,
        LocalCaService localCa,
        CertificateChangeNotifier changeNotifier,
        ILogger<PerDomainCertificateManager> logger)
    {
        _store = store;
        _certManager = certManager;
        _localCa = localCa;
        _changeNotifier = changeNotifier;
        _logger = logger;
    }

    /// <summary>
    /// Ensure a certificate exists for the domain. If none is on file or it needs renewal,
    /// issue a new certificate per the current CertMode.
    /// </summary>
    public async Task<ManagedCertificateResult> EnsureAsync(string domain, string source, string[]? sanNames = null, CancellationToken ct = default)
    {
        // A null domain is treated as empty and rejected, and the failed result echoes the raw
        // input, not the normalized form.
        var primary = (domain ?? "").Trim().ToLowerInvariant();
        if (primary.Length == 0)
        {
            return ManagedCertificateResult.Failed(domain ?? "", "Domain is empty.");
        }

        var existing = await _store.GetByDomainAsync(primary, ct);
        // A stored record whose NeedsRenewal is false is reported Ok without issuing anything,
        // even if the configured mode or the requested SANs differ from what is stored.
        var needsIssue = existing == null || existing.NeedsRenewal;
        if (existing != null && !needsIssue)
        {
            return ManagedCertificateResult.Ok(primary, "Certificate already ready and not due for renewal.");
        }

        return await IssueAsync(primary, source, sanNames, ct);
    }

    /// <summary>Force a re-issue for the domain.</summary>
    public async Task<ManagedCertificateResult> RenewAsync(string domain, string source, string[]? sanNames = null, CancellationToken ct = default)
    {
        var primary = (domain ?? "").Trim().ToLowerInvariant();
        if (primary.Length == 0)
        {
            return ManagedCertificateResult.Failed(domain ?? "", "Domain is empty.");
        }

        // Unlike EnsureAsync, this skips the store lookup and always issues, even when the current
        // certificate is ready.
        return await IssueAsync(primary, source, sanNames, ct);
    }

    /// <summary>All per-domain certificate records, ordered by domain.</summary>
    public async Task<List<ManagedCertificate>> ListAsync(CancellationToken ct = default)
    {
        return await _store.GetAllAsync(ct);
    }

    /// <summary>
    /// Re-issue every stored certificate under the current mode. Returns the number of successful re-issues.
    /// </summary>
    public async Task<int> ReissueAllAsync(string[]? sanNamesOverride = null, CancellationToken ct = default)
    {
        // The records are fetched once up front; each issuance below upserts its row, which does
        // not change this snapshot.
        var all = await _store.GetAllAsync(ct);
        var reissued = 0;
        foreach (var cert in all)
        {
            // Cancellation between domains throws out of the loop, and the count of earlier
            // successes is lost. A cancellation thrown inside IssueAsync is caught and logged
            // below, so the loop moves on and this check then throws.
            ct.ThrowIfCancellationRequested();
            try
            {
                // An override applies the same SAN list to every domain. Otherwise each record's
                // stored CSV is split back into an array.
                var sans = sanNamesOverride ?? SplitSans(cert.SanNames, cert.Domain);
                // The stored Source is passed through, so a re-issue keeps the record's original
                // source.
                var result = await IssueAsync(cert.Domain, cert.Source, sans, ct);
                if (result.Success)
                {
                    reissued++;
                    _logger.LogInformation("[CertManager] Re-issued managed cert for {Domain} under mode {Mode}",
                        cert.Domain, _certManager.Config.Mode);
                }
                else
                {
                    _logger.LogWarning("[CertManager] Re-issue failed for {Domain}: {Error}", cert.Domain, result.Message);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[CertManager] Re-issue threw for {Domain}", cert.Domain);
            }
        }
        return reissued;
    }

    // Split a CSV SAN string; if empty, fall back to the primary domain.
    private static string[] SplitSans(string sanNames, string fallbackDomain)
    {
        // Null or blank gives [fallbackDomain]; "a.com, b.com" gives ["a.com", "b.com"].
        if (string.IsNullOrWhiteSpace(sanNames))
        {
            return [fallbackDomain];
        }
        return sanNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>Remove the certificate record for a domain.</summary>
    public async Task<bool> RemoveAsync(string domain, CancellationToken ct = default)
    {
        // The store normalizes the domain itself. The notifier fires only when a row was actually
        // deleted.
        var removed = await _store.RemoveAsync(domain, ct);
        if (removed)
        {
            RaiseChanged();
        }
        return removed;
    }

    private void RaiseChanged()
    {
        _changeNotifier.NotifyChanged();
    }

    // Core issuance routine shared by Ensure/Renew/ReissueAll. Maps CertManager config to a provisioning call and persists the outcome.
    private async Task<ManagedCertificateResult> IssueAsync(string domain, string source, string[]? sanNames, CancellationToken ct)
    {
        // The mode is captured once so the record, the provisioning path and the error text all
        // agree even if Config changes mid-call.
        var mode = _certManager.Config.Mode;
        var certRecord = new ManagedCertificate
        {
            Domain = domain,
            SanNames = string.Join(",", (sanNames is { Length: > 0 } ? sanNames : [domain]).Select(s => s.Trim().ToLowerInvariant())),
            Mode = MapMode(mode),
            Source = source,
            Status = ManagedCertificateStatus.NotReady,
            RenewalError = null,
            IssuedAt = DateTime.UtcNow
        };

        if (mode == CertificateMode.SelfSigned)
        {
            // Self-signed leaves are owned by LocalCaService; issue one for this SNI.
            try
            {
                var leaf = await IssueSelfSignedLeafAsync(domain);
                certRecord.PfxPath = leaf;
                // The recorded expiry is computed here as one year from now; it is not read from
                // the leaf itself.
                certRecord.MarkReady(DateTime.UtcNow.AddYears(1));
                await _store.UpsertAsync(certRecord, ct);
                RaiseChanged();
                _logger.LogInformation("[CertManager] Self-signed leaf issued for {Domain} at {Path}", domain, leaf);
                return ManagedCertificateResult.Ok(domain, $"Self-signed certificate issued for {domain}.");
            }
            catch (Exception ex)
            {
                certRecord.MarkNotReady($"Self-signed issuance failed: {ex.Message}");
                // A failed self-signed attempt is still saved, so the record shows the error
                // instead of silently keeping the old state.
                await _store.UpsertAsync(certRecord, ct);
                RaiseChanged();
                _logger.LogError(ex, "[CertManager] Self-signed issuance failed for {Domain}", domain);
                return ManagedCertificateResult.Failed(domain, certRecord.RenewalError);
            }
        }

        // Any mode other than SelfSigned and Custom goes to the Let's Encrypt path.
        var result = mode == CertificateMode.Custom
            ? ProvisionCustom(domain)
            : await ProvisionLetsEncryptAsync(domain, ct);

        // A success that reports no certificate path is treated as a failure.
        if (result.Success && !string.IsNullOrEmpty(result.CertPath))
        {
            certRecord.PfxPath = result.CertPath;
            // When the provider gives no expiry, 90 days from now is assumed.
            certRecord.MarkReady(result.ExpiresAt ?? DateTime.UtcNow.AddDays(90));
            await _store.UpsertAsync(certRecord, ct);
            RaiseChanged();
            _logger.LogInformation("[CertManager] {Mode} certificate ready for {Domain} (expires {Expiry:O})",
                mode, domain, certRecord.ExpiresAt);
            return ManagedCertificateResult.Ok(domain, result.Message);
        }

        // The provider's message is wrapped in mode-specific guidance; a missing or blank message
        // becomes "Unknown error".
        var error = BuildActionableError(domain, mode, result?.Message);
        certRecord.MarkNotReady(error);
        // The store copies every field, so a previously ready record for this domain is replaced
        // by this not-ready one.
        await _store.UpsertAsync(certRecord, ct);
        RaiseChanged();
        _logger.LogError("[CertManager] {Mode} issuance failed for {Domain}: {Error}", mode, domain, error);
        return ManagedCertificateResult.Failed(domain, error);
    }

    // Let's Encrypt path via the existing AcmeHelper. Builds a per-call Certificate config with this domain in DomainNames.
    private async Task<CertificateProvisionResult> ProvisionLetsEncryptAsync(string domain, CancellationToken ct)
    {
        // A null config means no ACME email is configured, which fails before any ACME traffic.
        var config = BuildAcmeConfig(domain);
        if (config == null)
        {
            return new CertificateProvisionResult
            {
                Success = false,
                Message = "ACME email is not set. Configure it on the certificate page before requesting Let's Encrypt certificates."
            };
        }

        // Each domain gets its own ACME working directory, CertDataDir/acme/<domain>, so
        // concurrent or repeated issuances for different hosts do not share files.
        var workingDir = System.IO.Path.Combine(config.CertDataDir, "acme", domain);
        return await AcmeHelper.ProvisionCertificateAsync(config, workingDir, _logger);
    }

    // Custom path: accept either a single .pfx (subject matches domain) or a CRT + key combination.
    private CertificateProvisionResult ProvisionCustom(string domain)
    {
        var cfg = _certManager.Config;
        // The checks run in order: a path is configured, the file exists, it loads, it covers the
        // hostname, and it has a private key. The first failing check decides the message.
        if (string.IsNullOrEmpty(cfg.CustomCertPath))
        {
            return new CertificateProvisionResult
            {
                Success = false,
                Message = "No custom certificate file configured. Provide the .pfx (or .crt + .key) path on the certificate page."
            };
        }

        if (!System.IO.File.Exists(cfg.CustomCertPath))
        {
            return new CertificateProvisionResult
            {
                Success = false,
                Message = $"Custom certificate file not found: {cfg.CustomCertPath}"
            };
        }

        try
        {
            var loaded = CertificateManager.LoadCertificateFile(cfg.CustomCertPath, cfg.CustomCertPassword);
            // Check that the certificate covers the hostname.
            if (!loaded.MatchesHostname(domain, true, true))
            {
                // The SAN list is included so the operator can see which hostnames the supplied
                // certificate does cover.
                var sans = string.Join(", ", loaded.SanNames());
                return new CertificateProvisionResult
                {
                    Success = false,
                    Message = $"Custom certificate does not cover {domain}. Its SANs are: {sans}. " +
                              "Provide a certificate that covers this hostname."
                };
            }

            // If the operator also supplied a key path (PEM), attach it to produce a properly-paired PFX.
            var pfxToCopy = loaded;
            // The key file is used only if it is configured and exists; otherwise the loaded
            // certificate must already carry its key. The PEM must hold an RSA key, and anything
            // else throws into the catch below as a load failure.
            if (!string.IsNullOrEmpty(cfg.CustomKeyPath) && System.IO.File.Exists(cfg.CustomKeyPath))
            {
                var keyPem = System.IO.File.ReadAllText(cfg.CustomKeyPath);
                var rsa = RSA.Create();
                rsa.ImportFromPem(keyPem);
                pfxToCopy = loaded.CopyWithPrivateKey(rsa);
            }

            // This catches both a key-less .pfx and a .crt whose .key is missing.
            if (!pfxToCopy.HasPrivateKey)
            {
                return new CertificateProvisionResult
                {
                    Success = false,
                    Message = $"Custom certificate file {cfg.CustomCertPath} does not contain a private key. " +
                              "Provide a .pfx that bundles the key, or a .crt + .key pair."
                };
            }

            // Persist a dedicated PFX for this domain.
            var customDir = System.IO.Path.Combine(cfg.CertDataDir, "custom");
            // Each domain gets its own file, custom/<domain>.pfx, and a re-issue overwrites it.
            System.IO.Directory.CreateDirectory(customDir);
            var pfxPath = System.IO.Path.Combine(customDir, $"{domain}.pfx");
            // The export passes no password.
            System.IO.File.WriteAllBytes(pfxPath, pfxToCopy.Export(X509ContentType.Pfx));

            _logger.LogInformation("[CertManager] Custom certificate applied for {Domain} from {Path}", domain, pfxPath);
            // The expiry comes from the certificate's NotAfter, so the record matches the real
            // validity of the supplied file.
            return new CertificateProvisionResult
            {
                Success = true,
                Message = $"Custom certificate applied for {domain}.",
                CertPath = pfxPath,
                ExpiresAt = pfxToCopy.NotAfter
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[CertManager] Custom certificate load failed for {Domain}", domain);
            return new CertificateProvisionResult
            {
                Success = false,
                Message = $"Failed to load custom certificate: {ex.Message}"
            };
        }
    }

    // SelfSigned: ensure a leaf certificate exists for this SNI and return its PFX path.
    private async Task<string> IssueSelfSignedLeafAsync(string domain)
    {
        // The local CA is initialized before each issuance, with generateBaseRoot false, and then
        // issues a 365-day leaf for this name.
        await _localCa.InitializeAsync(generateBaseRoot: false);
        await _localCa.IssueLeafCertificateAsync(domain, validityDays: 365);
        var path = _localCa.GetLeafCertPath(domain);
        return !string.IsNullOrEmpty(path)
            ? path
            : domain ?? "";
    }

    // Build a per-call certificate config for one ACME issuance. Returns null if no ACME email is configured.
    private CertificateConfig? BuildAcmeConfig(string domain)
    {
        var cert = _certManager.Config;
        // A null or whitespace email returns null, which ProvisionLetsEncryptAsync turns into a
        // message pointing at the certificate page.
        if (string.IsNullOrWhiteSpace(cert.AcmeEmail))
        {
            return null;
        }

        // The shared settings are copied, but the mode is forced to LetsEncrypt, the challenge to
        // http-01 and the names to the primary domain only. Extra SANs on the record are therefore
        // not requested from ACME.
        return new CertificateConfig
        {
            Mode = CertificateMode.LetsEncrypt,
            BaseDomain = cert.BaseDomain,
            CertDataDir = cert.CertDataDir,
            AcmeEmail = cert.AcmeEmail,
            AcmeDirectoryUrl = cert.AcmeDirectoryUrl,
            ChallengeType = "http-01",
            // Only the primary domain is passed.
            DomainNames = [domain]
        };
    }

    /// <summary>
    /// Every value other than LetsEncrypt and Custom, SelfSigned included, is recorded as
    /// SelfSigned.
    /// </summary>
    private static ManagedCertificateMode MapMode(CertificateMode mode) => mode switch
    {
        CertificateMode.LetsEncrypt => ManagedCertificateMode.LetsEncryptHttp01,
        CertificateMode.Custom => ManagedCertificateMode.Custom,
        _ => ManagedCertificateMode.SelfSigned
    };

    // Produce a human-readable, mode-specific message that points the operator at how to fix DNS/port issues.
    private static string BuildActionableError(string domain, CertificateMode mode, string? message)
    {
        // With LetsEncrypt, "a.com" and a null message, the result starts "Let's Encrypt failed
        // for a.com: Unknown error." and is followed by the DNS and port-80 advice. The
        // self-signed path returns before this is ever called, so the default arm covers only
        // other modes.
        var cleanMessage = string.IsNullOrWhiteSpace(message) ? "Unknown error" : message;
        return mode switch
        {
            CertificateMode.LetsEncrypt =>
                $"Let's Encrypt failed for {domain}: {cleanMessage}. " +
                "Check that an A record for this domain points to this server and that port 80 is reachable from the internet, then click Retry.",
            CertificateMode.Custom =>
                $"Custom certificate failed for {domain}: {cleanMessage}. " +
                "Provide a valid .pfx (with key) or .crt + .key that covers this hostname, then click Retry.",
            _ => $"Certificate issuance failed for {domain}: {cleanMessage}"
        };
    }
}
