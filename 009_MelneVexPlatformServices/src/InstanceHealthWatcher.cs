/*
 * Runs the per-instance health evaluation on a fixed interval and forwards whatever alerts it
 * returns to the operator sink and the log. ExecuteAsync waits 20 seconds, then calls
 * CheckOnceAsync in a loop until the host stops. Each pass takes the store and sink from a fresh
 * DI scope, while the evaluator is one long-lived instance shared by every pass.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services;

/// <summary>
/// Operator-alert driver for the per-instance health checks.
///
/// <para>Every interval it runs the snapshots held by <see cref="IInstanceHealthStore"/> through
/// <see cref="InstanceHealthAlertEvaluator"/>, which decides which alerts to raise. The watcher owns only
/// the loop and the side effects: where alerts go (<see cref="IOpsAlertSink"/>), when to run, and how
/// to log.</para>
/// </summary>
public sealed class InstanceHealthWatcher : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(20);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<InstanceHealthWatcher> _logger;
    private readonly TimeSpan _interval;
    /// <summary>
    /// The evaluator is created once with the watcher rather than per scope, so a single instance
    /// sees every pass in order.
    /// </summary>
    private readonly InstanceHealthAlertEvaluator _evaluator = new();

    public InstanceHealthWatcher(
        IServiceScopeFactory scopeFactory,
        IConfiguration config,
        ILogger<InstanceHealthWatcher> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;

        // A missing, non-numeric, zero or negative setting gives 30 seconds.
        _interval = TimeSpan.FromSeconds(
            int.TryParse(config["Metrics:IntervalSeconds"], out var sec) && sec > 0 ? sec : 30);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(StartupDelay, stoppingToken);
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
                _logger.LogWarning(ex, "[InstanceHealthAlert] pass failed: {Message}", ex.Message);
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

    /// <summary>
    /// One evaluation pass: read the diagnostic results the probe last recorded for every instance and emit
    /// any alerts.
    /// </summary>
    internal async Task CheckOnceAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var store = scope.ServiceProvider.GetRequiredService<IInstanceHealthStore>();
        // The sink is optional; when it is absent, alerts are still logged but not sent anywhere.
        var ops = scope.ServiceProvider.GetService<IOpsAlertSink>();

        var alerts = _evaluator.Evaluate(store.List());
        // Nothing is raised this pass; the scope is still disposed on return.
        if (alerts.Count == 0)
        {
            await Task.CompletedTask;
            return;
        }

        foreach (var alert in alerts)
        {
            if (alert.Resolved)
            {
                _logger.LogInformation("[InstanceHealthAlert] resolved: {Title}", alert.Title);
            }
            else
            {
                // Newlines in the message are replaced with spaces so each warning stays on one
                // log line; the sink still receives the original text.
                _logger.LogWarning("[InstanceHealthAlert] {Severity}: {Title} — {Message}",
                    alert.Severity, alert.Title, alert.Message.Replace('\n', ' '));
            }

            // Each alert's sink call is guarded separately, so one failure does not stop the
            // remaining alerts from being sent.
            try
            {
                ops?.Notify(alert.Title, alert.Message, alert.Severity);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[InstanceHealthAlert] failed to raise the alert for {InstanceId}", alert.InstanceId);
            }
        }

        await Task.CompletedTask;
    }
}
