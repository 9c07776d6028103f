/*
 * Samples CPU and memory for each running managed container on a fixed interval and writes them as
 * time-series points. It also raises an operator alert when a container's healthcheck has reported
 * unhealthy for a configured number of consecutive passes. ExecuteAsync waits, then calls
 * CollectOnceAsync in a loop, and each pass builds a DI scope for the runtime, time-series and
 * alert services. Streak counts are kept in an instance dictionary across passes and cleared per
 * container when it reports healthy, so each new unhealthy streak can alert again.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Platform.Services.Container;
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services;

public sealed class ContainerMetricsRecorder : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ContainerMetricsRecorder> _logger;
    private readonly TimeSpan _interval;
    private readonly int _streakThreshold;
    private readonly Dictionary<string, int> _unhealthyStreaks = new(StringComparer.Ordinal);
    private readonly HashSet<string> _alertedContainers = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public ContainerMetricsRecorder(
        IServiceScopeFactory scopeFactory,
        IConfiguration config,
        ILogger<ContainerMetricsRecorder> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;

        // Non-numeric, zero or negative settings fall back to 30 seconds and a threshold of 5.
        _interval = TimeSpan.FromSeconds(
            int.TryParse(config["Metrics:IntervalSeconds"], out var sec) && sec > 0 ? sec : 30);
        _streakThreshold = int.TryParse(config["Metrics:UnhealthyStreakAlert"], out var streak) && streak > 0
            ? streak
            : 5;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Sampling starts after a 10-second delay; stopping during that delay exits before any
            // sampling.
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CollectOnceAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[ContainerMetrics] pass failed: {Message}", ex.Message);
            }

            try
            {
                await Task.Delay(_interval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    internal async Task CollectOnceAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var docker = scope.ServiceProvider.GetRequiredService<IDockerRuntimeService>();
        var timeSeries = scope.ServiceProvider.GetRequiredService<TimeSeriesService>();
        // The sink is optional: with none registered, streak alerts are only logged.
        var opsAlerts = scope.ServiceProvider.GetService<IOpsAlertSink>();

        var containers = await docker.ListContainersAsync(null, null, true, ct);
        foreach (var container in containers)
        {
            if (!container.Name.StartsWith("melnevex-", StringComparison.Ordinal))
            {
                continue;
            }

            // Stopped or exited containers are skipped entirely, so they get no metrics and no
            // change to their streak.
            if (!string.Equals(container.State, "running", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var isHealthy = container.Status?.Contains("(healthy)", StringComparison.OrdinalIgnoreCase) ?? false;
            var isUnhealthy = container.Status?.Contains("(unhealthy)", StringComparison.OrdinalIgnoreCase) ?? false;

            DockerContainerStatsSummary? stats = null;
            // A stats failure for one container is logged at debug level and only skips its
            // metrics; health tracking for that container still runs.
            try
            {
                stats = await docker.GetContainerStatsAsync(container.Id, ct);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "[ContainerMetrics] stats failed for {Container}", container.Name);
            }

            if (stats is not null)
            {
                // Each container gets two points, tagged with its name: CPU percent as reported,
                // and memory converted from bytes to MB and rounded to two places. For example,
                // 52,428,800 bytes gives 50.0 MB.
                await timeSeries.RecordBatchAsync(new[]
                {
                    ("container_cpu", stats.CpuPercent, (string?)container.Name, (string?)"%"),
                    ("container_mem_mb",
                     Math.Round(stats.MemoryUsageBytes / 1024.0 / 1024.0, 2), container.Name, "MB"),
                });
            }

            if (isUnhealthy)
            {
                // A missing entry counts as 0, so the first unhealthy pass yields 1.
                var streak = _unhealthyStreaks.GetValueOrDefault(container.Name) + 1;
                _unhealthyStreaks[container.Name] = streak;

                // Testing equality rather than greater-or-equal makes the alert fire once per
                // streak. With a threshold of 5 it fires on the fifth consecutive unhealthy pass
                // but not on the sixth or later.
                if (streak == _streakThreshold)
                {
                    _logger.LogWarning(
                        "[ContainerMetrics] {Container} unhealthy for {Streak} consecutive samples — raising alert",
                        container.Name, streak);
                    try
                    {
                        opsAlerts?.Notify(
                            $"Container unhealthy: {container.Name}",
                            $"{container.Name} has reported unhealthy for {streak} consecutive samples " +
                                $"(~{streak * 30} seconds). Check the app's /health endpoint and its dependency status.",
                            OpsAlertSeverity.Warning);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "[ContainerMetrics] failed to raise the unhealthy-streak alert for {Container}", container.Name);
                    }
                }
            }
            else if (isHealthy && _unhealthyStreaks.ContainsKey(container.Name))
            {
                _unhealthyStreaks.Remove(container.Name);
                _logger.LogInformation("[ContainerMetrics] {Container} recovered from unhealthy streak", container.Name);
            }
        }
    }

}
