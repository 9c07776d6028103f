/*
 * Background loop that keeps published host ports alive. After the agent process restarts, a
 * container can still be "running" while its loopback port forwarder is gone; every
 * PortWatch:IntervalSeconds this worker asks the infra registry to sweep for such containers and
 * restart them (the registry applies the PortWatch policy itself). A failed pass is logged and the
 * next one runs on schedule.
 */
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Periodically restarts running containers whose published host ports stopped listening.
/// </summary>
public sealed class PortForwardReconciler : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptionsMonitor<PortWatchOptions> _options;
    private readonly ILogger<PortForwardReconciler> _logger;

    public PortForwardReconciler(
        IServiceScopeFactory scopeFactory,
        IOptionsMonitor<PortWatchOptions> options,
        ILogger<PortForwardReconciler> logger)
    {
        _scopeFactory = scopeFactory;
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var options = _options.CurrentValue;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var registry = scope.ServiceProvider.GetRequiredService<IInfraRegistryService>();
                var restarted = await registry.ReconcileHostPortForwardsAsync(options, stoppingToken);
                if (restarted > 0)
                    _logger.LogInformation("[PortForward] restarted {Count} container(s) with dead host ports", restarted);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[PortForward] reconcile pass failed");
            }

            try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(5, options.IntervalSeconds)), stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }
}
