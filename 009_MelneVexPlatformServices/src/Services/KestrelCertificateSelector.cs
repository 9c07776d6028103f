/*
 * Chooses the server certificate that Kestrel presents for each TLS handshake's SNI name,
 * returning an X509Certificate2 or null. Select normalizes the host and sends empty names and mode
 * None to the wildcard path. The platform host gets the manager's current certificate. App hosts
 * are looked up first in a five-minute cache and then in the managed certificate store. Store
 * results are cached, including invalid ones, but misses are not. Change events from the
 * certificate manager and the change notifier clear the cache and the loaded wildcard certificate,
 * so the next handshake reads them again.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.Abstractions;
using MelneVex.Platform.Services.Certificates;
using MelneVex.Platform.Services.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Selects the server certificate per SNI hostname when Kestrel wraps the TCP connection in TLS.
/// An empty SNI or mode None gets the wildcard certificate; the platform host gets the platform certificate.
/// Other hostnames without a valid managed certificate get null — there is no safe fallback cert.
/// </summary>
public class KestrelCertificateSelector
{
    private readonly CertificateManager _certManager;
    private readonly ILanDomainProvider _lanDomainProvider;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<KestrelCertificateSelector> _logger;

    /// <summary>
    /// Cache of per-app certificates with a TTL. Certificate change events
    /// call <see cref="InvalidateAll"/> so changes propagate immediately.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedEntry> _cache = new();
    /// <summary>
    /// Cache entries older than this are dropped when read, and the same span also throttles
    /// wildcard file reloads. For example, an entry loaded at 10:00 is served until 10:05.
    /// </summary>
    private readonly TimeSpan _cacheTtl = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Holds the last wildcard certificate read from disk, which is returned when the manager holds
    /// none in memory. InvalidateAll sets it back to null.
    /// </summary>
    private X509Certificate2? _wildcardCert;
    private string? _wildcardPath;
    private DateTime _wildcardLoadTime = DateTime.MinValue;

    public KestrelCertificateSelector(
        CertificateManager certManager,
        ILanDomainProvider lanDomainProvider,
        CertificateChangeNotifier changeNotifier,
        IServiceProvider serviceProvider,
        ILogger<KestrelCertificateSelector> logger)
    {
        _certManager = certManager;
        _lanDomainProvider = lanDomainProvider;
        _serviceProvider = serviceProvider;
        _logger = logger;

        // Both subscriptions run InvalidateAll, so a change reported by either source empties the
        // per-host cache before the next handshake.
        _certManager.CertificateChanged += (_, _) => InvalidateAll();
        changeNotifier.Changed += (_, _) => InvalidateAll();
    }

    /// <summary>
    /// Kestrel callback: select the server certificate for the client's SNI hostname.
    /// The <paramref name="sender"/> parameter is ignored.
    /// </summary>
    public X509Certificate2? Select(object sender, string hostname)
    {
        try
        {
            // For example, "App.Example:8443" becomes "app.example", while a null hostname becomes
            // "" and takes the wildcard branch below.
            var host = Normalize(hostname);
            if (string.IsNullOrEmpty(host))
                return GetWildcardCertificate();

            var mode = _certManager.Config.Mode;
            if (mode == CertificateMode.None)
                return GetWildcardCertificate();

            // Platform's own host always gets the platform certificate.
            if (PlatformHosts.IsPlatformHost(host, _lanDomainProvider.CurrentDomain))
            {
                var platform = GetPlatformCertificate();
                if (platform == null)
                    _logger.LogWarning(
                        "[CertSelector] No platform certificate loaded for {Hostname} (mode {Mode}) — TLS not ready.",
                        host, mode);
                return platform;
            }

            var entry = GetFromCache(host);
            // A cached invalid entry yields null without another store lookup until it expires or
            // an event clears the cache.
            if (entry != null)
                return entry.IsValid ? entry.Certificate : null;

            // No caching for "not found" — a cert may be added at any time.
            var loaded = LoadFromStore(host);
            if (loaded == null)
            {
                _logger.LogWarning(
                    "[CertSelector] No managed certificate for {Hostname} — TLS not ready (mode {Mode}). Fix and retry from the certificate page.",
                    host, mode);
                return null;
            }

            // Invalid results are cached as well, so repeated handshakes for an inactive or
            // expired certificate skip the store for up to five minutes.
            SetInCache(host, loaded);
            return loaded.IsValid ? loaded.Certificate : null;
        }
        catch (Exception ex)
        {
            // Any exception ends as a logged error and a null certificate, and it never propagates
            // to the caller.
            _logger.LogError(ex, "[CertSelector] Selection error for {Hostname}", hostname);
            return null;
        }
    }

    /// <summary>
    /// Platform host uses the certificate currently held by the certificate manager,
    /// else the wildcard certificate.
    /// </summary>
    private X509Certificate2? GetPlatformCertificate()
    {
        var inMemory = _certManager.CurrentCertificate;
        if (inMemory != null)
            return inMemory;

        return GetWildcardCertificate();
    }

    /// <summary>Strip port, lowercase, map null/whitespace to "" for policy checks.</summary>
    private static string Normalize(string? hostname)
    {
        var host = (hostname ?? "").Trim().ToLowerInvariant();
        var colon = host.LastIndexOf(':');
        // A colon is taken as the port separator only when it is the sole colon and not the first
        // character. Names with several colons, such as the IPv6 literal "::1", are left whole.
        if (colon > 0 && host.IndexOf(':') == colon)
            host = host[..colon];
        return host;
    }

    private X509Certificate2? GetWildcardCertificate()
    {
        // Prefer the in-memory certificate held by the certificate manager.
        var inMemory = _certManager.CurrentCertificate;
        if (inMemory != null)
            return inMemory;

        var path = _certManager.GetCertificatePath();
        // The file is read only when all of these hold: a path is configured, it differs from the
        // last path loaded, more than the TTL has passed since the last load, and the file exists.
        // Otherwise the previously loaded certificate is returned, which may be null.
        if (!string.IsNullOrEmpty(path) && path != _wildcardPath &&
            DateTime.UtcNow - _wildcardLoadTime > _cacheTtl && File.Exists(path))
        {
            try
            {
                var cert = CertificateManager.LoadCertificateFile(path, null);
                _wildcardCert = cert;
                _wildcardPath = path;
                _wildcardLoadTime = DateTime.UtcNow;
                _logger.LogInformation("[CertSelector] Loaded wildcard certificate from {Path}", path);
                return cert;
            }
            catch (Exception ex)
            {
                // A failed load leaves the earlier certificate, path and timestamp unchanged, and
                // the method falls through to return that certificate.
                _logger.LogError(ex, "[CertSelector] Failed to load wildcard certificate from {Path}", path);
            }
        }

        return _wildcardCert;
    }

    private CachedEntry? GetFromCache(string host)
    {
        if (_cache.TryGetValue(host, out var entry))
        {
            if (DateTime.UtcNow - entry.LoadedAt < _cacheTtl)
                return entry;
            // Safety net only: stale entry — drop and reload. The event-driven path is primary.
            _cache.TryRemove(host, out _);
        }
        return null;
    }

    private void SetInCache(string host, CachedEntry entry) => _cache[host] = entry;

    /// <summary>Loads a certificate from the store for the given exact host.</summary>
    private CachedEntry? LoadFromStore(string host)
    {
        // The store is resolved from a fresh scope on every cache miss, and the scope is disposed
        // when the method returns. The async lookup is blocked on because Select must return
        // synchronously.
        using var scope = _serviceProvider.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IManagedCertificateStore>();
        var exact = repo.GetByDomainAsync(host).GetAwaiter().GetResult();
        if (exact == null)
            return null;

        // A record counts only if it is Ready and not yet expired. A valid record whose PFX file
        // is missing keeps IsValid true with a null certificate, so Select returns null for it. A
        // file that throws while loading turns the entry invalid.
        var isValid = exact.Status == ManagedCertificateStatus.Ready && exact.ExpiresAt > DateTime.UtcNow;
        X509Certificate2? loadedCert = null;
        if (isValid && !string.IsNullOrEmpty(exact.PfxPath) && File.Exists(exact.PfxPath))
        {
            try
            {
                loadedCert = CertificateManager.LoadCertificateFile(exact.PfxPath, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "[CertSelector] Failed to load managed certificate {Path} for {Hostname}",
                    exact.PfxPath, host);
                isValid = false;
            }
        }
        return new CachedEntry(loadedCert, isValid, DateTime.UtcNow);
    }

    private void InvalidateAll()
    {
        // Resetting the load time to MinValue lets the next wildcard request pass the TTL check at
        // once.
        _cache.Clear();
        _wildcardCert = null;
        _wildcardPath = null;
        _wildcardLoadTime = DateTime.MinValue;
    }

    private sealed class CachedEntry(X509Certificate2? certificate, bool isValid, DateTime loadedAt)
    {
        public X509Certificate2? Certificate { get; } = certificate;
        public bool IsValid { get; } = isValid;
        public DateTime LoadedAt { get; } = loadedAt;
    }
}
