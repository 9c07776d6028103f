/*
 * Runs a loop until the host stops. Each pass opens a fresh DI scope, takes one SystemStatsService
 * snapshot, writes its CPU, memory and storage percentages as one batch through TimeSeriesService,
 * prunes expired rows, and then waits the interval. A configuration switch checked once at start
 * can turn the loop off. An exception in one pass is logged, and the next pass still runs.
 */
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Workers;

/// <summary>
/// 周期性把主機資源指標（CPU / 記憶體 / 磁碟使用率）寫入 TimeSeriesSamples 時序表，
/// 供儀表板的 metrics 折線圖使用。
///
/// 設計目標：
/// - 輕量：每 30 秒一次，寫三筆（cpu / memory / disk）。
/// - 容錯：取樣或寫入失敗時只記 warning log，絕不影響背景服務本身或 API 啟動。
/// - DI 友善：透過 IServiceScopeFactory 在每次循環建立新 scope，讓 SystemStatsService
///   與 TimeSeriesService 可以各自拿到 scoped 的相依性（例如 MelneVexDbContext）。
/// </summary>
public class MetricsRecorderWorker : BackgroundService
{
    /// <summary>
    /// The wait starts after each pass ends, so the cadence slips by the pass's duration; over the
    /// 7-day retention this keeps about 20,160 passes, or 60,480 rows.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<MetricsRecorderWorker> _logger;
    /// <summary>
    /// Optional; when it is null the worker stays enabled.
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration? _configuration;

    public MetricsRecorderWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<MetricsRecorderWorker> logger,
        Microsoft.Extensions.Configuration.IConfiguration? configuration = null)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _configuration = configuration;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Only the value "false", in any letter case, disables the worker; a missing key, "0" or
        // "no" leave it running, and returning ends the task without error.
        if (string.Equals(_configuration?["Workers:MetricsRecorderWorker:Enabled"], "false", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("[Workers] MetricsRecorderWorker disabled by config");
            return;
        }

        _logger.LogInformation("MetricsRecorderWorker started (interval: {Interval})", Interval);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Disposed at the end of each pass, so the scoped services and their DbContext are
                // rebuilt every time and no tracked entities carry over.
                using var scope = _scopeFactory.CreateScope();
                var stats = scope.ServiceProvider.GetRequiredService<SystemStatsService>();
                var ts = scope.ServiceProvider.GetRequiredService<TimeSeriesService>();
                var snapshot = stats.GetSnapshot();
                if (snapshot != null)
                {
                    var cpuPercent = snapshot.CpuUsage;
                    var memPercent = snapshot.MemoryPercent;
                    var storagePercent = snapshot.StoragePercent;

                    // The metric names "cpu", "memory" and "disk" and the source "host" are the
                    // keys GetRangeAsync filters on, so renaming them splits the history; the
                    // storage percentage is stored as "disk".
                    await ts.RecordBatchAsync(new[]
                    {
                        ("cpu", cpuPercent, (string?)"host", (string?)"%"),
                        ("memory", memPercent, (string?)"host", (string?)"%"),
                        ("disk", storagePercent, (string?)"host", (string?)"%"),
                    });

                    // Opportunistic prune so a long-running appliance doesn't grow
                    // TimeSeriesSamples forever. Cheap when nothing is expired.
                    await ts.PruneAsync();
                }
            }
            catch (Exception ex)
            {
                // Mostly catches failures in resolving services or taking the snapshot, since
                // RecordBatchAsync and PruneAsync log and swallow their own errors.
                _logger.LogWarning(ex, "MetricsRecorderWorker iteration failed");
            }

            try
            {
                // The token lets shutdown cut the wait short; Task.Delay then throws
                // TaskCanceledException, which ends the loop.
                await Task.Delay(Interval, stoppingToken);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
    }

    private static double ExtractCpuPercent(object snapshot)
    {
        var t = snapshot.GetType();
        var prop = t.GetProperty("CpuUsagePercent") ?? t.GetProperty("CpuPercent") ?? t.GetProperty("Cpu") ?? t.GetProperty("CpuUsage");
        return prop?.GetValue(snapshot) switch
        {
            double d => d,
            float f => f,
            int i => i,
            _ => 0.0,
        };
    }

    private static double ExtractMemoryUsedMb(object snapshot)
    {
        var t = snapshot.GetType();
        var prop = t.GetProperty("UsedMemoryMb") ?? t.GetProperty("MemoryUsedMb") ?? t.GetProperty("MemoryUsed");
        return prop?.GetValue(snapshot) switch
        {
            double d => d,
            long l => l,
            int i => i,
            _ => 0.0,
        };
    }

    private static double ExtractMemoryTotalMb(object snapshot)
    {
        var t = snapshot.GetType();
        var prop = t.GetProperty("TotalMemoryMb") ?? t.GetProperty("MemoryTotalMb") ?? t.GetProperty("MemoryTotal");
        return prop?.GetValue(snapshot) switch
        {
            double d => d,
            long l => l,
            int i => i,
            _ => 0.0,
        };
    }

    private static double ExtractDiskPercent(object snapshot)
    {
        var t = snapshot.GetType();
        var prop = t.GetProperty("DiskUsagePercent") ?? t.GetProperty("DiskPercent") ?? t.GetProperty("Disk") ?? t.GetProperty("StoragePercent");
        return prop?.GetValue(snapshot) switch
        {
            double d => d,
            float f => f,
            int i => i,
            _ => 0.0,
        };
    }
}
