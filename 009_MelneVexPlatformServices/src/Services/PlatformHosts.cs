/*
 * Decides whether a request host names the platform itself, that is, the bare base domain or
 * admin, sso or apps directly under it, comparing both as trimmed lowercase text.
 */
namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Single source of truth for the platform's own host identity: which hostnames MelneVex
/// serves as platform endpoints (admin = the admin panel + its API, sso = MelneVex.Host +
/// OIDC issuer, apps = platform docs). These hosts are routed NOT by the dynamic apps
/// <see cref="Licensing.Services.RequestRoutingMiddleware"/> but by the static compose
/// admin/sso/apps/platform-caddy servers, so the melnevex-VM license gate in the API
/// pipeline must skip them — otherwise a license check (and its own gate) blocks the
/// admin panel that carries the UI to activate the license.
///
/// Previously this prefix list was copy-pasted into four middleware files
/// (AuthorizationMiddleware, RequestScopeMiddleware, PlatformRequestGuard,
/// RateLimitingMiddleware) — this class is the one place to change it.
/// </summary>
public static class PlatformHosts
{
    /// <summary>
    /// Matching goes only one label deep: with base example.com, admin.example.com matches but
    /// x.admin.example.com does not.
    /// </summary>
    public static readonly string[] FixedSubdomains = ["admin", "sso", "apps"];

    /// <summary>
    /// True when <paramref name="host"/> is one of MelneVex's own platform hosts for the
    /// configured base domain: the bare base domain itself or one of the fixed
    /// subdomains (admin/sso/apps). <paramref name="baseDomain"/> may be empty
    /// (platform not configured / bootstrap) — then there is never a match.
    /// </summary>
    public static bool IsPlatformHost(string? host, string? baseDomain)
    {
        // Both values are trimmed and lowercased, so "Admin.Example.COM " matches a base of
        // "example.com"; a host that carries ":port" is compared whole and does not match.
        var b = (baseDomain ?? "").Trim().ToLowerInvariant();
        if (b.Length == 0) return false;
        var h = (host ?? "").Trim().ToLowerInvariant();
        if (h == b) return true;
        foreach (var p in FixedSubdomains)
            if (h == p + "." + b) return true;
        return false;
    }
}
