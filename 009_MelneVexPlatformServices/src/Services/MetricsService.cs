/*
 * Runs a hosted loop that waits 10 seconds, then once per configured interval appends JSON lines
 * to the current UTC day's file under the data path. Each pass writes one line per running
 * container, one for this process, and one each for host memory and disk, then deletes files past
 * the retention window. Container health text feeds an in-memory streak counter that raises one
 * ops alert per unhealthy streak. Interval, retention and threshold are read from configuration
 * each time they are used. A failing pass is logged and the loop carries on.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// BgS5 time-series metrics collector — a periodic background sampler that
/// appends one JSONL line per observable to
/// <c>{DataPath}/metrics/metrics-{yyyyMMdd}.jsonl</c> on an interval. Each
/// line is <c>{Ts, Kind, Name, CpuPercent, MemBytes, MemLimitBytes, State, Health}</c>.
///
/// Configuration (all optional, sensible defaults ship):
///   * <c>Metrics:IntervalSeconds</c> — sampler period (default 30)
///   * <c>Metrics:RetentionDays</c> — `metrics-*.jsonl` older than this is pruned
///     at the end of each pass (default 7)
///   * <c>Metrics:UnhealthyStreakAlert</c> — unhealthy samples in a row before an ops alert (default 5)
///
/// Observables sampled per pass:
///   * Every running container Docker reports. One stats fetch per running
///     container; if Docker's stats endpoint fails the sample still lands with
///     the known-good subset (state + health) rather than being dropped.
///   * The MelneVex Admin process's own `WorkingSet64` + CPU (Kind="self").
///   * Host memory and the disk volume holding the data path (Kind="host").
/// </summary>
public sealed class MetricsService : BackgroundService
{
    /// <summary>
    /// Used to open a short scope per pass and per alert, so scoped services such as the Docker
    /// runtime are resolved and disposed per use rather than held for the service's lifetime.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfiguration _config;
    private readonly ILogger<MetricsService> _logger;

    /// <summary>
    /// Previous sample's process CPU time + wall clock — used to derive
    /// CPU% for the MelneVex Admin process as (deltaCpu / deltaWall).
    /// Sentinel 0 = first pass (no CPU percent emitted).
    /// </summary>
    private long _lastSelfCpuTicks;
    /// <summary>
    /// Both fields are written only by CaptureSelfAsync, which reads the previous pass's pair
    /// before overwriting it.
    /// </summary>
    private long _lastSelfWallTicks;

    public MetricsService(
        IServiceScopeFactory scopeFactory,
        IConfiguration config,
        ILogger<MetricsService> logger)
    {
        _scopeFactory = scopeFactory;
        _config = config;
        _logger = logger;
    }

    private TimeSpan Interval
    {
        get
        {
            // A missing, non-numeric, zero or negative setting falls back to 30 seconds, and the
            // value is read again before every delay.
            var secs = int.TryParse(_config["Metrics:IntervalSeconds"], out var v) && v > 0 ? v : 30;
            return TimeSpan.FromSeconds(secs);
        }
    }

    private int RetentionDays
    {
        get
        {
            // Same fallback rule as the interval: "0" or "abc" gives 7 days.
            var days = int.TryParse(_config["Metrics:RetentionDays"], out var d) && d > 0 ? d : 7;
            return days;
        }
    }

    /// <summary>
    /// Consecutive-unhealthy-sample threshold before an <see cref="IOpsAlertSink"/>
    /// event fires for a container. Default 5 samples (≈ 2.5 min at the 30 s cadence). Samples that
    /// observe the container back in a <c>healthy</c> state reset the streak —
    /// spurious flaps inside a healthcheck window don't page the operator.
    /// </summary>
    private int UnhealthyStreakThreshold
    {
        get
        {
            // A value of 1 alerts on the first unhealthy sample; missing or non-positive values
            // give 5.
            var n = int.TryParse(_config["Metrics:UnhealthyStreakAlert"], out var v) && v > 0 ? v : 5;
            return n;
        }
    }

    /// <summary>Per-container unhealthy streak counter (in-memory only; a restart resets it).</summary>
    private readonly Dictionary<string, int> _unhealthyStreaks = new(StringComparer.Ordinal);

    /// <summary>Containers for which an ops alert already fired in the current streak (de-dup).</summary>
    private readonly HashSet<string> _alertedContainers = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards both streak collections above inside ObserveHealthStreak.
    /// </summary>
    private readonly object _gate = new();


    /// <summary>
    /// Cancellation during the initial delay, a pass or the interval delay ends the loop quietly;
    /// any other exception from a pass is logged, and the next pass still runs after the usual
    /// delay.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Stagger initial sleep so the first sample doesn't collide with the
        // host-lifetime / failsafe background services.
        try { await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken); }
        catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CollectOnceAsync(stoppingToken);
            }
            catch (OperationCanceledException) { break; } // clean shutdown
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[Metrics] collect pass failed: {Message}", ex.Message);
                // Never crash the host for a metrics failure — log + continue.
            }

            // The delay starts only after the pass finishes, so passes are spaced by the interval
            // plus however long the pass took.
            try { await Task.Delay(Interval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task CollectOnceAsync(CancellationToken ct)
    {
        // Falls back to /data when unset; the directory is created on every pass, so one deleted
        // while running is recreated.
        var dataPath = _config["MelneVex:DataPath"] ?? "/data";
        var metricsDir = Path.Combine(dataPath, "metrics");
        Directory.CreateDirectory(metricsDir);
        // The file name is fixed once per pass from the UTC date, so a pass that runs past
        // midnight writes all its lines to the earlier day's file.
        var todayFile = Path.Combine(metricsDir, $"metrics-{DateTime.UtcNow:yyyyMMdd}.jsonl");

        // The scope, and the Docker service resolved from it, live only for this pass.
        using var scope = _scopeFactory.CreateScope();
        var docker = scope.ServiceProvider.GetRequiredService<IDockerRuntimeService>();

        // 1) Enumerate all containers — one sample per running container.
        var summaries = await docker.ListContainersAsync(includeStopped: true, ct: ct);
        foreach (var container in summaries)
        {
            // Stopped containers are listed but skipped here, so they get no line and their
            // unhealthy streak stays at its last value until they run again.
            if (string.Equals(container.State, "running", StringComparison.OrdinalIgnoreCase))
            {
                DockerContainerStatsSummary? stats = null;
                // A stats failure is logged at debug level and leaves stats null, so CPU and
                // memory serialize as null while state and health are still written.
                try { stats = await docker.GetContainerStatsAsync(container.Id, ct); }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "[Metrics] stats failed for {Name}", container.Name);
                }

                // Health receives Docker's Status text, the same string the streak check parses
                // below.
                var line = new MetricsSampleLine(
                    Ts: DateTime.UtcNow,
                    Kind: "container",
                    Name: container.Name,
                    CpuPercent: stats?.CpuPercent,
                    MemBytes: stats?.MemoryUsageBytes,
                    MemLimitBytes: stats?.MemoryLimitBytes,
                    State: container.State,
                    Health: container.Status);
                var jsonl = JsonSerializer.Serialize(line);
                // Each line opens, appends and closes the file on its own; default serializer
                // options produce one unindented object, which keeps exactly one JSON record per
                // line.
                await File.AppendAllTextAsync(todayFile, jsonl + "\n", Encoding.UTF8, ct);
                // BgS5 — unhealthy-streak alert (in-process; no dependency on the NATS ops bridge).
                ObserveHealthStreak(container.Name, container.Status);
                stats = null; // ease allocation pressure
            }
        }

        // 2) MelneVex Admin's own process metrics.
        await CaptureSelfAsync(todayFile, ct);

        // 3) BgS16 — host-level memory pressure, parsed from /proc/meminfo (Linux); absent elsewhere.
        await CaptureHostMemoryAsync(todayFile, ct);

        // 4) BgS25 — host disk volume on the same cadence (no extra timer thread).
        await CaptureHostDiskAndLoadAsync(todayFile, dataPath, ct);

        // 5) Prune old metrics files at the end of each pass.
        PruneMetricsFilesInternal(metricsDir, RetentionDays, DateTime.UtcNow);
    }

    /// <summary>BgS25 — sample the disk volume holding the data path on the same cadence as the container pass, emitting a <c>host</c>/<c>host-disk</c> line.</summary>
    private async Task CaptureHostDiskAndLoadAsync(string todayFile, string dataPath, CancellationToken ct)
    {
        try
        {
            // The mounted volume with the longest root containing the data path is used; when none
            // matches, the path's root ("/" on Unix, the drive letter on Windows) is used.
            var diskRoot = Path.GetFullPath(dataPath);
            var drive = System.IO.DriveInfo.GetDrives()
                .Select(d => d.Name)
                .Where(n => diskRoot == n || diskRoot.StartsWith(n.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                .OrderByDescending(n => n.Length)
                .FirstOrDefault() ?? Path.GetPathRoot(diskRoot) ?? "/";
            var di = new System.IO.DriveInfo(drive);
            var pct = di.TotalSize > 0 ? Math.Round(100.0 * (di.TotalSize - di.AvailableFreeSpace) / di.TotalSize, 1) : 0;
            // Disk figures reuse the memory fields: used bytes (total size minus space available
            // to this process's user) go in MemBytes and total size in MemLimitBytes.
            var diskLine = JsonSerializer.Serialize(new MetricsSampleLine(
                Ts: DateTime.UtcNow, Kind: "host", Name: "host-disk",
                CpuPercent: null, MemBytes: di.TotalSize - di.AvailableFreeSpace, MemLimitBytes: di.TotalSize, State: null, Health: null));
            await File.AppendAllTextAsync(todayFile, diskLine + "\n", Encoding.UTF8, ct);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "[Metrics] host disk/load sample skipped"); }
    }

    private async Task CaptureSelfAsync(string todayFile, CancellationToken ct)
    {
        // The Process object is disposed when the method ends; TotalProcessorTime sums all threads
        // and the result is not divided by core count, so a process busy on two cores reads about
        // 200.
        using var proc = Process.GetCurrentProcess();
        var currentCpu = proc.TotalProcessorTime;
        var cpuTicks = currentCpu.Ticks;
        var wallNow = DateTime.UtcNow;
        var wallTicks = wallNow.Ticks;

        double? cpuPct = null;
        if (_lastSelfWallTicks != 0)
        {
            var dWall = wallTicks - _lastSelfWallTicks;
            // If the wall clock has not moved forward, no percent is emitted, but the baseline
            // below is still updated.
            if (dWall > 0)
            {
                // Example: CPU ticks rise by 2,000,000 (0.2 s) while wall ticks rise by 10,000,000
                // (1 s), giving 20.0.
                cpuPct = Math.Round(100.0 * (cpuTicks - _lastSelfCpuTicks) / dWall, 2);
            }
        }
        // Stored on the first pass too, so the second pass has a baseline to measure against.
        _lastSelfCpuTicks = cpuTicks;
        _lastSelfWallTicks = wallTicks;

        var line = new MetricsSampleLine(
            Ts: DateTime.UtcNow,
            Kind: "self",
            Name: "melnevex-admin",
            CpuPercent: cpuPct,
            MemBytes: proc.WorkingSet64,
            MemLimitBytes: null,
            State: null,
            Health: null);
        var jsonl = JsonSerializer.Serialize(line);
        // This method has no try block, unlike the host captures, so an exception here ends the
        // pass before the host samples and pruning run.
        await File.AppendAllTextAsync(todayFile, jsonl + "\n", Encoding.UTF8, ct);
    }

    /// <summary>
    /// BgS16 — host-level memory pressure, parsed from <c>/proc/meminfo</c> (Linux-only; absent on non-Linux hosts, in which case this is a no-op — Process GetCurrentProcess has no host-wide counterpart on .NET). Emits one <c>host</c>-kind line per sample carrying the host's used bytes (MemTotal − MemAvailable) into <c>MemBytes</c> and the total into <c>MemLimitBytes</c>, so the existing metrics page can chart a "Host memory" line without a new aggregation path. Cheap and crash-tolerant: a missing/unreadable file just skips the line (never throws out of the pass).
    /// </summary>
    private async Task CaptureHostMemoryAsync(string todayFile, CancellationToken ct)
    {
        try
        {
            // Where the file does not exist the read throws, and the catch below only logs at
            // debug level.
            var lines = await File.ReadAllLinesAsync("/proc/meminfo", ct);
            long? totalKb = null, availKb = null;
            foreach (var line in lines)
            {
                if (line.StartsWith("MemTotal:", StringComparison.Ordinal))
                    totalKb = ParseMemInfoKb(line);
                else if (line.StartsWith("MemAvailable:", StringComparison.Ordinal))
                    availKb = ParseMemInfoKb(line);
            }
            if (!totalKb.HasValue || !availKb.HasValue) return; // not Linux / old kernel — leave the host gauge cards stale rather than synthesising a fake
            // meminfo values are in kB: a total of 16,000,000 with 4,000,000 available gives
            // MemBytes 12,288,000,000 and MemLimitBytes 16,384,000,000.
            var metricLine = new MetricsSampleLine(
                Ts: DateTime.UtcNow,
                Kind: "host",
                Name: "host-memory",
                CpuPercent: null,
                MemBytes: (totalKb.Value - availKb.Value) * 1024,
                MemLimitBytes: totalKb.Value * 1024,
                State: null,
                Health: null);
            var jsonl = JsonSerializer.Serialize(metricLine);
            await File.AppendAllTextAsync(todayFile, jsonl + "\n", Encoding.UTF8, ct);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "[Metrics] host memory sample skipped"); }
    }

    private static long? ParseMemInfoKb(string line)
    {
        // "MemTotal:       65438364 kB" → strip the key + spaces, drop the unit suffix, parse the integer. Returns null on any parse hiccup instead of throwing — keep the per-pass tally clean even when the kernel reports an unusual format.
        var after = line[(line.IndexOf(':') + 1)..].Trim();
        // A value with no trailing unit, such as "0", has no space after trimming, so the method
        // returns null instead of parsing it.
        var spaceIdx = after.IndexOf(' ');
        return spaceIdx > 0 && long.TryParse(after[..spaceIdx], out var v) ? v : null;
    }

    /// <summary>
    /// Consecutive-unhealthy streak tracker. A container whose Docker <c>Status</c> line carries the
    /// <c>(unhealthy)</c> tag accrues a streak; once the streak crosses
    /// <see cref="UnhealthyStreakThreshold"/> a single <see cref="IOpsAlertSink"/> notification
    /// fires per streak. A sample where Docker reports the container back in a <c>healthy</c> state
    /// resets both the streak and the alert de-dup.
    /// </summary>
    private void ObserveHealthStreak(string containerName, string status)
    {
        // "(unhealthy)" never contains "(healthy)" because of the opening parenthesis, so the
        // checks cannot both match; a status with neither tag, such as no healthcheck or one still
        // starting, leaves the streak untouched.
        var isHealthy = status.Contains("(healthy)", StringComparison.OrdinalIgnoreCase);
        var isUnhealthy = status.Contains("(unhealthy)", StringComparison.OrdinalIgnoreCase);
        lock (_gate)
        {
            if (isHealthy)
            {
                if (_unhealthyStreaks.GetValueOrDefault(containerName) > 0)
                    _logger.LogInformation("[Metrics] {Container} recovered after an unhealthy streak", containerName);
                _unhealthyStreaks[containerName] = 0;
                _alertedContainers.Remove(containerName);
                return;
            }
            if (!isUnhealthy) return;
            var next = _unhealthyStreaks.GetValueOrDefault(containerName) + 1;
            _unhealthyStreaks[containerName] = next;
            // With the default threshold of 5, samples one to four return here, the fifth alerts,
            // and later samples in the same streak stop at the de-dup check.
            if (next < UnhealthyStreakThreshold) return;
            if (!_alertedContainers.Add(containerName)) return; // already alerted this streak
            try
            {
                // Resolve the sink inside a short scope (the BackgroundService's own scope is long-lived).
                using var scope = _scopeFactory.CreateScope();
                // With no sink registered nothing is sent, yet the warning below is still logged
                // and the container stays in the alerted set, so no further alert fires in this
                // streak.
                var sink = scope.ServiceProvider.GetService<IOpsAlertSink>();
                if (sink is not null)
                {
                    var title = "Container unhealthy: " + containerName;
                    var body = $"{containerName} has reported unhealthy for {next} consecutive samples " +
                               $"(~{TimeSpan.FromSeconds(next * 30).TotalMinutes:F0} min). " +
                               "Check the app's /health endpoint and its dependency status.";
                    sink.Notify(title, body, OpsAlertSeverity.Warning);
                }
                _logger.LogWarning("[Metrics] {Container} unhealthy streak={Streak} — OpsAlert raised", containerName, next);
            }
            catch (Exception ex)
            {
                // A failed notification is only logged; the container stays marked as alerted
                // until a healthy sample clears it.
                _logger.LogWarning(ex, "[Metrics] failed to raise the unhealthy-streak alert for {Container}", containerName);
            }
        }
    }

    /// <summary>
    /// Delete <c>metrics-*.jsonl</c> files whose date portion is older than
    /// <paramref name="retentionDays"/>. Date parse failures are skipped so
    /// a stray file doesn't crash the sweep; the datestamp in the
    /// <i>filename</i> is authoritative (not mtime), so
    /// retention survives noisier filesystem operations.
    /// </summary>
    internal static void PruneMetricsFilesInternal(string metricsDir, int retentionDays, DateTime utcNow)
    {
        // A missing directory is a no-op; the cutoff depends only on the arguments, since the
        // current time is passed in rather than read here.
        if (!Directory.Exists(metricsDir)) return;
        foreach (var file in Directory.EnumerateFiles(metricsDir, "metrics-*.jsonl"))
        {
            var name = Path.GetFileNameWithoutExtension(file); // metrics-20260101
            var datePart = name[("metrics-".Length)..];        // 20260101
            // Names whose remainder is not exactly a yyyyMMdd date, such as a suffixed copy, are
            // skipped and never deleted.
            if (!DateTime.TryParseExact(
                    datePart,
                    "yyyyMMdd",
                    null,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var stamp))
                continue;

            // Ages count whole UTC days: with retention 7, a file stamped seven days ago is kept
            // and one stamped eight days ago is deleted, so up to eight daily files remain,
            // counting today's.
            var ageDays = (utcNow.Date - stamp.Date).TotalDays;
            if (ageDays <= retentionDays) continue; // still in-window

            try { File.Delete(file); }
            catch { /* best-effort — a locked file just persists for the next sweep */ }
        }
    }

    /// <summary>
    /// Derive a container's CPU percentage (existing <c>CpuPercent</c> semantics, e.g. 250 = 2.5 cores) from two consecutive Docker cgroup CPU samples: the container's CPU delta over the host's total-CPU delta, scaled by the number of online CPUs. Returns 0 when the host delta is non-positive (no elapsed host time to measure against) or the container delta is negative — a freshly-created/restarted container legitimately yields the latter, so the metrics pass records 0.0 rather than a nonsense reading.
    /// </summary>
    internal static double ComputeCpuPercent(long cpuTotal, long preCpuTotal, long systemTotal, long preSystemTotal, int onlineCpus)
    {
        // Example: the container advances 50 units while the host total advances 200 across 4
        // online CPUs, giving 100 × 50 / 200 × 4 = 100, one full core.
        var cpuDelta = cpuTotal - preCpuTotal;
        var systemDelta = systemTotal - preSystemTotal;
        if (systemDelta <= 0 || cpuDelta < 0) return 0;
        // An onlineCpus value of zero or less is treated as 1.
        return Math.Round(100.0 * cpuDelta / systemDelta * Math.Max(onlineCpus, 1), 2);
    }
}

/// <summary>Typed shape for a single JSONL line — consumers read the JSONL directly.</summary>
public sealed record MetricsSampleLine(
    DateTime Ts,
    string Kind,
    string Name,
    double? CpuPercent,
    long? MemBytes,
    long? MemLimitBytes,
    string? State,
    string? Health);
