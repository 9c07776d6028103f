/*
 * Builds a live status snapshot of six supporting components and starts the ones it can.
 * GetStackStatusAsync runs six independent probes at once, each wrapped by SafeCheckAsync so a
 * failing probe becomes a not-running entry instead of failing the whole call. HealthCheckAsync
 * reduces that snapshot to one boolean per component. StartStackAsync runs the network step, then
 * the CA step, then PostgreSQL, recording each outcome in a dictionary and an error list rather
 * than throwing. The registry value is read from configuration under Infrastructure:Registry with
 * a docker.io fallback, and it is written to a JSON file in the data directory.
 */
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Npgsql;
using NATS.Client.Core;
using MediatR;
using StackExchange.Redis;

namespace MelneVex.Platform.Services.Services;

public class InfrastructureStackService : IInfrastructureStackService
{
    private readonly ILogger<InfrastructureStackService> _logger;
    /// <summary>
    /// Only the first instance it returns is used for the Redis status.
    /// </summary>
    private readonly IRedisService _redisService;
    /// <summary>
    /// Only the count of its records is reported.
    /// </summary>
    private readonly DnsResponderService _dnsResponder;
    private readonly SharedNetworkService _networkService;
    private readonly LocalCaService _caService;
    private readonly IDockerRuntimeService _docker;
    /// <summary>
    /// Supplies the Infrastructure:Registry and MelneVex:DataDir keys.
    /// </summary>
    private readonly IConfiguration _config;

    public InfrastructureStackService(
        ILogger<InfrastructureStackService> logger,
        IRedisService redisService,
        DnsResponderService dnsResponder,
        SharedNetworkService networkService,
        LocalCaService caService,
        IDockerRuntimeService docker,
        IConfiguration config)
    {
        _logger = logger;
        _redisService = redisService;
        _dnsResponder = dnsResponder;
        _networkService = networkService;
        _caService = caService;
        _docker = docker;
        _config = config;
    }

    /// <summary>
    /// Check status of all infrastructure components in parallel.
    /// </summary>
    public async Task<InfrastructureStackStatus> GetStackStatusAsync()
    {
        // Times the whole concurrent batch of probes, and the result is logged only at debug
        // level.
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // Calling SafeCheckAsync starts each probe right away, so all six are already running
        // before Task.WhenAll awaits them.
        var postgresTask = SafeCheckAsync("PostgreSQL", async () =>
        {
            var r = await BashExecutor.RunAsync("pg_isready -h 127.0.0.1 -p 5432 2>&1");
            // Redirecting stderr with 2>&1 puts error text in the captured output, and that text
            // lacks this phrase, so any not-ready result (refused, no response, command missing)
            // gives false.
            var isRunning = r.Contains("accepting connections");
            var version = "";
            var endpoint = "";
            if (isRunning)
            {
                // Queried only when the server is ready; -t drops headers so the output is just
                // the version row, and Trim removes its padding. If psql fails, its error text,
                // merged by 2>&1, becomes the Version.
                var v = await BashExecutor.RunAsync("psql -h 127.0.0.1 -U melnevex -d melnevex -c \"SELECT version()\" -t 2>&1");
                version = v.Trim();
                // Endpoint stays empty when the server is not accepting connections.
                endpoint = "127.0.0.1:5432";
            }
            return new InfrastructureComponentStatus
            {
                Name = "PostgreSQL",
                IsRunning = isRunning,
                Version = version,
                Endpoint = endpoint,
                LastChecked = DateTime.UtcNow
            };
        });
        var redisTask = SafeCheckAsync("Redis", async () =>
        {
            var instances = await _redisService.GetInstancesAsync();
            // An empty instance list gives null here, which yields not running with an empty
            // version and endpoint, with no exception.
            var redis = instances.FirstOrDefault();
            return new InfrastructureComponentStatus
            {
                Name = "Redis",
                IsRunning = redis?.IsConnected ?? false,
                Version = redis?.Version ?? "",
                Endpoint = redis != null ? $"{redis.Host}:{redis.Port}" : "",
                LastChecked = DateTime.UtcNow
            };
        });
        // IsRunning is fixed to true, so only the Records count changes. If GetRecords throws, the
        // exception is raised inside SafeCheckAsync's try block and still becomes a not-running
        // entry.
        var dnsTask = SafeCheckAsync("DNS Responder", () =>
        {
            // DNS responder is reported as always running
            var records = _dnsResponder.GetRecords();
            return Task.FromResult(new InfrastructureComponentStatus
            {
                Name = "DNS Responder",
                IsRunning = true,
                Endpoint = "0.0.0.0:53",
                Details = new Dictionary<string, string> { ["Records"] = records.Count.ToString() },
                LastChecked = DateTime.UtcNow
            });
        });
        // Every field is constant, so this entry is running unless the lambda itself throws.
        var proxyTask = SafeCheckAsync("YARP Proxy", () =>
        {
            // YARP is always running in-process (static service)
            return Task.FromResult(new InfrastructureComponentStatus
            {
                Name = "YARP Proxy",
                IsRunning = true,
                Version = "In-Process",
                Endpoint = "http://0.0.0.0:5000",
                LastChecked = DateTime.UtcNow
            });
        });
        var caTask = SafeCheckAsync("Local CA", () =>
        {
            // Running mirrors IsInitialized, and the endpoint is a fixed path string, not one read
            // from the CA service.
            var caInfo = _caService.GetCaInfo();
            return Task.FromResult(new InfrastructureComponentStatus
            {
                Name = "Local CA",
                IsRunning = caInfo.IsInitialized,
                Endpoint = "/data/certs/ca",
                LastChecked = DateTime.UtcNow
            });
        });
        var networkTask = SafeCheckAsync("Shared Network", async () =>
        {
            // Reported as running whenever the listing succeeds; a thrown error becomes not
            // running through SafeCheckAsync.
            var containers = await _networkService.ListSharedNetworkContainersAsync();
            return new InfrastructureComponentStatus
            {
                Name = "Shared Network",
                IsRunning = true,
                Endpoint = "melnevex_private_lan",
                Details = new Dictionary<string, string> { ["Containers"] = containers.Count.ToString() },
                LastChecked = DateTime.UtcNow
            };
        });

        // Run all checks in parallel
        var results = await Task.WhenAll(postgresTask, redisTask, dnsTask, proxyTask, caTask, networkTask);

        // Task.WhenAll cannot fault here because every probe catches its own exceptions.
        sw.Stop();
        _logger.LogDebug("Stack status check completed in {Ms}ms", sw.ElapsedMilliseconds);

        // Indexes follow the argument order given to Task.WhenAll, so reordering those tasks would
        // misassign these properties.
        return new InfrastructureStackStatus
        {
            Postgres = results[0],
            Redis = results[1],
            Dns = results[2],
            Proxy = results[3],
            Ca = results[4],
            Network = results[5]
        };
    }

    /// <summary>
    /// Start the infrastructure stack in order:
    /// 1. Network → 2. CA → 3. PostgreSQL → 4. DNS + YARP
    /// </summary>
    public async Task<InfrastructureStackStartResult> StartStackAsync(InfrastructureStackOptions? options = null)
    {
        // A null options argument means every component flag takes its default.
        options ??= new InfrastructureStackOptions();
        var results = new Dictionary<string, bool>();
        var errors = new List<string>();
        // Same fallback as GetRegistryMirror, but here the value is only logged.
        var registry = _config["Infrastructure:Registry"] ?? "docker.io";
        _logger.LogInformation("Starting infrastructure stack (registry: {Registry})...", registry);

        // 1. Network
        try { await _networkService.EnsureSharedNetworkAsync(); results["Network"] = true; }
        catch (Exception ex) { _logger.LogError(ex, "Failed to create shared network"); results["Network"] = false; errors.Add($"Network: {ex.Message}"); }

        // 2. CA
        try { await _caService.InitializeAsync(force: false); results["CA"] = true; }
        catch (Exception ex) { _logger.LogError(ex, "Failed to initialize CA"); results["CA"] = false; errors.Add($"CA: {ex.Message}"); }

        // 3. PostgreSQL — host-native, managed by the host OS via systemd
        var parallelTasks = new List<Task>();
        // A failed Network or CA step still lets this step run. This is the only task in the list,
        // and it is awaited before results and errors are read, so nothing else writes them at the
        // same time.
        if (options.StartPostgres)
        parallelTasks.Add(Task.Run(async () =>
            {
                try
                {
                    // Check if PostgreSQL is already running on the host
                    var check = await BashExecutor.RunAsync("pg_isready -h 127.0.0.1 -p 5432 2>&1");
                    // If the server is already ready, systemctl is skipped entirely, including the
                    // enable step.
                    if (check.Contains("accepting connections"))
                    {
                        _logger.LogInformation("[Infra] PostgreSQL already running (host-native)");
                        results["PostgreSQL"] = true;
                        return;
                    }

                    // Try to start via systemctl
                    var result = await BashExecutor.RunAsync("systemctl start postgresql 2>&1");
                    // Fixed two-second wait before the recheck, so a server that takes longer to
                    // start counts as not started.
                    await Task.Delay(2000);

                    // Check again
                    check = await BashExecutor.RunAsync("pg_isready -h 127.0.0.1 -p 5432 2>&1");
                    // Auto-start is enabled only after the server is confirmed ready.
                    if (check.Contains("accepting connections"))
                    {
                        // Enable auto-start
                        await BashExecutor.RunAsync("systemctl enable postgresql 2>&1");
                        _logger.LogInformation("[Infra] PostgreSQL started (host-native systemd)");
                        results["PostgreSQL"] = true;
                    }
                    else
                    {
                        // Any not-ready outcome after the wait is reported with this install
                        // message.
                        _logger.LogWarning("[Infra] PostgreSQL not installed. Use Setup Wizard to install.");
                        results["PostgreSQL"] = false;
                        errors.Add("PostgreSQL: Not installed. Go to Setup → Install Database.");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to start PostgreSQL");
                    results["PostgreSQL"] = false;
                    errors.Add($"PostgreSQL: {ex.Message}");
                }
            }));

        // Wait for parallel tasks (PostgreSQL)
        await Task.WhenAll(parallelTasks);

        // 4. Services (always static — DNS + YARP)
        results["DNS"] = options.StartDns;
        // DNS and Proxy only copy the option flags with no start action, so they count toward the
        // Running total but never add errors.
        results["Proxy"] = options.StartProxy;

        // Success depends only on the error list. For example, if Network fails while CA,
        // PostgreSQL, DNS and Proxy succeed, the log shows PARTIAL with 4/5. If StartDns is false
        // with no errors, the log shows SUCCESS with 4/5. If StartPostgres is false, no PostgreSQL
        // key is added, so the total is 4.
        var success = errors.Count == 0;
        _logger.LogInformation("Infrastructure stack start: {Result} ({Running}/{Total} components)",
            success ? "SUCCESS" : "PARTIAL", results.Count(r => r.Value), results.Count);

        return new InfrastructureStackStartResult
        {
            Success = success,
            ComponentResults = results,
            Error = errors.Count > 0 ? string.Join("; ", errors) : null
        };
    }

    /// <summary>
    /// Stop the infrastructure stack (only logs the request).
    /// </summary>
    public async Task StopStackAsync()
    {
        // No component is stopped; the method logs and completes.
        _logger.LogInformation("Stopping infrastructure stack...");
        await Task.CompletedTask;
    }

    /// <summary>
    /// Overall health check of all infrastructure components.
    /// </summary>
    public async Task<InfrastructureStackHealth> HealthCheckAsync()
    {
        // Runs the full live probe each time, so it costs as much as GetStackStatusAsync.
        var status = await GetStackStatusAsync();

        var components = new List<InfrastructureComponentHealth>
        {
            new() { Name = "PostgreSQL", Healthy = status.Postgres.IsRunning },
            new() { Name = "Redis", Healthy = status.Redis.IsRunning },
            new() { Name = "DNS Responder", Healthy = status.Dns.IsRunning },
            new() { Name = "YARP Proxy", Healthy = status.Proxy.IsRunning },
            new() { Name = "Local CA", Healthy = status.Ca.IsRunning },
            new() { Name = "Shared Network", Healthy = status.Network.IsRunning },
        };

        // One false entry among the six makes the whole stack unhealthy.
        return new InfrastructureStackHealth
        {
            Healthy = components.All(c => c.Healthy),
            Components = components
        };
    }

    // ==================== Helpers ====================

    private async Task<InfrastructureComponentStatus> SafeCheckAsync(string name, Func<Task<InfrastructureComponentStatus>> check)
    {
        // The check is awaited inside the try block, so faults from asynchronous probes are caught
        // as well as synchronous throws.
        try { return await check(); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Health check failed for {Name}", name);
            // Version and Endpoint keep their defaults, and the exception message goes into Error.
            return new InfrastructureComponentStatus { Name = name, IsRunning = false, Error = ex.Message, LastChecked = DateTime.UtcNow };
        }
    }


    // ==================== Registry Mirror ====================

    /// <summary>
    /// Get the current registry mirror URL from configuration (Infrastructure:Registry), or the default.
    /// </summary>
    public string GetRegistryMirror()
    {
        var fromConfig = _config["Infrastructure:Registry"];
        // The ?? operator replaces only null, so an empty string in configuration is returned as
        // it is.
        return fromConfig ?? "docker.io";
    }

    /// <summary>
    /// Set the registry mirror URL.
    /// Saves to config file so it persists across restarts.
    /// </summary>
    public async Task SetRegistryMirrorAsync(string registry)
    {
        // Null, empty or whitespace input is stored as docker.io.
        if (string.IsNullOrWhiteSpace(registry))
            registry = "docker.io";
        // Save to config file in the data directory (default /data/config)
            var dataDir = _config["MelneVex:DataDir"] ?? "/data/config";
            var configFile = Path.Combine(dataDir, "appsettings.registry.json");
            // The doubled braces produce literal braces, so docker.io gives { "Infrastructure": {
            // "Registry": "docker.io" } }. The registry value is inserted as an escaped JSON string.
            var json = $"{{ \"Infrastructure\": {{ \"Registry\": {System.Text.Json.JsonSerializer.Serialize(registry)} }} }}";
            // Replaces the whole file each time. A missing directory raises an exception that
            // reaches the caller, and then no log line is written.
            await File.WriteAllTextAsync(configFile, json);
        _logger.LogInformation("Registry mirror set to: {Registry}", registry);
    }
}
