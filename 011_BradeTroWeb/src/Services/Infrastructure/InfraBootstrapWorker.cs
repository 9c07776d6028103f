/*
 * Runs once after startup: it waits 15 seconds, loads the saved infrastructure definitions and
 * asks the registry to make sure each service is running, logging every result. One scope serves
 * the whole run, and with no definitions it logs a note and stops.
 */
using MelneVex.Platform.Services.Services;

namespace BradeTro.Web.Services.Infrastructure;

/// <summary>
/// Ensures saved infra services are running on admin startup (design 072), so a
/// host restart/redeploy doesn't leave NATS/Redis/Postgres-down until someone
/// opens the Infra page.
/// </summary>
public sealed class InfraBootstrapWorker : BackgroundService
{
    // Let the web host bind first; infra is independent but not urgent.
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(15);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<InfraBootstrapWorker> _logger;

    public InfraBootstrapWorker(IServiceScopeFactory scopeFactory, ILogger<InfraBootstrapWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation during the delay ends the worker before any service is touched.
        try { await Task.Delay(StartupDelay, stoppingToken); }
        catch (OperationCanceledException) { return; }

        using var scope = _scopeFactory.CreateScope();
        var registry = scope.ServiceProvider.GetRequiredService<IInfraRegistryService>();
        try
        {
            // A failure while loading the definitions lands in the outer catch and ends the run
            // with an error log.
            var defs = await registry.GetAllDefinitionsAsync();
            if (defs.Count == 0)
            {
                _logger.LogInformation("[infra-bootstrap] no infra definitions saved yet — skipping (define infra via the setup wizard or the Infra page)");
                return;
            }

            _logger.LogInformation("[infra-bootstrap] ensuring {Count} infra service(s) are running...", defs.Count);
            foreach (var (type, def) in defs)
            {
                // Stopping the host skips the remaining services; the one already in progress gets
                // the same token.
                if (stoppingToken.IsCancellationRequested) break;
                try
                {
                    // Progress lines from the registry go to debug logging; a failed result is
                    // logged as a warning with its error, or "unknown error" when none is given,
                    // and the loop moves on.
                    var r = await registry.EnsureRunningAsync(type, def, line => _logger.LogDebug("[infra-bootstrap] {Line}", line), stoppingToken);
                    if (r.Passed) _logger.LogInformation("[infra-bootstrap] {Type}: ok", type);
                    else _logger.LogWarning("[infra-bootstrap] {Type}: FAILED — {Error}", type, r.Error ?? "unknown error");
                }
                catch (Exception ex) // never let one broken service abort the rest
                {
                    _logger.LogError(ex, "[infra-bootstrap] {Type}: exception during EnsureRunning", type);
                }
            }
            _logger.LogInformation("[infra-bootstrap] done");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[infra-bootstrap] infra bootstrap failed");
        }
    }
}
