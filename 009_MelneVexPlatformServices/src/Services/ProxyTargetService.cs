/*
 * Keeps the table of LAN targets exposed through the proxy and drives the external pieces each
 * target needs. Creation validates the input, normalizes the subdomain and saves the row inactive,
 * then calls ActivateAsync. ActivateAsync registers the route (required), adds a DNS record and
 * requests a certificate (both best-effort), and finally sets IsActive. If activation throws, the
 * row is removed again. Deletion undoes the route, DNS record and certificate one by one, logging
 * rather than stopping on each failure, and then drops the row. RestoreRoutesAsync re-registers
 * only the routes of active rows and does not touch DNS records or certificates.
 */
using System.Text.RegularExpressions;
using MelneVex.Licensing.Models;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using MelneVex.Platform.Services.Certificates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Exposes LAN services (devices, hand-installed apps) through the SSO proxy
/// under the customer's domain:
///
///   {subdomain}.{BaseDomain}  ->  {TargetHost}:{TargetPort}
///
/// Registers the route with the proxy route service, adds the local DNS
/// record (so the name resolves on this network), requests a managed
/// certificate, and keeps the targets in the database so their routes can be
/// restored.
/// </summary>
public sealed class ProxyTargetService
{
    // Slugs become route keys, so insist on a letter-led identifier.
    private static readonly Regex SlugRegex =
        new(@"^[a-z][a-z0-9\-]*$", RegexOptions.Compiled);

    private readonly MelneVexDbContext _db;
    private readonly IProxyRouteService _proxy;
    private readonly DnsResponderService _dnsResponder;
    private readonly SystemConfigService _systemConfig;
    private readonly PerDomainCertificateManager _certManager;
    private readonly ILogger<ProxyTargetService> _logger;

    public ProxyTargetService(
        MelneVexDbContext db,
        IProxyRouteService proxy,
        DnsResponderService dnsResponder,
        SystemConfigService systemConfig,
        PerDomainCertificateManager certManager,
        ILogger<ProxyTargetService> logger)
    {
        _db = db;
        _proxy = proxy;
        _dnsResponder = dnsResponder;
        _systemConfig = systemConfig;
        _certManager = certManager;
        _logger = logger;
    }

    /// <summary>List every registered proxy target, ordered by subdomain.</summary>
    public async Task<List<ProxyTarget>> ListAsync(CancellationToken ct = default)
        => await _db.ProxyTargets.AsNoTracking().OrderBy(t => t.Subdomain).ToListAsync(ct);

    /// <summary>
    /// Unlike ListAsync, this returns a tracked entity, so passing it to ActivateAsync lets that
    /// method's SaveChangesAsync persist the IsActive change.
    /// </summary>
    public async Task<ProxyTarget?> GetAsync(int id, CancellationToken ct = default)
        => await _db.ProxyTargets.FirstOrDefaultAsync(t => t.Id == id, ct);

    /// <summary>
    /// CreateAsync stores subdomains trimmed and lowercased, so callers should pass the same
    /// normalized form to get a match.
    /// </summary>
    public async Task<ProxyTarget?> GetBySubdomainAsync(string subdomain, CancellationToken ct = default)
        => await _db.ProxyTargets.FirstOrDefaultAsync(t => t.Subdomain == subdomain, ct);

    /// <summary>
    /// Register a LAN service under the customer's domain and activate it:
    /// route + DNS record + certificate request. Fails loudly — an exposed
    /// service nobody can open is worse than a returned error.
    /// </summary>
    public async Task<ProxyTarget> CreateAsync(
        string slug,
        string name,
        string description,
        string subdomain,
        string targetHost,
        int targetPort,
        CancellationToken ct = default)
    {
        // The slug is checked exactly as typed. 'home-assistant' passes, while 'Home' (uppercase)
        // and '1app' (digit first) are rejected, and a trailing hyphen such as 'app-' still
        // matches.
        if (string.IsNullOrWhiteSpace(slug) || !SlugRegex.IsMatch(slug))
            throw new ArgumentException(
                $"Slug '{slug}' is invalid. Must be lowercase letters, digits, and hyphens, " +
                "starting with a letter (e.g. 'home-assistant').", nameof(slug));
        // Port 0 and anything above 65535 are rejected, while 1 and 65535 are accepted. All these
        // checks run before any configuration or database access.
        if (targetPort is < 1 or > 65535)
            throw new ArgumentException("Target port must be between 1 and 65535.", nameof(targetPort));
        if (string.IsNullOrWhiteSpace(subdomain))
            throw new ArgumentException("Subdomain is required.", nameof(subdomain));
        if (string.IsNullOrWhiteSpace(targetHost))
            throw new ArgumentException("Target host is required.", nameof(targetHost));

        // The base domain is read at creation time and stored on the row next to the subdomain.
        var baseDomain = await _systemConfig.GetBaseLanDomain();
        var normalizedSub = subdomain.Trim().ToLowerInvariant();

        // The duplicate check uses the normalized value, so ' Cam ' and 'cam' are treated as the
        // same subdomain.
        var existing = await _db.ProxyTargets.FirstOrDefaultAsync(t => t.Subdomain == normalizedSub, ct);
        if (existing is not null)
            throw new InvalidOperationException($"A proxy target for subdomain '{normalizedSub}' already exists.");

        var target = new ProxyTarget
        {
            Slug = slug, // slug is the route key — no trim/lowercase, it's validated as typed
            Name = string.IsNullOrWhiteSpace(name) ? slug : name,
            Description = description ?? "",
            Subdomain = normalizedSub,
            BaseDomain = baseDomain,
            TargetHost = targetHost.Trim(),
            TargetPort = targetPort,
            IsActive = false,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
        };
        // The row is saved before any external change, and IsActive stays false until
        // ActivateAsync has gone through every step.
        _db.ProxyTargets.Add(target);
        await _db.SaveChangesAsync(ct);

        // Activate; if the route can't be registered, remove the row so the
        // target list never advertises something that is not actually wired.
        try
        {
            await ActivateAsync(target, ct);
        }
        catch
        {
            // Only a route failure or a failing save inside ActivateAsync reaches this point,
            // because DNS and certificate errors are caught there. The row is removed and the
            // original exception is rethrown.
            _db.ProxyTargets.Remove(target);
            await _db.SaveChangesAsync(ct);
            throw;
        }

        return target;
    }

    /// <summary>
    /// Bring a target live: proxy route, DNS record, certificate. The route is
    /// mandatory (throws); DNS and certificate are best-effort.
    /// </summary>
    public async Task ActivateAsync(ProxyTarget target, CancellationToken ct = default)
    {
        // Register the proxy origin under the slug key.
        try
        {
            // A failure here is logged and rethrown, so the DNS, certificate and IsActive steps
            // are never reached without a registered route.
            _proxy.AddAppRoute(target.Slug, target.Fqdn, target.Destination);
            _logger.LogInformation("[proxy-targets] Registered route {Host} -> {Destination}", target.Fqdn, target.Destination);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[proxy-targets] Route registration failed for {Host}", target.Fqdn);
            throw;
        }

        // Local DNS record so the name resolves on this network.
        try
        {
            // A null or empty server IP skips the record without any log entry. Any exception only
            // logs a warning, so activation carries on to the certificate.
            var serverIp = await _systemConfig.GetServerIp();
            if (!string.IsNullOrEmpty(serverIp))
            {
                _dnsResponder.AddRecord(target.Fqdn, serverIp);
                _logger.LogInformation("[proxy-targets] DNS record {Host} -> {Ip}", target.Fqdn, serverIp);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[proxy-targets] DNS record not added for {Host} (route is still registered)", target.Fqdn);
        }

        // Managed certificate for the exact host.
        try
        {
            // The certificate is requested for the target's Fqdn alone. An unsuccessful result is
            // logged as a warning and an exception as an error, and neither stops activation.
            var result = await _certManager.EnsureAsync(target.Fqdn,
                "proxy-target",
                new[] { target.Fqdn },
                ct);
            if (result.Success)
                _logger.LogInformation("[proxy-targets] Certificate ensured for {Host}: {Message}", target.Fqdn, result.Message);
            else
                _logger.LogWarning("[proxy-targets] Certificate not ready for {Host}: {Message}", target.Fqdn, result.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[proxy-targets] Certificate request failed for {Host}", target.Fqdn);
        }

        // The flag is written only when it changes, so reactivating an already active target makes
        // no database write.
        if (!target.IsActive)
        {
            target.IsActive = true;
            target.UpdatedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);
        }
    }

    /// <summary>Remove a target: route, DNS record, managed cert, and the row.</summary>
    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        // A missing id throws before any external removal is attempted.
        var target = await _db.ProxyTargets.FindAsync(new object[] { id }, ct)
            ?? throw new InvalidOperationException($"Proxy target {id} not found.");

        // Each removal has its own try/catch, so one failing step does not block the others or the
        // deletion of the row.
        try { _proxy.RemoveAppRoute(target.Slug); }
        catch (Exception ex) { _logger.LogWarning(ex, "[proxy-targets] Route removal failed for {Host} during delete; dropped on the next route-restore pass", target.Fqdn); }

        try { _dnsResponder.RemoveRecord(target.Fqdn); }
        catch (Exception ex) { _logger.LogWarning(ex, "[proxy-targets] DNS record removal failed for {Host}", target.Fqdn); }

        try { await _certManager.RemoveAsync(target.Fqdn, ct); }
        catch (Exception ex) { _logger.LogWarning(ex, "[proxy-targets] Managed cert removal failed for {Host}", target.Fqdn); }

        // The row is deleted even if every external removal above failed.
        _db.ProxyTargets.Remove(target);
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("[proxy-targets] Deleted '{Slug}' ({Host})", target.Slug, target.Fqdn);
    }

    /// <summary>
    /// Re-register every active target's proxy route from the database.
    /// </summary>
    public async Task RestoreRoutesAsync(CancellationToken ct = default)
    {
        // Only rows with IsActive set are restored, and inactive rows are skipped.
        var active = await _db.ProxyTargets.Where(t => t.IsActive).ToListAsync(ct);
        foreach (var target in active)
        {
            // A failing target is logged and the loop moves on to the next, so one bad route does
            // not stop the rest.
            try
            {
                _proxy.AddAppRoute(target.Slug, target.Fqdn, target.Destination);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[proxy-targets] Failed to restore route for {Host}", target.Fqdn);
            }
        }
        // The count is the number of active rows read, including any whose registration just
        // failed.
        if (active.Count > 0)
            _logger.LogInformation("[proxy-targets] Restored {Count} proxy-target routes", active.Count);
    }
}
