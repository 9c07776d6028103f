/*
 * Builds the in-memory route and cluster table that YARP reads through IProxyConfigProvider, and
 * lets the rest of the app edit it through IProxyRouteService. The constructor seeds three fixed
 * host routes to localhost:5000 and a storage route. RestoreRoutes, AddAppRoute and RemoveAppRoute
 * then add or drop health-checked per-app routes. Every edit copies the current lists under _lock,
 * changes the copy, publishes a new ProxyConfig, and then cancels the old snapshot's token so YARP
 * calls GetConfig again. Routes and clusters are paired by id: each route is named "route-" plus
 * its cluster id.
 */
using System.Collections.Generic;
using MelneVex.Platform.Services.Abstractions;
using MelneVex.Platform.Services.Services;
using MelneVex.Licensing.Models;
using Microsoft.Extensions.Primitives;
using Yarp.ReverseProxy.Configuration;
using Yarp.ReverseProxy.Health;

namespace BradeTro.Web.Services.Gateway;

public class ProxyConfigService : IProxyConfigProvider, IProxyRouteService
{
    private readonly ILogger<ProxyConfigService> _logger;
    /// <summary>
    /// Current snapshot, always replaced whole and never edited in place; volatile lets GetConfig
    /// and GetRoutes read the latest one without taking _lock.
    /// </summary>
    private volatile ProxyConfig _config;

    /// <summary>
    /// Probes run every 30 s with a 5 s timeout, and the threshold is 3, so a destination that
    /// keeps failing is marked unhealthy after three probes, about 90 s.
    /// </summary>
    private static readonly TimeSpan HealthCheckInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HealthCheckTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PassiveReactivationPeriod = TimeSpan.FromSeconds(30);
    private const string DefaultHealthPath = "/health";

    private const string MinIOStorageRouteId = "melnevex-storage";
    private const string MinIOStorageClusterId = "melnevex-minio";

    private const string MinIOStorageEndpointConfigKey = "ReverseProxy:Storage:Endpoint";
    private const string MinIOStorageEndpointDefault = "http://melnevex-minio:9000";
    private const string MinIOStorageHostPrefix = "minio";
    /// <summary>
    /// Set only in the constructor, so a changed setting applies only to a newly constructed
    /// instance.
    /// </summary>
    private readonly string _minioStorageEndpoint;

    /// <summary>
    /// Resolves the MinIO storage upstream. Precedence:
    ///   1. SystemConfigService "ReverseProxy:Storage:Endpoint" (admin UI override)
    ///   2. IConfiguration same key (appsettings.json / env var override)
    ///   3. MinIOStorageEndpointDefault
    /// </summary>

    public ProxyConfigService(
        ILogger<ProxyConfigService> logger,
        ILanDomainProvider lanDomainProvider,
        IConfiguration? configuration = null,
        SystemConfigService? systemConfig = null)
    {
        _logger = logger;

        // Resolve MinIO endpoint with the admin-overridable setting taking precedence
        // over IConfiguration (which itself already folds env-vars + appsettings.json).
        var sysOverride = systemConfig?.GetAsync(MinIOStorageEndpointConfigKey);
        // A null, empty or whitespace override falls through to IConfiguration, and a missing key
        // there falls to MinIOStorageEndpointDefault.
        _minioStorageEndpoint = !string.IsNullOrWhiteSpace(sysOverride)
            ? sysOverride
            : (configuration?[MinIOStorageEndpointConfigKey] ?? MinIOStorageEndpointDefault);

        // Ordinal comparison, so an endpoint that differs from the default only in letter case is
        // still logged.
        if (!string.Equals(_minioStorageEndpoint, MinIOStorageEndpointDefault, StringComparison.Ordinal))
        {
            logger.LogInformation(
                "MinIO storage reverse-proxy destination overridden: {Endpoint} (default was {Default}; source={Source})",
                _minioStorageEndpoint,
                MinIOStorageEndpointDefault,
                sysOverride != null ? "SystemConfigService" : "IConfiguration");
        }
        var routes = new List<RouteConfig>();
        var clusters = new List<ClusterConfig>();

        // Fixed hosts are subdomains of this domain; for example, "lan" yields admin.lan, sso.lan,
        // apps.lan and minio.lan.
        var domain = lanDomainProvider.CurrentDomain;

        // Add static routes
        AddRoute(clusters, routes, "melnevex-web", $"admin.{domain}", "http://localhost:5000", enableHealthCheck: false);
        AddRoute(clusters, routes, "melnevex-sso", $"sso.{domain}", "http://localhost:5000", enableHealthCheck: false);
        AddRoute(clusters, routes, "melnevex-apps", $"apps.{domain}", "http://localhost:5000", enableHealthCheck: false);
        AddStorageRoute(clusters, routes, $"minio.{domain}");

        _config = new ProxyConfig(routes, clusters);
    }

    /// <summary>
    /// Appends the storage cluster and route to the caller's lists without publishing; the caller
    /// must wrap the lists in a new ProxyConfig.
    /// </summary>
    private void AddStorageRoute(List<ClusterConfig> clusters, List<RouteConfig> routes, string host)
    {
        var destinations = new Dictionary<string, DestinationConfig>
        {
            ["destination1"] = new() { Address = _minioStorageEndpoint },
        };

        var cluster = new ClusterConfig
        {
            ClusterId = MinIOStorageClusterId,
            Destinations = destinations,
            HealthCheck = new HealthCheckConfig
            {
                Active = new ActiveHealthCheckConfig { Enabled = false },
                Passive = new PassiveHealthCheckConfig { Enabled = false }
            }
        };
        clusters.Add(cluster);

        // Route methods restricted to GET/HEAD — other methods never match this route,
        // so nothing can be written to storage through the proxy.
        //
        // Header match and transforms:
        //   • `X-Melnevex-Internal` NotExists — requests already carrying the internal
        //     header are not matched.
        //   • `RequestHeaderOriginalHost: true` — forwards the inbound host to MinIO
        //     instead of the destination's host.
        var storageHeaders = new List<RouteHeader>
        {
            new()
            {
                Name = "X-Melnevex-Internal",
                Mode = HeaderMatchMode.NotExists,
            }
        };
        var hostHeaderTransform = new Dictionary<string, string>
        {
            ["RequestHeaderOriginalHost"] = "true"
        };
        routes.Add(new RouteConfig
        {
            RouteId = $"route-{MinIOStorageRouteId}",
            ClusterId = MinIOStorageClusterId,
            Match = new RouteMatch
            {
                Hosts = new[] { host },
                Methods = new[] { "GET", "HEAD" },
                Headers = storageHeaders,
            },
            Transforms = new[] { hostHeaderTransform }
        });
    }


    /// <summary>
    /// Adds routes for already-deployed apps in one batch and publishes once. An app is skipped if
    /// its port is zero or negative, if its route id already exists, or if an earlier app in this
    /// list took its host (case-insensitive). Hosts of routes that existed before the call are not
    /// checked. Example: domains Shop.lan then shop.lan, both with valid ports, give one route, for
    /// the first.
    /// </summary>
    public void RestoreRoutes(List<DeployedAppInfo> deployedApps)
    {
        // An empty list returns before locking and leaves the snapshot untouched; otherwise a new
        // snapshot is always published, even if every app was skipped.
        if (deployedApps.Count == 0) return;

        lock (_lock)
        {
            var routes = new List<RouteConfig>(_config.Routes);
            var clusters = new List<ClusterConfig>(_config.Clusters);

            // Host-level dedup: track Hosts this call has already installed a route
            // for, and skip any sibling instance claiming the same Host.
            var claimedHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var app in deployedApps)
            {
                if (app.Port <= 0)
                {
                    _logger.LogWarning("Skipping route restore for {InstanceId}: no port assigned", app.InstanceId);
                    continue;
                }

                // InstanceId is preferred over AppId, so a blank InstanceId with AppId "blog"
                // gives cluster "blog" and route "route-blog".
                var instanceId = !string.IsNullOrWhiteSpace(app.InstanceId) ? app.InstanceId : app.AppId;
                if (routes.Any(r => r.RouteId == $"route-{instanceId}")) continue;

                // The host is claimed only after the id check passes, so an app skipped for an
                // existing id does not block a later app with that host.
                if (!claimedHosts.Add(app.Domain))
                {
                    _logger.LogWarning(
                        "Skipping duplicate route restore for Host={Host} (InstanceId={InstanceId}) — another instance already owns this Host",
                        app.Domain, instanceId);
                    continue;
                }

                AddRoute(clusters, routes, instanceId, app.Domain, $"http://localhost:{app.Port}", enableHealthCheck: true);
                _logger.LogInformation("Restored proxy route: {Host} -> http://localhost:{Port} (InstanceId={InstanceId})",
                    app.Domain, app.Port, instanceId);
            }

            // Publish before cancelling, because the cancelled token makes YARP read GetConfig,
            // which must already return the new snapshot.
            var oldConfig = _config;
            _config = new ProxyConfig(routes, clusters);
            oldConfig.SignalChange();
        }
    }

    /// <summary>
    /// Appends one single-destination cluster and one host-matched route with id "route-" plus
    /// clusterId, the pairing the other methods search by. It neither checks for duplicates nor
    /// publishes.
    /// </summary>
    private void AddRoute(List<ClusterConfig> clusters, List<RouteConfig> routes, string clusterId, string host, string destination, bool enableHealthCheck, string? healthPath = null)
    {
        // A null or empty healthPath means /health; the path is used only when enableHealthCheck
        // is true.
        var effectiveHealthPath = string.IsNullOrEmpty(healthPath) ? DefaultHealthPath : healthPath;
        var destinations = new Dictionary<string, DestinationConfig>
        {
            ["destination1"] = new() { Address = destination }
        };
        // Requests that already carry X-Melnevex-Internal do not match app routes.
        var appRouteHeaders = new List<RouteHeader>
        {
            new()
            {
                Name = "X-Melnevex-Internal",
                Mode = HeaderMatchMode.NotExists,
            }
        };
        // Forwards the client's Host header, so the upstream sees blog.lan rather than
        // localhost:port.
        var hostHeaderTransform = new Dictionary<string, string>
        {
            ["RequestHeaderOriginalHost"] = "true"
        };

        ClusterConfig cluster;
        if (!enableHealthCheck)
        {
            // Static routes (web, sso, apps): no health checks configured.
            cluster = new ClusterConfig
            {
                ClusterId = clusterId,
                Destinations = destinations
            };
        }
        else
        {
            cluster = new ClusterConfig
            {
                ClusterId = clusterId,
                Destinations = destinations,
                HealthCheck = new HealthCheckConfig
                {
                    Active = new ActiveHealthCheckConfig
                    {
                        Enabled = true,
                        Interval = HealthCheckInterval,
                        Timeout = HealthCheckTimeout,
                        Policy = HealthCheckConstants.ActivePolicy.ConsecutiveFailures,
                        Path = effectiveHealthPath,
                    },
                    Passive = new PassiveHealthCheckConfig
                    {
                        Enabled = true,
                        Policy = HealthCheckConstants.PassivePolicy.TransportFailureRate,
                        ReactivationPeriod = PassiveReactivationPeriod,
                    }
                },
                Metadata = new Dictionary<string, string>
                {
                    // Consecutive failures threshold before marking Unhealthy
                    [ConsecutiveFailuresHealthPolicyOptions.ThresholdMetadataName] = "3"
                }
            };
        }
        clusters.Add(cluster);

        routes.Add(new RouteConfig
        {
            RouteId = $"route-{clusterId}",
            ClusterId = clusterId,
            Match = new RouteMatch
            {
                Hosts = new[] { host },
                Headers = appRouteHeaders,
            },
            Transforms = new[] { hostHeaderTransform }
        });
    }

    /// <summary>
    /// YARP calls this at startup and again each time the previous snapshot's change token fires.
    /// </summary>
    public IProxyConfig GetConfig() => _config;

    /// <summary>
    /// Add or update a route for an app
    /// </summary>
    public void AddAppRoute(string appId, string host, string destinationAddress)
    {
        // The lock serialises copy, edit and publish; otherwise two concurrent edits could copy
        // the same snapshot, and the later publish would drop the other's change.
        lock (_lock)
        {
            var routes = new List<RouteConfig>(_config.Routes);
            var clusters = new List<ClusterConfig>(_config.Clusters);

            // Remove existing route with same app ID if exists
            routes.RemoveAll(r => r.RouteId == $"route-{appId}");
            // Removing the old pair first makes a repeat call a replace; for example,
            // AddAppRoute("shop", ...) again swaps route-shop's destination rather than adding a
            // second route-shop.
            clusters.RemoveAll(c => c.ClusterId == appId);

            // Remove stale routes that claim the same Host.
            var staleHostRoutes = routes
                .Where(r => r.Match?.Hosts != null &&
                            r.Match.Hosts.Any(h => string.Equals(h, host, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Every remaining route that lists the new host (case-insensitive) is dropped with its
            // cluster, so only the new app answers that host; for example, route-old for Shop.lan
            // goes when "shop" is added for shop.lan.
            foreach (var stale in staleHostRoutes)
            {
                routes.RemoveAll(r => r.RouteId == stale.RouteId);
                clusters.RemoveAll(c => c.ClusterId == stale.ClusterId);
                _logger.LogWarning(
                    "Removed stale YARP route {RouteId} (cluster={ClusterId}) for Host={Host} — superseded by {NewAppId}",
                    stale.RouteId, stale.ClusterId, host, appId);
            }

            // Add new route
            AddRoute(clusters, routes, appId, host, destinationAddress, enableHealthCheck: true);

            var oldConfig = _config;
            _config = new ProxyConfig(routes, clusters);
            oldConfig.SignalChange();

            _logger.LogInformation("Added proxy route: {Host} -> {Destination}", host, destinationAddress);
        }
    }

    /// <summary>
    /// Remove a route by app ID
    /// </summary>
    public void RemoveAppRoute(string appId)
    {
        lock (_lock)
        {
            var routes = new List<RouteConfig>(_config.Routes);
            var clusters = new List<ClusterConfig>(_config.Clusters);

            // An unknown id removes nothing, but a new snapshot is still published and the removal
            // is logged.
            routes.RemoveAll(r => r.RouteId == $"route-{appId}");
            clusters.RemoveAll(c => c.ClusterId == appId);

            var oldConfig = _config;
            _config = new ProxyConfig(routes, clusters);
            oldConfig.SignalChange();

            _logger.LogInformation("Removed proxy route for app: {AppId}", appId);
        }
    }

    /// <summary>
    /// Lists each route's first host and the first destination address of the cluster with the same
    /// id, using empty strings where a part is missing.
    /// </summary>
    public List<ProxyRouteInfo> GetRoutes()
    {
        return _config.Routes.Select(r => new ProxyRouteInfo
        {
            RouteId = r.RouteId ?? "",
            ClusterId = r.ClusterId ?? "",
            Host = r.Match?.Hosts?.FirstOrDefault() ?? "",
            Destination = _config.Clusters.FirstOrDefault(c => c.ClusterId == r.ClusterId)
                ?.Destinations?.Values.FirstOrDefault()?.Address ?? ""
        }).ToList();
    }

    /// <summary>
    /// Taken by every read-copy-publish of _config; plain reads of _config do not take it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Immutable snapshot handed to YARP. Its token source cancels once, so each snapshot can
    /// signal only one change, and every edit builds a new snapshot.
    /// </summary>
    private class ProxyConfig : IProxyConfig
    {
        private CancellationTokenSource _cts = new();

        public ProxyConfig(IReadOnlyList<RouteConfig> routes, IReadOnlyList<ClusterConfig> clusters)
        {
            Routes = routes;
            Clusters = clusters;
        }

        public IReadOnlyList<RouteConfig> Routes { get; }
        public IReadOnlyList<ClusterConfig> Clusters { get; }
        /// <summary>
        /// Every token made here wraps the same source, so all of them fire together when
        /// SignalChange runs.
        /// </summary>
        public IChangeToken ChangeToken => new CancellationChangeToken(_cts.Token);

        public void SignalChange() => _cts.Cancel();
    }
}
