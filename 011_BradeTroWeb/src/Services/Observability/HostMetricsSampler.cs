/*
 * Samples host system metrics through a health service once a minute and keeps the latest reading
 * with its time. Each sample raises threshold alerts and notifies listeners. A single-slot
 * semaphore serializes the background loop with on-demand SampleNowAsync calls. Every sample also
 * writes a heartbeat timestamp file. At startup, before the first sample, that file's age is
 * checked, and a gap longer than 15 minutes is reported as an alert.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Domain.ValueObjects;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Services.Observability;

// Background heartbeat over IHealthService.GetSystemMetricsAsync(),
// matching the manual refresh. Keeps the last reading so /system/health can show
// "last sampled Ns ago" and avoid blocking on a fresh probe each page open.
public sealed class HostMetricsSampler : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Heartbeat age above which a startup is reported as a restart after downtime.
    /// </summary>
    private static readonly TimeSpan DowntimeThreshold = TimeSpan.FromMinutes(15);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOpsAlertSink _alerts;
    private readonly IConfiguration _configuration;
    private readonly ILogger<HostMetricsSampler> _logger;
    private readonly HostMetricsThresholdEvaluator _evaluator = new();
    /// <summary>
    /// Lets only one sample run at a time, whether it comes from the loop or from SampleNowAsync.
    /// </summary>
    private readonly SemaphoreSlim _sampleLock = new(1, 1);
    /// <summary>
    /// The loop's health service, which holds the previous /proc/stat reading for on-demand samples.
    /// </summary>
    private IHealthService? _healthService;

    public HostMetricsSampler(
        IServiceScopeFactory scopeFactory,
        IOpsAlertSink alerts,
        IConfiguration configuration,
        ILogger<HostMetricsSampler> logger)
    {
        _scopeFactory = scopeFactory;
        _alerts = alerts;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Null until the first sample succeeds; it is set before the heartbeat and alerts, so a
    /// failure in those still keeps the new reading.
    /// </summary>
    public SystemMetrics? Latest { get; private set; }

    public DateTimeOffset? LatestAtUtc { get; private set; }

    /// <summary>
    /// Raised on the sampling thread after every sample, manual ones included; handlers run before
    /// the sample call returns.
    /// </summary>
    public event Action? OnSampled;

    public async Task<SystemMetrics> SampleNowAsync(CancellationToken ct = default)
    {
        // Waits behind any sample in progress; cancelling ct while waiting throws before any
        // sampling.
        await _sampleLock.WaitAsync(ct);
        try
        {
            return await SampleInternalAsync(ct);
        }
        finally
        {
            _sampleLock.Release();
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Only "false" in any letter case disables the worker, and then no heartbeat is written
        // and no alerts are raised.
        if (string.Equals(_configuration["Workers:HostMetricsSampler:Enabled"], "false", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("[Workers] HostMetricsSampler disabled by config — /system/health will be static");
            return;
        }

        // One scope and health service serve every loop pass for the worker's whole run.
        using var scope = _scopeFactory.CreateScope();
        var healthService = _healthService = scope.ServiceProvider.GetRequiredService<IHealthService>();

        // The restart check must run before the first sample overwrites the heartbeat file.
        await SelfReportRestartAsync(stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _sampleLock.WaitAsync(stoppingToken);
                try
                {
                    await SampleInternalAsync(stoppingToken, healthService);
                }
                finally
                {
                    _sampleLock.Release();
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Any other error, including one from the health service, is logged and the loop
                // tries again after the interval.
                _logger.LogWarning(ex, "[HealthSampler] sample failed; retrying next interval.");
            }

            try
            {
                await Task.Delay(Interval, stoppingToken);
            }
            catch (TaskCanceledException)
            {
                return;
            }
        }
    }

    private async Task<SystemMetrics> SampleInternalAsync(CancellationToken ct, IHealthService? healthService = null)
    {
        // Manual calls come without a health service and take the loop's, or before the loop has
        // one, resolve one from a new scope.
        healthService ??= _healthService;
        using var ownedScope = healthService is null ? _scopeFactory.CreateScope() : null;
        if (healthService is null)
        {
            healthService = ownedScope!.ServiceProvider.GetRequiredService<IHealthService>();
        }

        var metrics = await healthService.GetSystemMetricsAsync();
        Latest = metrics;
        LatestAtUtc = DateTimeOffset.UtcNow;

        // Heartbeat and alert failures are caught here so they do not turn a good reading into a
        // failed sample.
        try
        {
            WriteHeartbeat();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[HealthSampler] heartbeat write failed.");
        }

        try
        {
            foreach (var alert in _evaluator.Evaluate(metrics))
            {
                _alerts.Notify(alert.Title, alert.Message, alert.Severity);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[HealthSampler] threshold evaluation failed.");
        }

        OnSampled?.Invoke();
        return metrics;
    }

    private string HeartbeatPath
    {
        get
        {
            // With no configured path the file is /data/state/health-heartbeat.txt.
            var dataPath = _configuration["MelneVex:DataPath"] ?? "/data";
            return Path.Combine(dataPath, "state", "health-heartbeat.txt");
        }
    }

    private void WriteHeartbeat()
    {
        var path = HeartbeatPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The round-trip "O" format is what SelfReportRestartAsync parses back with RoundtripKind.
        File.WriteAllText(path, DateTimeOffset.UtcNow.ToString("O"));
    }

    private async Task SelfReportRestartAsync(CancellationToken ct)
    {
        try
        {
            var path = HeartbeatPath;
            if (File.Exists(path))
            {
                var lastBeat = DateTimeOffset.Parse(File.ReadAllText(path).Trim().AsSpan(), null, System.Globalization.DateTimeStyles.RoundtripKind);
                var gap = DateTimeOffset.UtcNow - lastBeat;
                // For example, a last beat at 10:00 UTC and a start at 10:40 is a 40-minute gap,
                // which is over 15, so an Info alert reports "40 min"; a 10-minute gap sends
                // nothing.
                if (gap > DowntimeThreshold)
                {
                    _alerts.Notify(
                        "Platform restarted after a gap",
                        $"MelneVexCC was unreachable from {lastBeat.LocalDateTime:yyyy-MM-dd HH:mm} "
                        + $"to {DateTimeOffset.Now.LocalDateTime:HH:mm} ({(int)gap.TotalMinutes} min). "
                        + "If this was not a planned restart, check host power and connectivity.",
                        OpsAlertSeverity.Info);
                }
            }

            // Rewrites the heartbeat at once, so the next start measures from now even if the
            // first sample fails.
            WriteHeartbeat();
        }
        catch (Exception ex)
        {
            // A missing file skips the check. An unreadable or unparseable one lands here before
            // the rewrite, leaving the first successful sample to write a fresh heartbeat.
            _logger.LogWarning(ex, "[HealthSampler] startup self-report failed.");
        }

        await Task.CompletedTask;
    }
}
