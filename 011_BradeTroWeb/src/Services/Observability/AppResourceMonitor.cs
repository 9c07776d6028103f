/*
 * Samples resource use of every container whose name starts with "melnevex-". Sampling begins after
 * a 10-second start delay, repeats every 30 seconds, and each pass replaces the whole keyed
 * snapshot that dashboards read. On Linux a pass first reads host memory from /proc/meminfo. It
 * then runs the podman CLI, parses its JSON and its size texts, and turns cumulative network and
 * disk counters into KB/s rates against the previous pass. Elsewhere it asks the container runtime
 * service for per-container stats and leaves the host share and the I/O rates at zero. Static
 * helpers turn a sample into display text and a colour.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using MelneVex.Platform.Infrastructure.BackgroundServices;
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Services.Observability;

// Per-app runtime resource monitor. On Linux the monitor shells out to
// `podman stats --no-stream --format json`; elsewhere it keeps the Docker engine API.
// One pass serves every consumer via GetSample() / Snapshot() / TopConsumers().
// On Linux host memory is read from /proc/meminfo in the same pass.
public sealed class AppResourceMonitor : BackgroundService
{
    /// <summary>
    /// Free-memory percentage below which IsLowMemory reports true: 12.5% free counts as low, 15%
    /// does not.
    /// </summary>
    public const double LowMemoryFreePercentThreshold = 15d;

    private const string WorkerName = "AppResourceMonitor";
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly IDockerRuntimeService _docker;
    private readonly IWorkerStatusRegistry _workerStatus;
    private readonly ILogger<AppResourceMonitor> _logger;
    private readonly bool _enabled;

    /// <summary>
    /// Host total memory in MB from the last successful /proc/meminfo read; while it is 0 every
    /// sample's host share is 0.
    /// </summary>
    private double _hostMemTotalMb; // needed by the host-memory share of each sample

    /// <summary>
    /// One sample object usually sits here under two keys, the container name and the runtime id.
    /// </summary>
    private readonly ConcurrentDictionary<string, AppResourceSample> _latest = new(StringComparer.Ordinal);
    /// <summary>
    /// Cumulative byte counters per container name from the prior podman pass, with their UTC time;
    /// the next pass's rates are differences against these.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long NetRx, long NetTx, long BlockRead, long BlockWrite, DateTime At)> _previous = new(StringComparer.Ordinal);

    public AppResourceMonitor(
        IDockerRuntimeService docker,
        IWorkerStatusRegistry workerStatus,
        IConfiguration configuration,
        ILogger<AppResourceMonitor> logger)
    {
        _docker = docker;
        _workerStatus = workerStatus;
        _logger = logger;
        // Sampling stays on unless the value is exactly the lowercase string "false"; a missing
        // key or any other spelling keeps it on.
        _enabled = configuration["Observability:ResourceSampling"] != "false";
    }

    public AppResourceSample? GetSample(string containerIdOrName)
    {
        // Works with a name or an id because both are keys; returns null before the first pass and
        // for containers absent from the last pass.
        return _latest.TryGetValue(containerIdOrName, out var sample) ? sample : null;
    }

    public IReadOnlyList<AppResourceSample> Snapshot()
    {
        // Distinct collapses the repeated name and id entries of one sample, so each container
        // appears once, largest memory first.
        return _latest.Values.Distinct().OrderByDescending(s => s.MemUsedMb).ToList();
    }

    public double? HostMemFreePercent { get; private set; }

    /// <summary>
    /// An unknown host reading counts as 100% free, so low memory is never reported off Linux or
    /// after a failed read.
    /// </summary>
    public bool IsLowMemory => HostMemFreePercent.GetValueOrDefault(100d) < LowMemoryFreePercentThreshold;

    public IReadOnlyList<AppResourceSample> TopConsumers(int count)
    {
        // A count larger than the number of containers returns them all.
        return Snapshot().Take(count).ToList();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_enabled)
        {
            _workerStatus.Report(WorkerName, WorkerState.Disabled, "set Observability:ResourceSampling=true to enable");
            return;
        }

        _workerStatus.Report(WorkerName, WorkerState.Starting, "");

        try
        {
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        _workerStatus.Report(WorkerName, WorkerState.Running, OperatingSystem.IsLinux()
            ? "samples CPU/memory/net/disk of melnevex-* containers every 30s (podman stats)"
            : "samples CPU/memory of melnevex-* containers every 30s (docker stats API)");

        // A failed pass is recorded with its message and logged, and the loop moves on to the next
        // interval instead of ending the worker.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await SampleOnceAsync(stoppingToken);
                _workerStatus.RecordRun(WorkerName, null);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _workerStatus.RecordRun(WorkerName, ex.Message);
                _logger.LogWarning(ex, "[AppResources] stats pass failed: {Message}", ex.Message);
            }

            try
            {
                await Task.Delay(Interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        _workerStatus.Report(WorkerName, WorkerState.Stopped, "shutdown");
    }

    internal async Task SampleOnceAsync(CancellationToken ct)
    {
        // Host memory is read first because the podman pass divides by _hostMemTotalMb for each
        // sample's host share.
        if (OperatingSystem.IsLinux())
        {
            SampleHostMemory();
            await SampleOnceViaPodmanCliAsync(ct);
            return;
        }

        var containers = await _docker.ListContainersAsync(null, null, false, ct);
        var fresh = new Dictionary<string, AppResourceSample>(StringComparer.Ordinal);

        foreach (var container in containers)
        {
            // Ordinal comparison makes the "melnevex-" prefix case-sensitive.
            if (!container.Name.StartsWith("melnevex-", StringComparison.Ordinal))
                continue;

            var stats = await _docker.GetContainerStatsAsync(container.Id, ct);
            if (stats is null)
                continue;

            // Sizes are bytes divided twice by 1024. For example, 268435456 used of 536870912
            // gives 256 of 512 MB and 50%. Percent of limit is 0 when no limit is reported, and
            // the host share and all I/O rates are always 0 in this path.
            var sample = new AppResourceSample(
                container.Name,
                stats.CpuPercent,
                stats.MemoryUsageBytes / 1024d / 1024d,
                stats.MemoryLimitBytes / 1024d / 1024d,
                stats.MemoryLimitBytes > 0 ? Math.Round(100d * stats.MemoryUsageBytes / stats.MemoryLimitBytes, 1) : 0d,
                0d,
                DateTimeOffset.UtcNow,
                0d, 0d, 0d, 0d);

            // Stored under both keys so GetSample finds it by name or by id.
            fresh[container.Name] = sample;
            fresh[container.Id] = sample;
        }

        ReplaceSnapshot(fresh);
    }

    private async Task SampleOnceViaPodmanCliAsync(CancellationToken ct)
    {
        var json = await RunPodmanStatsJsonAsync(ct);
        // An empty result from a timeout, a non-zero exit or no output returns before
        // ReplaceSnapshot, so the previous snapshot and the rate baselines stay as they were.
        if (string.IsNullOrWhiteSpace(json))
        {
            _logger.LogWarning("[AppResources] podman stats returned no output; keeping previous snapshot");
            return;
        }

        // The snake_case policy maps JSON keys such as "cpu_percent" or "net_io" onto
        // PodmanStatsLine properties, and case-insensitivity accepts them in any letter case.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        };
        // A JSON null deserializes to null and is treated as an empty list.
        var lines = JsonSerializer.Deserialize<List<PodmanStatsLine>>(json, options) ?? new List<PodmanStatsLine>();

        var now = DateTime.UtcNow;
        var fresh = new Dictionary<string, AppResourceSample>(StringComparer.Ordinal);
        var containers = await _docker.ListContainersAsync(null, null, false, ct);

        foreach (var line in lines)
        {
            if (string.IsNullOrEmpty(line.Name) || !line.Name.StartsWith("melnevex-", StringComparison.Ordinal))
                continue;

            var mem = ParseIoPair(line.MemUsage);
            var net = ParseIoPair(line.NetIo);
            var block = ParseIoPair(line.BlockIo);

            _previous.TryGetValue(line.Name, out var prev);
            // A default tuple means there was no earlier pass for this name, so elapsed is 0 and
            // every rate on a first sighting is 0.
            double elapsed = prev != default((long, long, long, long, DateTime))
                ? (now - prev.At).TotalSeconds
                : 0d;

            // KB/s is the counter difference over elapsed seconds. For example, 1536000 to 3072000
            // bytes over 30 s gives 1536000/1024/30 = 50.0. A counter lower than its baseline
            // gives 0.
            double Rate(long currentTotal, long previousTotal) =>
                elapsed > 0d && currentTotal >= previousTotal
                    ? Math.Round((currentTotal - previousTotal) / 1024d / elapsed, 1)
                    : 0d;

            var memUsedMb = mem.Item1 / 1024d / 1024d;
            // Host share is used MB over host total MB; 1024 MB on an 8192 MB host gives 12.5.
            var sample = new AppResourceSample(
                line.Name,
                ParsePercent(line.CpuPercent),
                memUsedMb,
                mem.Item2 / 1024d / 1024d,
                ParsePercent(line.MemPercent),
                _hostMemTotalMb > 0d ? Math.Round(memUsedMb / _hostMemTotalMb * 100d, 1) : 0d,
                DateTimeOffset.UtcNow,
                Rate(net.Item1, prev.NetRx),
                Rate(net.Item2, prev.NetTx),
                Rate(block.Item1, prev.BlockRead),
                Rate(block.Item2, prev.BlockWrite));

            // The baseline moves to this pass's totals every time, so the next rates cover only
            // the next interval.
            _previous[line.Name] = (net.Item1, net.Item2, block.Item1, block.Item2, now);
            fresh[line.Name] = sample;

            // Matches by exact name, or by the runtime id starting with podman's Id. A null Id
            // becomes a NUL character prefix, which leaves the name match to decide.
            var summary = containers.FirstOrDefault(c =>
                c.Name == line.Name || c.Id.StartsWith(line.Id ?? "\0", StringComparison.Ordinal));
            if (summary is not null)
            {
                fresh[summary.Id] = sample;
                fresh[summary.Name] = sample;
            }
        }

        ReplaceSnapshot(fresh);
    }

    private void ReplaceSnapshot(Dictionary<string, AppResourceSample> fresh)
    {
        // The snapshot is cleared and refilled, so containers missing from this pass drop out of
        // GetSample and Snapshot.
        _latest.Clear();
        foreach (var (key, sample) in fresh)
        {
            // Entries with an empty key, such as an empty runtime id, are not stored.
            if (!string.IsNullOrEmpty(key))
                _latest[key] = sample;
        }
    }

    private void SampleHostMemory()
    {
        try
        {
            long totalKb = 0;
            long availableKb = 0;
            // A row such as "MemTotal:       16318500 kB" splits at the colon, and the first
            // space-separated token of the value is the kB count.
            foreach (var row in File.ReadLines("/proc/meminfo"))
            {
                var parts = row.Split(':', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                    continue;

                var key = parts[0].Trim();
                var value = parts[1].Trim().Split(' ')[0];
                if (!long.TryParse(value, out var kb))
                    continue;

                if (key == "MemTotal")
                    totalKb = kb;
                else if (key == "MemAvailable")
                    availableKb = kb;
            }

            // If MemTotal is absent or zero, the earlier values stay. For example, 16000000 kB
            // total with 2000000 available gives 12.5% free and 15625 MB.
            if (totalKb > 0)
            {
                HostMemFreePercent = Math.Round(100d * availableKb / totalKb, 1);
                _hostMemTotalMb = totalKb / 1024d;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[AppResources] host memory read failed");
            // After a failed read the free percent becomes unknown, while _hostMemTotalMb keeps
            // its last value.
            HostMemFreePercent = null;
        }
    }

    private async Task<string> RunPodmanStatsJsonAsync(CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "podman",
            Arguments = "stats --no-stream --format json",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var process = new Process { StartInfo = startInfo };

        process.Start();
        // Both pipes are read while the process runs, so neither redirected buffer can fill up and
        // stall it.
        var outputTask = process.StandardOutput.ReadToEndAsync(ct);
        var errTask = process.StandardError.ReadToEndAsync(ct);

        // Continues on exit or after 15 seconds, whichever comes first; a process still running at
        // that point is killed and yields empty output.
        await Task.WhenAny(process.WaitForExitAsync(ct), Task.Delay(15000, ct));
        if (!process.HasExited)
        {
            try
            {
                // Kill(true) also ends child processes of podman.
                process.Kill(true);
            }
            catch
            {
                // the process may have exited in the meantime
            }
            _logger.LogWarning("[AppResources] podman stats timed out after 15s");
            return "";
        }

        var output = await outputTask;
        var err = await errTask;
        // A non-zero exit logs stderr and returns empty, which the caller treats as no output.
        if (process.ExitCode != 0)
        {
            _logger.LogWarning("[AppResources] podman stats exited {Code}: {Err}", process.ExitCode, err);
            return "";
        }

        return output;
    }

    internal static double ParsePercent(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0d;

        // "12.34%" gives 12.34; parsing uses the invariant culture, so a dot is the decimal mark,
        // and unparseable text gives 0.
        var trimmed = text.TrimEnd('%').Trim();
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0d;
    }

    internal static (long, long) ParseIoPair(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return (0L, 0L);

        // Splits at the first slash only: "10MB / 1GB" gives (10000000, 1000000000), and text
        // without a slash gets 0 for the second half.
        var parts = text.Split('/', 2);
        return (ParseSize(parts[0]), parts.Length > 1 ? ParseSize(parts[1]) : 0L);
    }

    internal static long ParseSize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0L;

        var trimmed = text.Trim();
        int end = 0;
        // The leading number may hold digits, dots and commas, and commas become dots; "1,5GiB"
        // therefore reads as 1.5 × 1073741824 = 1610612736.
        while (end < trimmed.Length && (char.IsDigit(trimmed[end]) || trimmed[end] == '.' || trimmed[end] == ','))
            end++;

        if (end == 0)
            return 0L;

        var number = trimmed.Substring(0, end).Replace(',', '.');
        var unit = trimmed.Substring(end).Trim().ToUpperInvariant();
        if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return 0L;

        // Decimal units are powers of 1000 and "iB" units powers of 1024. The unit is compared
        // upper-cased, so "kB" matches "KB", and an unknown or empty unit counts as bytes.
        long multiplier = unit switch
        {
            "B" => 1L,
            "KB" or "K" => 1000L,
            "MB" or "M" => 1000000L,
            "GB" or "G" => 1000000000L,
            "TB" or "T" => 1000000000000L,
            "KIB" => 1024L,
            "MIB" => 1048576L,
            "GIB" => 1073741824L,
            "TIB" => 1099511627776L,
            _ => 1L,
        };

        // The cast truncates any fractional byte toward zero.
        return (long)(value * multiplier);
    }

    public static string Format(AppResourceSample? sample)
    {
        if (sample is null)
            return "";

        // Renders as, for example, "512 MB · 12.5% RAM · CPU 3.2%"; null gives an empty string.
        return $"{sample.MemUsedMb:F0} MB · {sample.HostMemPercent:F1}% RAM · CPU {sample.CpuPercent:F1}%";
    }

    public static Color TextColor(AppResourceSample? sample)
    {
        if (sample is null)
            return Color.Default;
        // Colour follows memory percent of the container limit: 90 or more is Error and 75 up to
        // 90 is Warning, so 80 shows Warning.
        if (sample.MemPercent >= 90d)
            return Color.Error;
        if (sample.MemPercent >= 75d)
            return Color.Warning;
        return Color.Default;
    }

    public static string FormatTooltip(AppResourceSample sample)
    {
        // The sample time is shown in the server process's local time zone.
        return $"mem {sample.MemUsedMb:F0}/{sample.MemLimitMb:F0} MB ({sample.MemPercent:F0}% of limit) · "
            + $"net ↓{sample.NetRxKbs:F1} ↑{sample.NetTxKbs:F1} KB/s · "
            + $"disk {sample.DiskReadKbs:F1}/{sample.DiskWriteKbs:F1} KB/s · "
            + $"@ {sample.SampledAtUtc.ToLocalTime():HH:mm:ss}";
    }

    /// <summary>
    /// One element of podman's JSON array. Every field is a string because podman reports text with
    /// units and percent signs, which ParsePercent, ParseIoPair and ParseSize convert.
    /// </summary>
    private sealed class PodmanStatsLine
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? CpuPercent { get; set; }
        public string? MemUsage { get; set; }
        public string? MemPercent { get; set; }
        public string? NetIo { get; set; }
        public string? BlockIo { get; set; }
    }
}
