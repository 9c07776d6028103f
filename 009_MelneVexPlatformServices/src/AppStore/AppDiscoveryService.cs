/*
 * Finds the apps installed on this host: one folder per instance under {storage root}/apps. The
 * simple form lists the folders; the full form also asks the container engine for the containers
 * labelled with each instance id and reports their state.
 */
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>One installed app found on disk.</summary>
/// <param name="Name">Instance id (the folder name).</param>
/// <param name="Path">Instance root folder.</param>
/// <param name="Status">"running", "stopped", "not deployed", or "unknown" when the engine
/// wasn't asked or couldn't be reached.</param>
public sealed record DiscoveredApp(string Name, string Path, string Status);

/// <summary>
/// Lists installed app instances from the storage root, optionally with their container state.
/// </summary>
public sealed class AppDiscoveryService
{
    private readonly SystemConfigService _config;
    private readonly IDockerRuntimeService _docker;
    private readonly ILogger<AppDiscoveryService> _logger;

    public AppDiscoveryService(SystemConfigService config, IDockerRuntimeService docker, ILogger<AppDiscoveryService> logger)
    {
        _config = config;
        _docker = docker;
        _logger = logger;
    }

    /// <summary>The instance folders, without asking the container engine.</summary>
    public List<DiscoveredApp> DiscoverAppsSimple()
    {
        var root = Path.Combine(_config.GetDefaultStorageRoot().GetAwaiter().GetResult(), "apps");
        if (!Directory.Exists(root)) return new List<DiscoveredApp>();
        return Directory.EnumerateDirectories(root)
            .Select(dir => new DiscoveredApp(System.IO.Path.GetFileName(dir), dir, "unknown"))
            .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The instance folders with the state of the containers labelled with each id.</summary>
    public async Task<List<DiscoveredApp>> DiscoverAppsAsync(CancellationToken ct = default)
    {
        var apps = DiscoverAppsSimple();
        var result = new List<DiscoveredApp>(apps.Count);
        foreach (var app in apps)
        {
            string status;
            try
            {
                var containers = await _docker.ListContainersAsync(
                    new Dictionary<string, string> { ["melnevex.instance-id"] = app.Name }, ct: ct);
                status = containers.Count == 0 ? "not deployed"
                    : containers.Any(c => string.Equals(c.State, "running", StringComparison.OrdinalIgnoreCase)) ? "running"
                    : "stopped";
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "[AppDiscovery] container lookup failed for {Instance}", app.Name);
                status = "unknown";
            }
            result.Add(app with { Status = status });
        }
        return result;
    }
}
