/*
 * Probes how the shared MinIO container's API listener is bound. CheckAsync inspects the
 * container, reads the kernel's TCP socket tables inside it and classifies the listener on port
 * 9000: bound to all interfaces, to loopback only, or absent. A listener on all interfaces is then
 * tried over TCP at the container's network address. MinioHealthReport carries the verdict with a
 * one-line summary; MinIoAdminResult is the outcome of one MinIO admin command.
 */
using System.Globalization;
using System.Net.Sockets;
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>Outcome of one MinIO admin operation (service account, policy, bucket).</summary>
public sealed record MinIoAdminResult(bool Success, string Output, string? Error = null)
{
    public static MinIoAdminResult Ok(string output = "") => new(true, output);
    public static MinIoAdminResult Fail(string error, string output = "") => new(false, output, error);
}

/// <summary>The addresses a listener is bound to, e.g. "0.0.0.0:9000, [::]:9000" (empty when none).</summary>
public sealed record MinioListenerInfo(string BoundAddresses);

/// <summary>Result of one MinIO listener probe.</summary>
public sealed record MinioHealthReport(MinioHealthStatus Status, string Summary)
{
    public string ContainerName { get; init; } = "";
    public MinioListenerInfo ListeningInterfaces { get; init; } = new("");
    public DateTime CheckedAtUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>Checks whether MinIO's API port is bound so that other containers can reach it.</summary>
public sealed class MinioNetworkHealthChecker
{
    public const int ApiPort = 9000;
    private const string ListenState = "0A";

    private readonly IDockerRuntimeService _docker;
    private readonly ILogger<MinioNetworkHealthChecker> _logger;

    public MinioNetworkHealthChecker(IDockerRuntimeService docker, ILogger<MinioNetworkHealthChecker> logger)
    {
        _docker = docker;
        _logger = logger;
    }

    public async Task<MinioHealthReport> CheckAsync(string containerName, CancellationToken ct = default)
    {
        var inspect = await _docker.InspectContainerAsync(containerName, ct);
        if (inspect is null)
            return Report(MinioHealthStatus.ContainerNotFound, containerName, $"Container {containerName} not found");

        var state = inspect.State ?? "";
        if (state.Equals("created", StringComparison.OrdinalIgnoreCase) ||
            state.Equals("restarting", StringComparison.OrdinalIgnoreCase))
            return Report(MinioHealthStatus.Starting, containerName, $"Container {containerName} is {state}");
        if (!state.Equals("running", StringComparison.OrdinalIgnoreCase))
            return Report(MinioHealthStatus.NotRunning, containerName, $"Container {containerName} is {state}");

        string tables;
        try
        {
            tables = await _docker.ExecAsync(containerName, "cat /proc/net/tcp /proc/net/tcp6", ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "MinIO probe: exec into {Container} failed", containerName);
            return Report(MinioHealthStatus.Starting, containerName, $"Could not read sockets in {containerName}: {ex.Message}");
        }

        var binding = ClassifyListener(tables, ApiPort);
        var listeners = new MinioListenerInfo(string.Join(", ", ListListeners(tables, ApiPort)));
        if (binding != MinioHealthStatus.AllInterfaces)
        {
            var text = binding == MinioHealthStatus.LoopbackOnly
                ? $"MinIO listens on 127.0.0.1:{ApiPort} only; other containers cannot reach it"
                : $"Nothing listens on :{ApiPort} in {containerName}";
            return Report(binding, containerName, text) with { ListeningInterfaces = listeners };
        }

        // Listener is on all interfaces: try it at the container's own network address.
        var address = inspect.NetworkSettings?.Values.FirstOrDefault(v => System.Net.IPAddress.TryParse(v, out _));
        if (address is null)
            return Report(MinioHealthStatus.AllInterfaces, containerName, $"MinIO listens on {listeners.BoundAddresses}") with { ListeningInterfaces = listeners };

        try
        {
            using var client = new TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            await client.ConnectAsync(address, ApiPort, timeout.Token);
            return Report(MinioHealthStatus.AllInterfaces, containerName, $"MinIO listens on {listeners.BoundAddresses} and answers at {address}") with { ListeningInterfaces = listeners };
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            return Report(MinioHealthStatus.UnreachableFromNetwork, containerName,
                $"MinIO listens on {listeners.BoundAddresses} but {address}:{ApiPort} does not answer ({ex.Message})") with { ListeningInterfaces = listeners };
        }
    }

    /// <summary>
    /// Reads /proc/net/tcp(6) text and tells how <paramref name="port"/> is bound: AllInterfaces
    /// when a listening socket has the any address, LoopbackOnly when only loopback sockets listen,
    /// NotListening when none does.
    /// </summary>
    internal static MinioHealthStatus ClassifyListener(string procNetTcp, int port)
    {
        var bound = ListListeners(procNetTcp, port);
        if (bound.Any(a => a.StartsWith("0.0.0.0:", StringComparison.Ordinal) || a.StartsWith("[::]:", StringComparison.Ordinal)))
            return MinioHealthStatus.AllInterfaces;
        if (bound.Any(a => a.StartsWith("127.", StringComparison.Ordinal) || a.StartsWith("[::1]:", StringComparison.Ordinal)))
            return MinioHealthStatus.LoopbackOnly;
        return bound.Count > 0 ? MinioHealthStatus.AllInterfaces : MinioHealthStatus.NotListening;
    }

    /// <summary>Listening sockets on <paramref name="port"/> as "address:port" text.</summary>
    internal static List<string> ListListeners(string procNetTcp, int port)
    {
        var found = new List<string>();
        foreach (var raw in procNetTcp.Split('\n'))
        {
            var cols = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // sl local_address rem_address st ...
            if (cols.Length < 4 || !cols[1].Contains(':') || cols[3] != ListenState) continue;
            var local = cols[1].Split(':');
            if (!int.TryParse(local[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var p) || p != port)
                continue;
            var text = DecodeAddress(local[0]);
            if (text is not null && !found.Contains(text + ":" + port)) found.Add(text + ":" + port);
        }
        return found;
    }

    /// <summary>Kernel hex (host byte order per 32-bit word) to IPv4 text or bracketed IPv6 text.</summary>
    private static string? DecodeAddress(string hex)
    {
        if (hex.Length is not (8 or 32)) return null;
        var bytes = new byte[hex.Length / 2];
        for (var w = 0; w < hex.Length / 8; w++)
            for (var b = 0; b < 4; b++)
                bytes[w * 4 + b] = byte.Parse(hex.AsSpan(w * 8 + (3 - b) * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var ip = new System.Net.IPAddress(bytes);
        return hex.Length == 8 ? ip.ToString() : $"[{ip}]";
    }

    private static MinioHealthReport Report(MinioHealthStatus status, string container, string summary)
        => new(status, summary) { ContainerName = container };
}
