/*
 * Turns background-worker health changes into operator alerts. It listens to the worker status
 * registry while the host runs: a worker that becomes Degraded raises a warning with its detail,
 * one that stops on its own (not paused or stopped by an operator) raises an error, and a worker
 * that returns to Running from Degraded raises a recovery notice. Other transitions are ignored.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Platform.Infrastructure.BackgroundServices;

namespace BradeTro.Web.Services.Observability;

/// <summary>
/// Connects <see cref="IWorkerStatusRegistry.Changed"/> to <see cref="IOpsAlertSink"/>.
/// </summary>
public sealed class WorkerStatusAlertConnector : IHostedService
{
    private readonly IWorkerStatusRegistry _registry;
    private readonly IOpsAlertSink _alerts;
    private readonly ILogger<WorkerStatusAlertConnector> _logger;

    public WorkerStatusAlertConnector(IWorkerStatusRegistry registry, IOpsAlertSink alerts, ILogger<WorkerStatusAlertConnector> logger)
    {
        _registry = registry;
        _alerts = alerts;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _registry.Changed += OnChanged;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _registry.Changed -= OnChanged;
        return Task.CompletedTask;
    }

    private void OnChanged(WorkerStatusChange change)
    {
        var before = change.Before.State;
        var after = change.After;
        if (before == after.State) return;

        try
        {
            switch (after.State)
            {
                case WorkerState.Degraded:
                    _alerts.Notify($"Worker degraded: {after.Name}",
                        string.IsNullOrWhiteSpace(after.Detail) ? after.LastError : after.Detail,
                        OpsAlertSeverity.Warning);
                    break;
                case WorkerState.Stopped when string.IsNullOrEmpty(after.LastControlAction):
                    _alerts.Notify($"Worker stopped: {after.Name}",
                        string.IsNullOrWhiteSpace(after.LastError) ? after.Detail : after.LastError,
                        OpsAlertSeverity.Error);
                    break;
                case WorkerState.Running when before == WorkerState.Degraded:
                    _alerts.Notify($"Worker recovered: {after.Name}", after.Detail, OpsAlertSeverity.Success);
                    break;
            }
        }
        catch (Exception ex)
        {
            // The registry raises the event on the reporting worker's thread; an alert failure
            // must not break that worker.
            _logger.LogWarning(ex, "[Workers] Alert for {Worker} failed.", after.Name);
        }
    }
}
