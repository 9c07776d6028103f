/*
 * Picks a free host port for a newly deployed app by checking in-memory proxy routes, persisted
 * app rows and a live localhost probe. Allocate reads the two sources separately, and a failure in
 * either is logged and skipped. A port is rejected if either source lists it or if the probe finds
 * a listener.
 */
using MelneVex.Licensing.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Allocates free host ports in the 18080..19079 range. Consults both YARP routes (in-memory)
/// and persisted <c>ExternalApps</c> rows, then verifies the candidate port is actually free
/// with a TCP connect probe before returning it.
/// <para>
/// Algorithm:
/// <list type="number">
///   <item>Build the used-port set from YARP routes (parse the port out of each <c>Destination</c> URI).</item>
///   <item>Union with the persisted <c>ListenPort</c> column from <c>ExternalApps</c>.</item>
///   <item>For candidate p from 18080 to 19079: if not in the used set, probe with a ~100 ms TCP connect; return the first free port.</item>
///   <item>If all 1000 candidates fail, throw <see cref="InvalidOperationException"/>.</item>
/// </list>
/// </para>
/// </summary>
public sealed class HostPortAllocator : IHostPortAllocator
{
    /// <summary>First candidate port in the allocator's range.</summary>
    public const int StartPort = 18080;

    /// <summary>
    /// With StartPort at 18080 the candidates run from 18080 to 19079 inclusive, because the loop's
    /// upper bound is exclusive.
    /// </summary>
    private const int RangeSize = 1000;

    private readonly IProxyRouteService _proxy;
    private readonly IServiceProvider _services;
    private readonly ILogger<HostPortAllocator> _logger;

    public HostPortAllocator(
        IProxyRouteService proxy,
        IServiceProvider services,
        ILogger<HostPortAllocator> logger)
    {
        _proxy = proxy;
        _services = services;
        _logger = logger;
    }

    public int Allocate()
    {
        var used = new HashSet<int>();

        try
        {
            foreach (var route in _proxy.GetRoutes())
            {
                // A destination without an explicit port reports its scheme default, such as 80
                // for http. That port lies outside the range, so it never blocks a candidate, and
                // destinations that fail to parse are ignored.
                if (Uri.TryCreate(route.Destination, UriKind.Absolute, out var destUri) && destUri.Port > 0)
                {
                    used.Add(destUri.Port);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[external-apps] Could not enumerate YARP routes for port allocation; proceeding with table check only");
        }

        try
        {
            // A fresh scope limits the DbContext to this query, and it is disposed when the try
            // block ends.
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MelneVex.Platform.Infrastructure.Persistence.MelneVexDbContext>();
            var persisted = db.ExternalApps.Where(a => a.ListenPort > 0).Select(a => a.ListenPort).ToList();
            foreach (var p in persisted) used.Add(p);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[external-apps] Could not query ExternalApps table for used ports; proceeding with YARP-route check only");
        }

        for (int port = StartPort; port < StartPort + RangeSize; port++)
        {
            if (used.Contains(port)) continue;
            if (IsPortFree(port)) return port;
        }

        throw new InvalidOperationException(
            $"No free host port in range {StartPort}-{StartPort + RangeSize - 1}. " +
            "Too many apps deployed.");
    }

    private bool IsPortFree(int port)
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            var ar = client.BeginConnect("127.0.0.1", port, null, null);
            var success = ar.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(100));
            // connection established → port already in use by something
            if (success && client.Connected) return false;
            // connection failed or timed out → port looks free
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[external-apps] Port probe for {Port} threw; treating as occupied and skipping", port);
            return false;
        }
    }
}
