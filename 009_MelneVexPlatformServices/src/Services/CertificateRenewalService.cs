/*
 * Runs a loop that, once a day, opens a fresh DI scope and works through two steps in order. First
 * it asks the platform certificate manager for its status and renews that certificate when
 * flagged. Then it lists the managed per-domain certificates and renews each one that needs it.
 * Each step has its own error handling, so a failure in the platform step still lets the
 * per-domain step run. Outcomes are only logged; nothing is returned or stored here.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Background service that auto-renews certificates that need renewal.
/// Checks every 24 hours. Supports renewal for both the platform certificate
/// (via CertificateManager) and per-domain managed certificates (via
/// PerDomainCertificateManager).
/// </summary>
public class CertificateRenewalService : BackgroundService
{
    /// <summary>
    /// The root provider is kept so that each pass can create its own scope; the managers are
    /// resolved from that scope rather than injected directly.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<CertificateRenewalService> _logger;
    private readonly TimeSpan _checkInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// Minimum time to wait between two consecutive renewal attempts for a pending
    /// certificate, to stay within Let's Encrypt rate limits.
    /// </summary>
    private static readonly TimeSpan NotReadyBackoff = TimeSpan.FromHours(72);

    public CertificateRenewalService(
        IServiceProvider serviceProvider,
        ILogger<CertificateRenewalService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>
    /// The first check runs at startup, before any delay, and later checks follow every 24 hours.
    /// An exception from one pass is logged, and the loop goes on to the next pass.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("[CertRenewal] Certificate auto-renewal service started");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckAndRenewAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[CertRenewal] Error during certificate renewal check");
            }

            // This sits outside the try, so when the stopping token is cancelled the delay throws,
            // which ends ExecuteAsync and with it the service.
            await Task.Delay(_checkInterval, stoppingToken);
        }
    }

    private async Task CheckAndRenewAsync(CancellationToken ct)
    {
        // The scope is disposed at the end of each pass, so both managers and anything they hold
        // are resolved fresh for every check.
        using var scope = _serviceProvider.CreateScope();
        var certManager = scope.ServiceProvider.GetRequiredService<CertificateManager>();
        var perDomain = scope.ServiceProvider.GetRequiredService<Certificates.PerDomainCertificateManager>();

        // 1. Platform certificate (CertificateManager)
        await RenewPlatformCertificateAsync(certManager);

        // 2. Managed per-domain certificates
        await RenewManagedCertificatesAsync(perDomain, ct);
    }

    private async Task RenewPlatformCertificateAsync(CertificateManager certManager)
    {
        try
        {
            var status = certManager.GetStatus();
            if (!status.IsConfigured)
            {
                _logger.LogDebug("[CertRenewal] No platform certificate configured, skipping renewal check");
                return;
            }

            // Renewal is attempted only when the manager reports NeedsRenewal; the expiry
            // threshold is decided there, not here.
            if (status.NeedsRenewal)
            {
                _logger.LogInformation(
                    "[CertRenewal] Platform certificate expires in {Days} days, starting renewal (mode: {Mode})",
                    status.DaysUntilExpiry, status.Mode);

                var result = await certManager.RenewAsync();
                if (result.Success)
                {
                    _logger.LogInformation("[CertRenewal] Platform certificate renewed successfully: {Message}", result.Message);
                }
                else
                {
                    _logger.LogError("[CertRenewal] Platform certificate renewal failed: {Message}", result.Message);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[CertRenewal] Error renewing platform certificate");
        }
    }

    private async Task RenewManagedCertificatesAsync(
        Certificates.PerDomainCertificateManager perDomain,
        CancellationToken ct)
    {
        List<MelneVex.Platform.Domain.Entities.ManagedCertificate> certs;
        try
        {
            // If listing fails, no per-domain renewal happens on this pass, and the next attempt
            // comes with the next daily check.
            certs = await perDomain.ListAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[CertRenewal] Failed to list managed certificates");
            return;
        }

        foreach (var cert in certs)
        {
            // This sits outside the per-cert try, so cancellation is not swallowed by the
            // isolation handler and ends the whole pass.
            ct.ThrowIfCancellationRequested();
            try
            {
                if (!cert.NeedsRenewal)
                {
                    _logger.LogDebug("[CertRenewal] {Domain} certificate healthy, skipping", cert.Domain);
                    continue;
                }

                // A pending certificate is not re-requested until the backoff has elapsed
                // since the last attempt, to avoid hitting Let's Encrypt rate limits.
                if (cert.Status == MelneVex.Platform.Domain.Entities.ManagedCertificateStatus.NotReady)
                {
                    var last = cert.LastRenewalAt;
                    // A pending certificate with no recorded attempt is retried at once. For
                    // example, a last attempt 30 hours ago gives 30 < 72, so the certificate is
                    // skipped; 80 hours ago, it is retried.
                    if (last.HasValue && DateTime.UtcNow - last.Value < NotReadyBackoff)
                    {
                        _logger.LogDebug(
                            "[CertRenewal] {Domain} still not ready and last attempt was {Ago:F1}h ago — backing off to avoid Let's Encrypt rate limits",
                            cert.Domain, (DateTime.UtcNow - last.Value).TotalHours);
                        continue;
                    }
                }

                // The reason is used only for the log. ExpiresAt is nullable, and an expiry 10.4
                // days ahead reads as "expires 10 days".
                var reason = cert.Status != MelneVex.Platform.Domain.Entities.ManagedCertificateStatus.NotReady
                    ? $"expires {(cert.ExpiresAt - DateTime.UtcNow)?.TotalDays:F0} days"
                    : "not ready (retrying)";
                _logger.LogInformation(
                    "[CertRenewal] Renewing {Domain} ({Reason})", cert.Domain, reason);

                // The stored SAN list is comma separated, so "a.lan, b.lan," becomes the two names
                // a.lan and b.lan; a null SanNames passes null on.
                var sans = cert.SanNames?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Passes the stored domain, source and SAN list back to the manager. A failed
                // result is logged only as a warning, and the loop moves on.
                var result = await perDomain.RenewAsync(cert.Domain, cert.Source, sans, ct);

                if (result.Success)
                    _logger.LogInformation("[CertRenewal] Renewed {Domain}: {Message}", cert.Domain, result.Message);
                else
                    _logger.LogWarning("[CertRenewal] Renewal failed for {Domain}: {Message}", cert.Domain, result.Message);
            }
            catch (Exception ex)
            {
                // Per-cert isolation: one bad domain's renewal must not abort the loop for the rest.
                _logger.LogError(ex, "[CertRenewal] Error renewing {Domain} (isolated, continuing)", cert.Domain);
            }
        }
    }
}
