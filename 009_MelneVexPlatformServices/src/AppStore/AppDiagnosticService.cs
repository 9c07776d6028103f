/*
 * Builds a diagnostic report for one installed app by running checks in a fixed order. It looks at
 * the proxy route for the instance, then the Docker containers whose names match the instance id,
 * subdomain or appId, then the published ports of the first running one. Next it sends a direct
 * HTTP request to localhost and a proxied HTTPS request to the domain, and finally inspects what
 * the chosen app container listens on from inside. DiagnoseAsync drives every step and appends one
 * DiagnosticCheck per finding to a single list, so a reader can weigh later results against
 * earlier ones. The helpers turn their failures into checks instead of throwing, so one broken
 * probe does not hide the rest; only a failed container listing ends the report early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MelneVex.Licensing.Models;
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Advanced diagnostic service that inspects all layers of an app deployment to find
/// why YARP is returning 502 errors: proxy route config, Docker state, container ports,
/// HTTP reachability, and the app's internal listening port all get checked.
/// </summary>
public sealed class AppDiagnosticService : IAppDiagnosticService
{
    private readonly ILogger<AppDiagnosticService> _logger;
    /// <summary>
    /// Every container operation in this class goes through this service: listing, inspecting and
    /// running shell commands inside a container.
    /// </summary>
    private readonly IDockerRuntimeService _docker;
    /// <summary>
    /// Supplies the current route table, which step 1 searches by route id.
    /// </summary>
    private readonly IProxyRouteService _proxyRoutes;
    private readonly IHttpClientFactory _httpClientFactory;

    public AppDiagnosticService(
        ILogger<AppDiagnosticService> logger,
        IDockerRuntimeService docker,
        IProxyRouteService proxyRoutes,
        IHttpClientFactory httpClientFactory)
    {
        _logger = logger;
        _docker = docker;
        _proxyRoutes = proxyRoutes;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// port is the host port the proxy forwards to. It is compared against published host ports,
    /// used for the localhost request and passed to the inside probe as the expected listen port.
    /// The returned Checks list keeps the order in which the steps ran.
    /// </summary>
    public async Task<AppDiagnosticReport> DiagnoseAsync(
        string appId,
        string domain,
        int port,
        string? composeDir = null,
        string? subdomain = null,
        string? instanceId = null,
        CancellationToken ct = default)
    {
        // Every step appends to this one list, and both return paths wrap it in the report.
        var checks = new List<DiagnosticCheck>();

        // ── 1. YARP route configuration ──────────────────────────────────
        var appIdLower = appId.ToLowerInvariant();

        // An empty instance id is rejected before any check runs, because the route id and the
        // newest container name prefix are both built from it. The caller gets an exception, not a
        // report.
        if (string.IsNullOrWhiteSpace(instanceId))
        {
            throw new ArgumentException(
                "InstanceId is required for route key lookup. The orchestrator always generates a unique instanceId; an empty one here indicates a bug.",
                nameof(instanceId));
        }
        // The route key is the instance id exactly as given, without lowercasing.
        var routeKey = instanceId;
        // The subdomain comes from the argument when one is given; otherwise it is the first label
        // of domain, e.g. 'notes.example.com' gives 'notes'.
        var subdomainLower = (subdomain ?? ExtractSubdomain(domain))?.Trim().ToLowerInvariant();
        // A dotless domain such as 'localhost', or a blank subdomain, falls back to the lowercased
        // appId, so the name patterns below never contain an empty subdomain.
        if (string.IsNullOrEmpty(subdomainLower)) subdomainLower = appIdLower;

        var routes = _proxyRoutes.GetRoutes();
        // Route ids are compared with ordinal equality against 'route-' plus the instance id, e.g.
        // instance 'abc12345' matches only 'route-abc12345'.
        var route = routes.FirstOrDefault(r => r.RouteId == $"route-{routeKey}");

        // A missing route does not stop the later steps; it only decides whether step 4 sends the
        // proxied request.
        if (route is not null)
        {
            checks.Add(new DiagnosticCheck
            {
                Title = "YARP route configured",
                Severity = DiagnosticSeverity.Ok,
                Description = $"Route {route.RouteId} forwards {domain} → {route.Destination}."
            });
        }
        else
        {
            checks.Add(new DiagnosticCheck
            {
                Title = "YARP route missing",
                Severity = DiagnosticSeverity.Critical,
                Description = $"No YARP route found for app {appId} (looked for route-{routeKey}). " +
                              $"Browser requests to the domain will not reach the container.",
                SuggestedFix = "Re-run install, or call IProxyRouteService.RegisterRoute(instanceId, domain, port)."
            });
        }

        // ── 2. Docker container discovery (multi-instance aware) ──────────
        //
        // Container name conventions:
        //   New:    melnevex-{instanceId}-{service}    (multi-instance, e.g. melnevex-abc12345-app)
        //   Legacy: melnevex-{subdomain}-{service}     (pre-multi-instance)
        //   Legacy: melnevex-app-{appId}               (even older)
        //
        // For service classification: any container whose name contains the appId or
        // subdomain is an app container; otherwise it's infrastructure (postgres, redis,
        // minio, nats). Use a known-infra allowlist so we don't accidentally probe an
        // infra container if the app's own primary container is named weirdly.
        string? instanceIdLower = !string.IsNullOrWhiteSpace(instanceId) ? instanceId.ToLowerInvariant() : null;
        // On success this holds the matched containers with a leading '/' removed from their
        // names; the catch below returns, so later code always sees it assigned.
        List<(string Name, string Id, string Status)> matched;
        try
        {
            // Stopped containers are included so the report can tell 'exists but not running'
            // apart from 'missing'.
            var allContainers = await _docker.ListContainersAsync(includeStopped: true);
            // Containers without an id are dropped first, because the later inspect and exec calls
            // need one.
            matched = allContainers
                .Where(c => !string.IsNullOrEmpty(c.Id))
                .Where(c =>
                {
                    // A null name becomes an empty string, so none of the comparisons below sees
                    // null and an empty name matches no rule.
                    var name = c.Name?.TrimStart('/') ?? "";
                    // Multi-instance prefix: melnevex-{instanceId}-*
                    if (instanceIdLower is not null &&
                        (name.Equals($"melnevex-{instanceIdLower}", StringComparison.OrdinalIgnoreCase) ||
                         name.StartsWith($"melnevex-{instanceIdLower}-", StringComparison.OrdinalIgnoreCase)))
                        return true;
                    // Legacy: melnevex-{subdomain} or melnevex-app-{appId}
                    if (name.Equals($"melnevex-{subdomainLower}", StringComparison.OrdinalIgnoreCase)) return true;
                    // The two legacy forms must match the whole name, unlike the instance form,
                    // which also accepts any '-service' suffix.
                    if (name.Equals($"melnevex-app-{appIdLower}", StringComparison.OrdinalIgnoreCase)) return true;
                    // Fuzzy: name ends with -{subdomain} or -{appId}
                    if (name.StartsWith("melnevex-", StringComparison.OrdinalIgnoreCase))
                    {
                        // Any 'melnevex-' name ending in '-' plus the subdomain or appId also
                        // counts, e.g. 'melnevex-old-notes' matches subdomain 'notes'.
                        if (name.EndsWith($"-{subdomainLower}", StringComparison.OrdinalIgnoreCase)) return true;
                        if (name.EndsWith($"-{appIdLower}", StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    return false;
                })
                .Select(c => (Name: c.Name?.TrimStart('/') ?? "", c.Id, c.Status))
                .ToList();
        }
        catch (Exception ex)
        {
            // Every later step depends on the container list, so a listing failure is logged,
            // reported as one critical check, and the report returns at once with only the route
            // check and this one.
            _logger.LogWarning(ex, "[AppDiagnosticService] ListContainersAsync failed for {AppId}", appId);
            checks.Add(new DiagnosticCheck
            {
                Title = "Docker daemon unreachable",
                Severity = DiagnosticSeverity.Critical,
                Description = $"Cannot list containers: {ex.Message}. The Docker socket may be down. " +
                              $"Click 'Apply Fix' to try to start it."
            });
            // This early report carries the same identifying fields as the normal one, so callers
            // can treat both alike.
            return new AppDiagnosticReport { AppId = appId, Domain = domain, Port = port, GeneratedAtUtc = DateTime.UtcNow, Checks = checks };
        }

        // With no matches the method carries on, so the proxied request still runs when a route
        // exists; the direct request and the inside probe are skipped because nothing is running.
        if (matched.Count == 0)
        {
            checks.Add(new DiagnosticCheck
            {
                Title = "No containers found",
                Severity = DiagnosticSeverity.Critical,
                Description = $"{(instanceIdLower is not null ? $"No containers match melnevex-{instanceIdLower}-* (multi-instance). " : "")}" +
                              $"Also tried melnevex-{subdomainLower}* and melnevex-*-{subdomainLower}* " +
                              $"(or legacy: melnevex-app-{appIdLower}). " +
                              $"Full domain: {domain}.",
                SuggestedFix = "Re-run install, or use 'Clean and Redeploy' to wipe state and start fresh."
            });
        }
        else
        {
            // Check if any are running
            var anyRunning = matched.Any(c => c.Status.Contains("Up", StringComparison.OrdinalIgnoreCase));
            // A running container's Docker status text contains 'Up', and every step here uses
            // that case-insensitive substring test to tell running from stopped.
            if (anyRunning)
            {
                // Only the running containers are named, so the description lists exactly those
                // that passed the 'Up' test.
                var running = string.Join(", ", matched.Where(c => c.Status.Contains("Up", StringComparison.OrdinalIgnoreCase)).Select(c => c.Name));
                checks.Add(new DiagnosticCheck
                {
                    Title = "Containers running",
                    Severity = DiagnosticSeverity.Ok,
                    Description = $"Running: {running}."
                });
            }
            else
            {
                // Each container's name and raw status are listed side by side, e.g.
                // 'melnevex-abc12345-app=Exited (1)', so the operator can see why it stopped.
                checks.Add(new DiagnosticCheck
                {
                    Title = "Containers stopped",
                    Severity = DiagnosticSeverity.Critical,
                    Description = $"All {matched.Count} container(s) exist but none are running. " +
                                  $"States: {string.Join(", ", matched.Select(c => $"{c.Name}={c.Status}"))}",
                    SuggestedFix = "Use 'Start container' from the actions menu, or click 'Apply Fix' to recreate them."
                });
            }

            // ── 3. Docker inspect: port mappings of the first running container ──
            var firstRunning = matched.FirstOrDefault(c => c.Status.Contains("Up", StringComparison.OrdinalIgnoreCase));
            // When nothing is running, FirstOrDefault on a value tuple returns a default tuple
            // whose Name and Id are null, and this guard filters that out.
            if (!string.IsNullOrEmpty(firstRunning.Name) && !string.IsNullOrEmpty(firstRunning.Id))
            {
                try
                {
                    var inspect = await _docker.InspectContainerAsync(firstRunning.Id, ct);
                    // A null inspect result and null mappings are both treated as an empty mapping
                    // list.
                    var mappings = inspect?.PortMappings ?? Array.Empty<string>();
                    var hostPortsText = string.Join(", ", mappings);

                    // An empty joined string means there were no mapping entries at all; this
                    // check is only a warning, because the direct request below tests reachability
                    // itself.
                    if (string.IsNullOrEmpty(hostPortsText))
                    {
                        checks.Add(new DiagnosticCheck
                        {
                            Title = "Container has no published ports",
                            Severity = DiagnosticSeverity.Warning,
                            Description = $"Container {firstRunning.Name} does not publish any ports. " +
                                          $"YARP is forwarding to port {port}, but the container has no host port mapping. " +
                                          $"This is the most common cause of 502 errors.",
                            SuggestedFix = $"Check the compose.yaml's `ports:` section. The app service must publish its port, e.g. `8080:8080`."
                        });
                    }
                    else
                    {
                        // Each mapping is split on ':' and its first field is kept only if it
                        // parses as an integer, e.g. '8082:8080' gives '8082'.
                        var hostPorts = mappings
                            .Select(m => m.Split(':')[0])
                            .Where(hp => int.TryParse(hp, out _))
                            .ToList();
                        // Ports are compared as text, so port 8082 matches the string '8082'.
                        var hasMatchingPort = hostPorts.Contains(port.ToString());

                        // Both outcomes record the raw mapping text, so the operator can see the
                        // actual ports even when the expected one is missing.
                        checks.Add(new DiagnosticCheck
                        {
                            Title = "Container port mappings",
                            Severity = hasMatchingPort ? DiagnosticSeverity.Ok : DiagnosticSeverity.Warning,
                            Description = $"{firstRunning.Name}: {hostPortsText}. " +
                                          (hasMatchingPort
                                              ? $"Port {port} is published."
                                              : $"WARNING: YARP forwards to port {port} but the container does not publish it. " +
                                                $"This will cause a 502 Bad Gateway.")
                        });
                    }
                }
                catch (Exception ex)
                {
                    // An inspect failure is logged at debug level only and adds no check, so the
                    // report simply has no port-mapping entry.
                    _logger.LogDebug(ex, "[diagnostic] docker inspect failed for {Name}", firstRunning.Name);
                }
            }
        }

        // ── 4. HTTP probe ──────────────────────────────────────────────
        if (matched.Any(c => c.Status.Contains("Up", StringComparison.OrdinalIgnoreCase)))
        {
            // The direct request targets the proxy's port on this host's localhost, and it runs
            // only when at least one matched container is running.
            var directCheck = await TestDirectHttpAsync($"http://localhost:{port}/", ct);
            checks.Add(directCheck);
        }

        // The proxied request is sent only when step 1 found a route; otherwise the route-missing
        // check already explains the failure.
        if (route is not null)
        {
            // The proxied request uses https and the bare domain, so it reaches whatever that name
            // resolves to from this host.
            var yarpCheck = await TestYarpAsync($"https://{domain}/", ct);
            checks.Add(yarpCheck);
        }

        // Find the APP container (not postgres/redis/minio/nats).
        // Known services: postgres, redis|cache|valkey|keydb, minio|s3, nats|mq|messagequeue|kafka, rabbitmq, mysql|mariadb, mongo
        var knownInfra = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "postgres", "postgresql", "db", "database",
            "redis", "cache", "valkey", "keydb",
            "minio", "s3", "storage",
            "nats", "mq", "messagequeue", "kafka", "rabbitmq",
            "mysql", "mariadb", "mongo", "mongodb",
            "elasticsearch"
        };

        // Only running containers are candidates, because the inside probe runs commands in the
        // container with exec.
        var appCandidates = matched.Where(c => c.Status.Contains("Up", StringComparison.OrdinalIgnoreCase)).ToList();
        string? containerId = null;
        string? containerName = null;
        // The container is picked in this order: the first name containing the appId, then a name
        // ending in '-app', then the first name containing no infra word, then the only candidate
        // if there is exactly one. E.g. with appId 'notes', 'melnevex-abc12345-postgres' and
        // 'melnevex-abc12345-web' fail the first two rules, and '-web' is picked because it contains
        // no infra word.
        var main = appCandidates.FirstOrDefault(c => c.Name.Contains(appIdLower, StringComparison.OrdinalIgnoreCase));
        // A default tuple has a null Name, which is how each rule detects that its search found
        // nothing.
        if (main.Name is not null)
        {
            containerName = main.Name;
            containerId = main.Id;
        }
        else
        {
            // Fall back to -app suffix used by both new and legacy compose templates.
            var appSuffix = appCandidates.FirstOrDefault(c => c.Name.EndsWith("-app", StringComparison.OrdinalIgnoreCase));
            if (appSuffix.Name is not null)
            {
                containerName = appSuffix.Name;
                containerId = appSuffix.Id;
            }
            else
            {
                // Infra words are matched as substrings anywhere in the full name, so a short word
                // such as 'db' or 'mq' also excludes a name whose instance-id part happens to
                // contain those letters.
                var nonInfra = appCandidates.FirstOrDefault(c =>
                    !knownInfra.Any(inf => c.Name.Contains(inf, StringComparison.OrdinalIgnoreCase)));
                if (nonInfra.Name is not null)
                {
                    containerName = nonInfra.Name;
                    containerId = nonInfra.Id;
                }
                else if (appCandidates.Count == 1)
                {
                    // Single container — only one option
                    containerName = appCandidates[0].Name;
                    // This last rule can pick a container whose name contains an infra word,
                    // because it is the only running candidate.
                    containerId = appCandidates[0].Id;
                }
            }
        }

        // ── 5. Inside-container probe ─────────────────────────────────
        if (!string.IsNullOrEmpty(containerId))
        {
            // The inside probe's checks come after the HTTP checks and may add several entries,
            // all tied to this one container.
            var detailed = await ProbeInsideContainerAsync(containerId, containerName ?? "", port, ct);
            checks.AddRange(detailed);
        }
        else if (appCandidates.Count > 0)
        {
            // We couldn't pick the right container. Tell the operator.
            checks.Add(new DiagnosticCheck
            {
                Title = "Cannot identify main app container",
                Severity = DiagnosticSeverity.Warning,
                Description = $"Found {appCandidates.Count} running container(s) for this instance " +
                              $"({string.Join(", ", appCandidates.Select(c => c.Name))}), but none could be " +
                              "confidently identified as the main app container. Skipping inside-container " +
                              "probe. All matching containers appear to be infra sidecars (postgres/redis/minio/nats).",
                SuggestedFix = "Check the compose.yaml — the main app service should have a name that " +
                               "matches the appId or is not in the known infra list."
            });
        }

        // GeneratedAtUtc is stamped after all probes have finished, so it marks the end of the
        // run.
        return new AppDiagnosticReport
        {
            AppId = appId,
            Domain = domain,
            Port = port,
            GeneratedAtUtc = DateTime.UtcNow,
            Checks = checks
        };
    }

    /// <summary>
    /// Tests whether the app responds on its expected port from the host.
    /// </summary>
    private async Task<DiagnosticCheck> TestDirectHttpAsync(string url, CancellationToken ct)
    {
        try
        {
            // A fresh client with a 5-second timeout is disposed after each call. When the timeout
            // elapses, HttpClient raises TaskCanceledException, which the timeout branch below
            // catches; cancelling ct also lands there.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var response = await http.GetAsync(url, ct);
            // Any 2xx status counts as Ok.
            if (response.IsSuccessStatusCode)
            {
                return new DiagnosticCheck
                {
                    Title = "App responds on direct connection",
                    Severity = DiagnosticSeverity.Ok,
                    Description = $"http://localhost:{url.Split(':').Last().TrimEnd('/')} returned {(int)response.StatusCode} {response.ReasonPhrase}."
                };
            }
            // Any non-2xx status means something answered on the port, so it is a warning rather
            // than critical.
            return new DiagnosticCheck
            {
                Title = "App returned non-success on direct connection",
                Severity = DiagnosticSeverity.Warning,
                Description = $"http://localhost:{url.Split(':').Last().TrimEnd('/')} returned {(int)response.StatusCode} {response.ReasonPhrase}. " +
                              $"The container is reachable but the app may have an error.",
                SuggestedFix = "Check container logs to see what the app reported."
            };
        }
        catch (HttpRequestException ex) when (ex.Message.Contains("refused", StringComparison.OrdinalIgnoreCase))
        {
            // Only exceptions whose message contains 'refused' reach this branch; other
            // HttpRequestExceptions fall to the generic catch and become warnings.
            return new DiagnosticCheck
            {
                Title = "Direct connection refused",
                Severity = DiagnosticSeverity.Critical,
                Description = $"Nothing is listening on the expected port. {ex.Message}",
                SuggestedFix = "Use the inside-container probe below to find the actual listening port and bind address."
            };
        }
        catch (TaskCanceledException)
        {
            // This branch is the only one that reports a time limit; its text assumes the 5-second
            // client timeout set above.
            return new DiagnosticCheck
            {
                Title = "Direct connection timed out",
                Severity = DiagnosticSeverity.Critical,
                Description = "The app is not responding within 5 seconds."
            };
        }
        catch (Exception ex)
        {
            // The exception type name is kept in the description, so unlike failures stay
            // distinguishable in the report.
            return new DiagnosticCheck
            {
                Title = "Direct connection failed",
                Severity = DiagnosticSeverity.Warning,
                Description = $"{ex.GetType().Name}: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Tests whether YARP returns a 502 for the domain.
    /// </summary>
    private async Task<DiagnosticCheck> TestYarpAsync(string url, CancellationToken ct)
    {
        try
        {
            // Certificate validation is turned off for this request, so a self-signed or
            // mismatched certificate still yields a status code that can be classified.
            using var http = new HttpClient(new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, _, _, _) => true
            })
            { Timeout = TimeSpan.FromSeconds(5) };

            var response = await http.GetAsync(url, ct);

            // 502 is tested first because it is the symptom being diagnosed: the proxy answered,
            // but it could not get a reply from the backend.
            if (response.StatusCode == System.Net.HttpStatusCode.BadGateway)
            {
                return new DiagnosticCheck
                {
                    Title = "YARP returns 502 Bad Gateway",
                    Severity = DiagnosticSeverity.Critical,
                    Description = "YARP is up but cannot reach the backend app. " +
                                  "The issue is between the proxy and the container.",
                    SuggestedFix = "Check the 'App responds on direct connection' result above — if it also failed, the app is the problem, not the proxy."
                };
            }

            // Any 2xx through the proxy counts as working, whatever the direct request reported.
            if (response.IsSuccessStatusCode)
            {
                return new DiagnosticCheck
                {
                    Title = "YARP proxy is working",
                    Severity = DiagnosticSeverity.Ok,
                    Description = $"https://{url.Split('/')[2]} returned {(int)response.StatusCode} {response.ReasonPhrase}."
                };
            }

            // Any other status, such as 404 or 503, is a warning and has no suggested fix.
            return new DiagnosticCheck
            {
                Title = "YARP returned unexpected status",
                Severity = DiagnosticSeverity.Warning,
                Description = $"https://{url.Split('/')[2]} returned {(int)response.StatusCode} {response.ReasonPhrase}."
            };
        }
        catch (Exception ex)
        {
            // Any exception here, timeout and cancellation included, is critical, because the
            // proxy itself could not be reached.
            return new DiagnosticCheck
            {
                Title = "YARP proxy unreachable",
                Severity = DiagnosticSeverity.Critical,
                Description = $"{ex.GetType().Name}: {ex.Message}",
                SuggestedFix = "Check that MelneVex server is running on port 443 and DNS resolves correctly."
            };
        }
    }

    /// <summary>
    /// Probes inside the container: uses ss/netstat to find listening ports,
    /// then curls from inside the container to avoid bind-host issues.
    /// </summary>
    private async Task<List<DiagnosticCheck>> ProbeInsideContainerAsync(
        string containerId,
        string containerName,
        int expectedPort,
        CancellationToken ct)
    {
        // Steps A to C append to this list in order; an exception at any point keeps the checks
        // added so far and adds one warning.
        var checks = new List<DiagnosticCheck>();

        try
        {
            // ── Step A: what's actually listening inside the container? ────
            // `ss -tln` is available on most Linux images (iproute2). If missing
            // (some minimal images), fall back to netstat.
            var listenOutput = await _docker.ExecAsync(
                containerId,
                "if command -v ss >/dev/null 2>&1; then " +
                "ss -tln 2>/dev/null | grep -i LISTEN | head -20; " +
                "elif command -v netstat >/dev/null 2>&1; then " +
                "netstat -tln 2>/dev/null | grep -i LISTEN | head -20; " +
                "else echo 'no ss/netstat'; fi",
                ct);

            // The shell script prints up to 20 LISTEN lines from ss, else from netstat, else the
            // marker 'no ss/netstat'; the output is split into non-empty lines here.
            var listenLines = listenOutput
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);

            // The first LISTEN line is the most-likely app port.
            int actualListenPort = 0;
            // actualBind stays empty unless a port is parsed, and only its 'loopback' label
            // triggers the warning at the end.
            string actualBind = "";
            // Every LISTEN line is collected, even past the first parsed port, so the raw text can
            // appear in the checks.
            var listeningPorts = new List<string>();
            foreach (var raw in listenLines)
            {
                var line = raw.TrimEnd();
                // The marker line is skipped so it never counts as a socket.
                if (string.IsNullOrWhiteSpace(line) || line.Contains("no ss/netstat", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!line.Contains("LISTEN", StringComparison.OrdinalIgnoreCase)) continue;
                listeningPorts.Add(line);
                var portMatch = System.Text.RegularExpressions.Regex.Match(line, @":(\d+)\s");
                if (portMatch.Success && int.TryParse(portMatch.Groups[1].Value, out var p))
                {
                    // Only the first port above 1 is kept; the address text on that same line sets
                    // the bind label.
                    if (p > 1 && actualListenPort == 0)
                    {
                        actualListenPort = p;
                        if (line.Contains("0.0.0.0:") || line.Contains("[::]:")) actualBind = "0.0.0.0 (all interfaces)";
                        else if (line.Contains("127.0.0.1:") || line.Contains("[::1]:")) actualBind = "127.0.0.1 (loopback only)";
                        else actualBind = "specific interface";
                    }
                }
            }

            // This branch always returns, so Steps B and C run only when a port was parsed.
            if (actualListenPort == 0)
            {
                // No ss/netstat output OR nothing LISTEN detected. Fall back to a
                // raw curl probe across the expected and mapped ports. This works even when
                // the container image has no ss/netstat installed.
                var isPrimary = listenLines.Any(l => !l.Contains("no ss/netstat", StringComparison.OrdinalIgnoreCase));
                if (!isPrimary)
                {
                    // The info check is added only when there is at least one output line and
                    // every line is the 'no ss/netstat' marker.
                    if (listenLines.Any(l => l.Contains("no ss/netstat", StringComparison.OrdinalIgnoreCase)))
                    {
                        checks.Add(new DiagnosticCheck
                        {
                            Title = "ss/netstat not installed in container",
                            Severity = DiagnosticSeverity.Info,
                            Description = "The container image does not ship ss (iproute2) or netstat (net-tools). " +
                                          "Falling back to a direct port probe."
                        });
                    }
                }

                // The expected port is always probed first, and container-side ports from the
                // mappings follow without duplicates.
                var portsToProbe = new List<int>();
                portsToProbe.Add(expectedPort);

                // Also probe the compose port mapping ports from the container inspect
                try
                {
                    // Inspect failures are swallowed by the empty catch, which leaves only the
                    // expected port to probe.
                    var inspect = await _docker.InspectContainerAsync(containerId, ct);
                    foreach (var mapping in inspect?.PortMappings ?? Array.Empty<string>())
                    {
                        // "8082:8080" → host=8082, container=8080
                        var parts = mapping.Split(':');
                        if (parts.Length >= 2)
                        {
                            // The second ':' field, with any '/protocol' suffix removed, is taken
                            // as the container port, e.g. '8082:8080/tcp' gives 8080; entries
                            // without a ':' are skipped.
                            var hp = parts[1].Split('/')[0]; // handle "8080/tcp"
                            if (int.TryParse(hp, out var cp) && cp > 0 && !portsToProbe.Contains(cp))
                                portsToProbe.Add(cp);
                        }
                    }
                }
                catch { }

                // bestProbeHit ends up holding the detail from the last port tried, and that text
                // goes into the failure description.
                string? bestProbeHit = null;
                bool foundAnyListener = false;
                foreach (var p in portsToProbe)
                {
                    // Ports are probed in list order, and the loop stops at the first one that
                    // answers.
                    var (ok, msg) = await ProbePortWithCurlAsync(containerId, p, ct);
                    bestProbeHit = msg;
                    if (ok)
                    {
                        foundAnyListener = true;
                        checks.Add(new DiagnosticCheck
                        {
                            Title = $"App listening on port {p} inside container",
                            Severity = DiagnosticSeverity.Info,
                            Description = $"curl 127.0.0.1:{p} from inside returned {msg}."
                        });
                        // Breaking here means at most one listening-port check is added, even if
                        // more ports would answer.
                        break;
                    }
                }

                if (!foundAnyListener)
                {
                    // The critical check lists every probed port and the raw LISTEN lines, which
                    // are shown as '(none)' when ss/netstat printed none.
                    checks.Add(new DiagnosticCheck
                    {
                        Title = "No listening port inside container",
                        Severity = DiagnosticSeverity.Critical,
                        Description = $"ss/netstat found no LISTEN sockets and curl 127.0.0.1:{string.Join(", ", portsToProbe)} " +
                                      $"did not respond ({(string.IsNullOrEmpty(bestProbeHit) ? "no output" : bestProbeHit)}). " +
                                      $"Raw ss output: {string.Join(" | ", listeningPorts.DefaultIfEmpty("(none)"))}",
                        SuggestedFix = "Click 'View Logs' to see why the app isn't starting."
                    });
                }
                return checks;
            }

            // ss/netstat found a port. Always trust it — it's the actual truth about what's listening.
            checks.Add(new DiagnosticCheck
            {
                Title = $"App listening on port {actualListenPort} inside container",
                Severity = DiagnosticSeverity.Info,
                Description = $"Bind: {actualBind}. Raw: {string.Join(" | ", listeningPorts)}"
            });

            // ── Step B: curl from INSIDE the container (loopback is special) ─
            // Connecting to 127.0.0.1:{actualListenPort} from inside the container's
            // own netns.
            var curlOutput = await _docker.ExecAsync(
                containerId,
                $"if command -v curl >/dev/null 2>&1; then " +
                $"curl -s -o /dev/null -w 'HTTP_CODE:%{{http_code}}' --max-time 3 http://127.0.0.1:{actualListenPort} 2>&1; " +
                $"else echo 'curl not available'; fi",
                ct);

            // The command prints 'HTTP_CODE:' plus curl's status code, or the fallback text if
            // curl is not installed. Output starting with a 2xx or 3xx code counts as responding,
            // e.g. 'HTTP_CODE:302' passes.
            var codeMatch = curlOutput.Trim();
            if (codeMatch.StartsWith("HTTP_CODE:2") || codeMatch.StartsWith("HTTP_CODE:3"))
            {
                checks.Add(new DiagnosticCheck
                {
                    Title = "App responds on its actual port",
                    Severity = DiagnosticSeverity.Ok,
                    Description = $"curl 127.0.0.1:{actualListenPort} from inside returned {codeMatch}."
                });
            }
            else if (curlOutput.Contains("curl not available"))
            {
                // Any output containing the fallback text lands here as info, not as a failure.
                checks.Add(new DiagnosticCheck
                {
                    Title = "curl not available inside container",
                    Severity = DiagnosticSeverity.Info,
                    Description = "Cannot verify HTTP from inside. Check 'View Logs' for the app's own startup messages."
                });
            }
            else
            {
                // All remaining output is critical and is quoted unchanged, so the operator sees
                // curl's own result.
                checks.Add(new DiagnosticCheck
                {
                    Title = "App is listening but not responding to HTTP",
                    Severity = DiagnosticSeverity.Critical,
                    Description = $"curl 127.0.0.1:{actualListenPort} from inside returned: {codeMatch}",
                    SuggestedFix = "The app process is alive but not speaking HTTP on the expected port. Check container logs for errors."
                });
            }

            // ── Step C: mismatch check — does the app port match compose ports? ─
            var expectedContainerPort = expectedPort;
            try
            {
                var mapInspect = await _docker.InspectContainerAsync(containerId, ct);
                foreach (var mapEntry in mapInspect?.PortMappings ?? Array.Empty<string>())
                {
                    var mapParts = mapEntry.Split(':');
                    if (mapParts.Length >= 2 && mapParts[0] == expectedPort.ToString() &&
                        int.TryParse(mapParts[1].Split('/')[0], out var mappedPort) && mappedPort > 0)
                    {
                        expectedContainerPort = mappedPort;
                        break;
                    }
                }
            }
            catch { }
            if (actualListenPort != expectedContainerPort)
            {
                // Any difference between the parsed port and the container port that expectedPort
                // maps to is critical; the suggested mapping keeps expectedPort on the left and
                // puts the parsed port on the right, e.g. 3000 against 8082 suggests '8082:3000'.
                checks.Add(new DiagnosticCheck
                {
                    Title = $"PORT MISMATCH: app listens on {actualListenPort}, compose maps to {expectedPort}",
                    Severity = DiagnosticSeverity.Critical,
                    Description = $"The app inside the container is bound to port {actualListenPort}, but the compose port mapping is " +
                                  $"`{expectedPort}:{expectedContainerPort}` (or similar). YARP will try to connect to the wrong port inside the container " +
                                  $"and get refused/reset.",
                    SuggestedFix = $"Update the compose file's port mapping from `{expectedPort}:{expectedContainerPort}` to `{expectedPort}:{actualListenPort}` " +
                                   $"and reinstall."
                });
            }

            // Bind-address warning: 127.0.0.1 loopback inside container is a subtle trap
            if (actualBind.Contains("loopback"))
            {
                // Added only when the first parsed LISTEN line had a loopback address; it can
                // appear alongside the mismatch check.
                checks.Add(new DiagnosticCheck
                {
                    Title = "App binds to 127.0.0.1 only",
                    Severity = DiagnosticSeverity.Warning,
                    Description = "The app inside the container is bound to 127.0.0.1. This usually works via podman's port mapping " +
                                  "(it rewrites the source) but can fail in some configurations. Safer: bind to 0.0.0.0.",
                    SuggestedFix = "Set ASPNETCORE_URLS=http://+:8080 (for .NET) or HOST=0.0.0.0 (for many frameworks) in the compose environment."
                });
            }
        }
        catch (Exception ex)
        {
            // Exceptions from exec or parsing end the remaining steps at this point and are
            // reported as a warning rather than critical.
            checks.Add(new DiagnosticCheck
            {
                Title = "Inside-container probe failed",
                Severity = DiagnosticSeverity.Warning,
                Description = $"{ex.GetType().Name}: {ex.Message}"
            });
        }

        // Only a parsed listen port leads here; the fallback branch returns earlier with its own
        // list.
        return checks;
    }

    /// <summary>
    /// Run a quick curl from inside the container to see if the app responds on the given port.
    /// Returns (ok, detail). ok = useful HTTP response (2xx/3xx) or a successful wget.
    /// </summary>
    private async Task<(bool ok, string detail)> ProbePortWithCurlAsync(
        string containerId, int port, CancellationToken ct)
    {
        // Try curl first, then wget. If neither is installed, return (false, "no curl/wget inside container").
        var output = await _docker.ExecAsync(
            containerId,
            $"curl -s -o /dev/null -w 'HTTP_CODE:%{{http_code}}' --max-time 3 http://127.0.0.1:{port} 2>&1 || " +
            $"wget -q -O /dev/null --timeout=3 http://127.0.0.1:{port} 2>&1 && echo 'WGET_OK' || " +
            $"echo 'no curl/wget'",
            ct);

        // Whitespace and newlines from exec are trimmed, so the prefix tests below see the first
        // printed characters.
        var trimmed = output.Trim();

        // 'WGET_OK' anywhere in the output counts as success and is tested before the curl status
        // prefix.
        if (trimmed.Contains("WGET_OK"))
            return (true, trimmed);
        // curl succeeded: HTTP_CODE:2xx/3xx
        if (trimmed.StartsWith("HTTP_CODE:2", StringComparison.Ordinal) ||
            trimmed.StartsWith("HTTP_CODE:3", StringComparison.Ordinal))
            return (true, trimmed);
        // The fallback marker is replaced with a fixed detail string.
        if (trimmed.Contains("no curl/wget"))
            return (false, "no curl/wget inside container");
        // Any other output is returned unchanged with ok false, so the caller can quote the raw
        // text.
        return (false, trimmed);
    }

    /// <summary>
    /// Returns the text before the first dot, e.g. 'notes.example.com.' gives 'notes'.
    /// </summary>
    public static string? ExtractSubdomain(string? domain)
    {
        if (string.IsNullOrWhiteSpace(domain)) return null;
        // Surrounding spaces and one trailing dot are removed first, so a fully qualified name
        // with a final dot splits like a plain one.
        var trimmed = domain.Trim().TrimEnd('.');
        if (string.IsNullOrEmpty(trimmed)) return null;
        var firstDot = trimmed.IndexOf('.');
        if (firstDot < 0) return null; // no subdomain
        var sub = trimmed[..firstDot];
        // A leading dot, as in '.example.com', leaves an empty label, which gives null like a
        // dotless or blank input.
        return string.IsNullOrWhiteSpace(sub) ? null : sub;
    }
}
