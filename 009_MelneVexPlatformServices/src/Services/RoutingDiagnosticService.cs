/*
 * Builds a diagnostic report for one subdomain by running up to four checks in a fixed order:
 * setup state, proxy route, backend reachability and static asset delivery. Each check returns a
 * DiagnosticCheck with a severity, and a failed step becomes a finding instead of an exception.
 * The route lookup is shared by the route check and the backend check. The static asset check
 * sends loopback requests to this process with different Host headers, so it compares what the
 * admin host and the subdomain each get back.
 */
using System.Linq;
using MelneVex.Licensing.Models;
using MelneVex.Platform.Services.AppStore;
using MelneVex.Platform.Services.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

// ── Subdomain Diagnostic ─────────────────────────────────
public sealed record SubdomainDiagnosticReport
{
    public required string Subdomain { get; init; }
    public required string FullDomain { get; init; }
    public required DateTime GeneratedAtUtc { get; init; }
    public required IReadOnlyList<DiagnosticCheck> Checks { get; init; }
    /// <summary>
    /// True when at least one check is Critical, and false for an empty list; report consumers can
    /// branch on this without scanning Checks themselves.
    /// </summary>
    public bool HasCritical => Checks.Any(c => c.Severity == DiagnosticSeverity.Critical);
}

/// <summary>
/// Stateless apart from injected services and the port read once at construction, so each
/// DiagnoseSubdomainAsync call reads the current routes, domain and setup state afresh.
/// </summary>
public sealed class RoutingDiagnosticService : IRoutingDiagnosticService
{
    private readonly IProxyRouteService _proxyRoutes;
    private readonly ILanDomainProvider _lanDomainProvider;
    private readonly SystemConfigService _systemConfig;
    private readonly SetupModeService _setupMode;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<RoutingDiagnosticService> _logger;
    /// <summary>
    /// Port of this process's own HTTP listener; ProbeAsync uses it to build loopback URLs.
    /// </summary>
    private readonly int _internalPort;

    public RoutingDiagnosticService(
        IProxyRouteService proxyRoutes,
        ILanDomainProvider lanDomainProvider,
        SystemConfigService systemConfig,
        SetupModeService setupMode,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<RoutingDiagnosticService> logger)
    {
        _proxyRoutes = proxyRoutes;
        _lanDomainProvider = lanDomainProvider;
        _systemConfig = systemConfig;
        _setupMode = setupMode;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        // Falls back to 5000 when MelneVex:InternalPort is absent from configuration.
        _internalPort = configuration.GetValue<int>("MelneVex:InternalPort", 5000);
    }

    /// <summary>
    /// Checks are added in the order setup, route, backend and static assets, and the backend check
    /// is left out rather than marked failed when it cannot run.
    /// </summary>
    public async Task<SubdomainDiagnosticReport> DiagnoseSubdomainAsync(
        string subdomain,
        CancellationToken ct = default)
    {
        // Null, empty and whitespace-only input is rejected before any check runs, so every later
        // host string has a non-empty first label.
        if (string.IsNullOrWhiteSpace(subdomain))
            throw new ArgumentException("Subdomain must not be empty.", nameof(subdomain));

        var domain = _lanDomainProvider.CurrentDomain;
        // For example, subdomain "wiki" with current domain "example.lan" gives
        // "wiki.example.lan", and every later lookup and probe uses that name.
        var fullDomain = $"{subdomain}.{domain}";

        var checks = new List<DiagnosticCheck>();

        // Check 1: Setup Mode status — the strongest predictor of this bug
        checks.Add(CheckSetupMode());

        // Check 2: YARP route exists for subdomain
        var yarpCheck = CheckYarpRoute(fullDomain);
        checks.Add(yarpCheck);

        // Check 3: Backend reachability (only if route exists)
        if (yarpCheck.Severity != DiagnosticSeverity.Critical)
        {
            // The route is looked up again here; a non-Critical route result can still have no
            // route (the Info result for reserved hosts), which the null check below covers.
            var route = FindRoute(fullDomain);
            if (route is not null)
            {
                checks.Add(await CheckBackendReachableAsync(route.Destination, ct));
            }
        }

        // Check 4: Static asset check on the subdomain — this is the key check
        // for confirming/denying the "leakage" theory.
        checks.Add(await CheckStaticAssetsAsync(fullDomain, ct));

        return new SubdomainDiagnosticReport
        {
            Subdomain = subdomain,
            FullDomain = fullDomain,
            GeneratedAtUtc = DateTime.UtcNow,
            Checks = checks,
        };
    }

    /// <summary>
    /// Reports Ok when setup is complete, Warning while the setup window is still open, and
    /// Critical when setup is incomplete and the window has closed.
    /// </summary>
    private DiagnosticCheck CheckSetupMode()
    {
        if (_setupMode.IsSetupComplete)
        {
            return new DiagnosticCheck
            {
                Title = "Setup Mode",
                Severity = DiagnosticSeverity.Ok,
                Description = "Setup is complete — .setup-complete marker exists. RequireHost is active and only admin.{domain} / sso.{domain} serve the admin Blazor UI."
            };
        }

        if (_setupMode.IsWindowActive)
        {
            // The cast truncates, so 9.7 remaining minutes is reported as "~9 min".
            var remainingMin = (int)_setupMode.RemainingWindow.TotalMinutes;
            // The "u" format gives a sortable UTC timestamp, and a missing expiry time is shown as
            // "unknown".
            var expiresAt = _setupMode.WindowExpiresAtUtc?.ToString("u") ?? "unknown";
            return new DiagnosticCheck
            {
                Title = "Setup Mode",
                Severity = DiagnosticSeverity.Warning,
                Description = $"App is in SETUP MODE (window active, expires at {expiresAt} UTC, ~{remainingMin} min remaining). " +
                    "HTTPS redirect and RequireHost are SKIPPED — the admin Blazor UI responds to ALL host headers. " +
                    "This is expected during first install or --reconfigure, but should be resolved by completing the setup wizard.",
                SuggestedFix = "Complete the setup wizard at http://<server-IP>:5000/setup. The wizard recreates the .setup-complete marker and restarts the platform with full security."
            };
        }

        // Setup NOT complete AND window expired → the bug surface.
        // SetupWindowSecurityMiddleware blocks raw-IP access, but RequireHost
        // is NOT applied yet (hosts still empty). So the admin UI is leaking.
        var expiredAt = _setupMode.WindowExpiresAtUtc?.ToString("u") ?? "unknown";
        return new DiagnosticCheck
        {
            Title = "Setup Mode",
            Severity = DiagnosticSeverity.Critical,
            Description = $"Setup window EXPIRED at {expiredAt} UTC. The .setup-complete marker is missing and the 10-minute setup window has passed. " +
                "SetupWindowSecurityMiddleware is enforcing host restrictions (raw-IP access is rejected), but the app is in a degraded state — " +
                "RequireHost is NOT applied because it can only be set at startup.",
            SuggestedFix = "Complete the setup wizard at /setup (still accessible regardless of host), or restart the service to get a fresh 10-minute window: " +
                "sudo systemctl restart melnevex-admin. If this happened after a CI redeploy, the install.sh --reconfigure flag was likely used."
        };
    }

    /// <summary>
    /// A missing route is Info for reserved platform hosts and Critical for any other host; a
    /// matched route is Ok and shows its route, cluster and destination.
    /// </summary>
    private DiagnosticCheck CheckYarpRoute(string fullDomain)
    {
        var route = FindRoute(fullDomain);
        if (route is null)
        {
            // Check reserved subdomains — admin/sso/apps are NOT routed by YARP
            var isReserved = IsReservedSubdomain(fullDomain);
            if (isReserved)
            {
                return new DiagnosticCheck
                {
                    Title = "YARP Route",
                    Severity = DiagnosticSeverity.Info,
                    Description = $"No app-specific YARP route for {fullDomain}, but this is a reserved platform subdomain (admin/sso/apps/files). It is served by the default route."
                };
            }

            return new DiagnosticCheck
            {
                Title = "YARP Route",
                Severity = DiagnosticSeverity.Critical,
                Description = $"No YARP route found for host '{fullDomain}'. The subdomain is not registered as an installed app. " +
                    $"Requests to https://{fullDomain}/ will fall through to the admin Blazor UI (if in Setup Mode) or return 404.",
                SuggestedFix = $"Install an app with subdomain '{fullDomain.Split('.')[0]}' via the App Catalog, or check /proxy to see all registered routes."
            };
        }

        return new DiagnosticCheck
        {
            Title = "YARP Route",
            Severity = DiagnosticSeverity.Ok,
            Description = $"Route '{route.RouteId}' → cluster '{route.ClusterId}' → {route.Destination}. Host '{fullDomain}' is registered and will be proxied."
        };
    }

    /// <summary>
    /// Any exception, including a timeout, a refused connection or a cancelled token (caught here,
    /// not propagated), becomes a Critical result carrying the exception message.
    /// </summary>
    private async Task<DiagnosticCheck> CheckBackendReachableAsync(string destinationAddress, CancellationToken ct)
    {
        try
        {
            using var client = _httpClientFactory.CreateClient();
            // Each request gets five seconds before HttpClient throws, and that exception lands in
            // the catch below.
            client.Timeout = TimeSpan.FromSeconds(5);
            // Use a plain GET — most backends respond to / with some HTML or 404.
            // We don't verify the exact content; we just need the socket to accept + respond.
            var response = await client.GetAsync(destinationAddress, ct);

            // Any status below 500, including 404, counts as reachable because the check only
            // needs the backend to answer; 5xx codes are a Warning.
            if ((int)response.StatusCode < 500)
            {
                return new DiagnosticCheck
                {
                    Title = "Backend Reachable",
                    Severity = DiagnosticSeverity.Ok,
                    Description = $"Backend at {destinationAddress} responded with HTTP {(int)response.StatusCode} ({response.StatusCode})."
                };
            }

            return new DiagnosticCheck
            {
                Title = "Backend Reachable",
                Severity = DiagnosticSeverity.Warning,
                Description = $"Backend at {destinationAddress} returned HTTP {(int)response.StatusCode} ({response.StatusCode}). The server is running but may be in an error state.",
                SuggestedFix = "Check the app's container logs via /containers/{name}/logs or the App Diagnostic dialog."
            };
        }
        catch (Exception ex)
        {
            return new DiagnosticCheck
            {
                Title = "Backend Reachable",
                Severity = DiagnosticSeverity.Critical,
                Description = $"Failed to connect to backend at {destinationAddress}: {ex.Message}",
                SuggestedFix = "Check that the app container is running (podman ps) and that the port mapping is correct. Use the App Diagnostic dialog for deeper investigation."
            };
        }
    }

    /// <summary>
    /// Each asset path is fetched twice, once as the admin host and once as the subdomain, and the
    /// set of status codes decides one of three outcomes.
    /// </summary>
    private async Task<DiagnosticCheck> CheckStaticAssetsAsync(string fullDomain, CancellationToken ct)
    {
        var staticPaths = new[]
        {
            "/css/site.css",
            "/_content/MudBlazor/MudBlazor.min.css"
        };

        // The admin host is rebuilt from the provider's hostname and domain, so it follows
        // whatever those currently return.
        var adminHost = $"{_lanDomainProvider.AdminHostname}.{_lanDomainProvider.CurrentDomain}";

        // One client with a five-second timeout serves all four probes, which run one after
        // another, so the worst case is about twenty seconds.
        using var client = _httpClientFactory.CreateClient();
        client.Timeout = TimeSpan.FromSeconds(5);

        var results = new List<(string Path, int AdminCode, int SubdomainCode)>();

        foreach (var path in staticPaths)
        {
            // ProbeAsync returns -1 on failure, so one unreachable probe does not stop the
            // remaining paths from being tried.
            var adminCode = await ProbeAsync(client, adminHost, path, ct);
            var subdomainCode = await ProbeAsync(client, fullDomain, path, ct);
            results.Add((path, adminCode, subdomainCode));
        }

        // These three flags require every path to agree. A mix such as 200 for one path and 404
        // for the other, or any -1 from a failed probe, matches neither named case and ends in the
        // final catch-all Warning.
        var allAdminOk = results.All(r => r.AdminCode == 200);
        var allSubdomain200 = results.All(r => r.SubdomainCode == 200);
        var allSubdomain404 = results.All(r => r.SubdomainCode == 404);

        // For example, "/css/site.css: admin=200, wiki.example.lan=404;
        // /_content/MudBlazor/MudBlazor.min.css: admin=200, wiki.example.lan=404".
        var detail = string.Join("; ", results.Select(r => $"{r.Path}: admin={r.AdminCode}, {fullDomain}={r.SubdomainCode}"));

        if (allAdminOk && allSubdomain200)
        {
            return new DiagnosticCheck
            {
                Title = "Static Assets",
                Severity = DiagnosticSeverity.Ok,
                Description = $"Static assets are reachable for both admin and {fullDomain}. {detail}"
            };
        }

        // All admin probes at 200 and all subdomain probes at 404 is the one pattern reported with
        // the setup-mode explanation and fix.
        if (allAdminOk && allSubdomain404)
        {
            // THIS is the confirmed bug symptom.
            return new DiagnosticCheck
            {
                Title = "Static Assets",
                Severity = DiagnosticSeverity.Warning,
                Description = $"Static assets (css/site.css, MudBlazor.min.css) return 200 for {adminHost} but 404 for {fullDomain}. "
                    + "This is the setup-mode leakage symptom: the admin Blazor UI is rendering for "
                    + $"{fullDomain} (because RequireHost is skipped), but its static assets are not served for that host.",
                SuggestedFix = "Complete the setup wizard to activate RequireHost. Once RequireHost is active, the admin Blazor UI will only respond to "
                    + $"admin.{{domain}} and sso.{{domain}}, and YARP will cleanly proxy {fullDomain} to the app backend."
            };
        }

        return new DiagnosticCheck
        {
            Title = "Static Assets",
            Severity = DiagnosticSeverity.Warning,
            Description = $"Static asset reachability is unexpected. {detail}",
            SuggestedFix = "Check that wwwroot/ exists in the install directory and that UseStaticFiles() is in the middleware pipeline."
        };
    }

    private async Task<int> ProbeAsync(HttpClient client, string host, string path, CancellationToken ct)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{_internalPort}{path}");
            req.Headers.Host = host;
            var resp = await client.SendAsync(req, ct);
            return (int)resp.StatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[RoutingDiagnostic] Probe failed for host={Host} path={Path}", host, path);
            return -1;
        }
    }

    /// <summary>
    /// Reads the current route list on every call and returns the first route whose Host matches
    /// the full domain exactly, ignoring case, or null when none does.
    /// </summary>
    private ProxyRouteInfo? FindRoute(string fullDomain)
    {
        var routes = _proxyRoutes.GetRoutes();
        return routes.FirstOrDefault(r => r.Host.Equals(fullDomain, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reserved hosts are the provider's admin hostname, sso and apps under the current domain,
    /// compared exactly and ignoring case; other names are not treated as reserved.
    /// </summary>
    private bool IsReservedSubdomain(string fullDomain)
    {
        var domain = _lanDomainProvider.CurrentDomain;
        var reserved = new[]
        {
            $"{_lanDomainProvider.AdminHostname}.{domain}",
            $"sso.{domain}",
            $"apps.{domain}"
        };
        return reserved.Any(r => r.Equals(fullDomain, StringComparison.OrdinalIgnoreCase));
    }
}
