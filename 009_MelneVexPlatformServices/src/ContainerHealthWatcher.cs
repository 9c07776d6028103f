/*
 * Polls the runtime's container list on a fixed interval and raises an operator alert when a
 * managed container has reported unhealthy for a configured number of consecutive passes.
 * ExecuteAsync waits briefly, then calls CheckOnceAsync repeatedly, and each pass opens its own DI
 * scope for the runtime and alert services. Streak counts live in instance fields, so they carry
 * over between passes for the life of the service. A container that has already been alerted on is
 * remembered, so it raises at most one alert.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services;

public sealed class ContainerHealthWatcher : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ContainerHealthWatcher> _logger;
    /// <summary>
    /// Both settings fall back when missing, non-numeric, zero or negative: "0" or "abc" gives 30
    /// seconds and a streak threshold of 5.
    /// </summary>
    private readonly TimeSpan _interval;
    private readonly int _streakThreshold;
    /// <summary>
    /// Counts consecutive unhealthy passes per container name; the entry is removed when the
    /// container next reports healthy.
    /// </summary>
    private readonly Dictionary<string, int> _unhealthyStreaks = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the names already alerted on. Entries are only ever added, so a container that
    /// recovers and then fails again raises no second alert.
    /// </summary>
    private readonly HashSet<string> _alertedContainers = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public ContainerHealthWatcher(
        IServiceScopeFactory scopeFactory,
        IConfiguration config,
        ILogger<ContainerHealthWatcher> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;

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
            // The first pass waits 10 seconds; a stop request during that wait ends the service
            // without checking.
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
                await CheckOnceAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[ContainerHealth] pass failed: {Message}", ex.Message);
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

    internal async Task CheckOnceAsync(CancellationToken ct)
    {
        // Scoped services are resolved per pass because a hosted service is a singleton; the scope
        // is disposed when the pass ends.
        using var scope = _scopeFactory.CreateScope();
        var docker = scope.ServiceProvider.GetRequiredService<IDockerRuntimeService>();
        // The alert sink is optional: when none is registered, opsAlerts is null and alerts are
        // only logged.
        var opsAlerts = scope.ServiceProvider.GetService<IOpsAlertSink>();

        var containers = await docker.ListContainersAsync(null, null, true, ct);
        foreach (var container in containers)
        {
            // Only containers whose names begin with the managed prefix, compared
            // case-sensitively, are tracked.
            if (!container.Name.StartsWith("melnevex-", StringComparison.Ordinal))
            {
                continue;
            }

            if (!string.Equals(container.State, "running", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Health is read from the status text. A container without a healthcheck shows neither
            // marker and is skipped, which leaves its streak untouched.
            var isHealthy = container.Status?.Contains("(healthy)", StringComparison.OrdinalIgnoreCase) ?? false;
            var isUnhealthy = container.Status?.Contains("(unhealthy)", StringComparison.OrdinalIgnoreCase) ?? false;
            if (!isHealthy && !isUnhealthy)
            {
                continue; // transient state — no healthz result yet
            }

            if (isHealthy)
            {
                if (_unhealthyStreaks.Remove(container.Name))
                {
                    _logger.LogInformation("[ContainerHealth] {Container} recovered from unhealthy streak", container.Name);
                }
                continue;
            }

            // A missing entry counts as 0, so the first unhealthy pass gives a streak of 1.
            var streak = _unhealthyStreaks.GetValueOrDefault(container.Name) + 1;
            _unhealthyStreaks[container.Name] = streak;

            // With a threshold of 5, passes 1 to 4 only count. On pass 5 Add succeeds and the
            // alert fires; on later passes Add returns false, so nothing repeats.
            if (streak < _streakThreshold || !_alertedContainers.Add(container.Name))
            {
                continue;
            }

            _logger.LogWarning(
                "[ContainerHealth] {Container} unhealthy for {Streak} consecutive samples — operator alert due",
                container.Name, streak);
            await RaiseUnhealthyAlertAsync(container.Name, opsAlerts);
        }
    }

    private async Task RaiseUnhealthyAlertAsync(string containerName, IOpsAlertSink? opsAlerts)
    {
        // Sink failures are caught and logged, so one failed alert does not abort the rest of the
        // pass.
        try
        {
            opsAlerts?.Notify(
                $"Container unhealthy: {containerName}",
                $"The container's Docker healthcheck has been failing. Check the app's /health endpoint and its dependency status.",
                OpsAlertSeverity.Warning);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[ContainerHealth] failed to raise the unhealthy-streak alert for {Container}", containerName);
        }
    }
}
