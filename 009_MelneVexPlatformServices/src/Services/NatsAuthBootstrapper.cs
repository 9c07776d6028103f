/*
 * Runs a single one-shot job after a fixed pause. It opens a DI scope, asks the infra registry
 * service to apply the users, logs the returned status text and passes it to the ops alert sink as
 * an informational notice. Both services are looked up optionally, so a host without them skips
 * the work. Cancellation ends the job quietly at either stage, while any other failure becomes a
 * warning log plus a critical alert raised from a fresh scope.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Hosted service that applies the current NATS users registry
/// (<see cref="NatsUserRegistry"/>: admin user + every catalogued app
/// instance's NATS credentials) once after startup.
///
/// Waits for the platform's own startup work first, then runs one apply.
/// The apply is non-critical: a failure is logged and raised as an ops alert
/// pointing at the 'Apply NATS users' action for a retry.
/// </summary>
public sealed class NatsAuthBootstrapper : BackgroundService
{
    /// <summary>
    /// A fixed 15-second wait counted from when the host starts this service; it is not tied to any
    /// readiness signal.
    /// </summary>
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(15);
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<NatsAuthBootstrapper> _logger;

    public NatsAuthBootstrapper(IServiceScopeFactory scopeFactory, ILogger<NatsAuthBootstrapper> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Let the host's startup work settle before writing the conf.
        try { await Task.Delay(StartupDelay, stoppingToken); }
        catch (OperationCanceledException) { return; }

        try
        {
            // Services are resolved from a per-run scope, so any scoped dependencies are disposed
            // when this block exits.
            using var scope = _scopeFactory.CreateScope();
            var infra = scope.ServiceProvider.GetService<IInfraRegistryService>();
            if (infra is null)
            {
                _logger.LogInformation("[NatsAuth] IInfraRegistryService not available — skipping the users-conf bootstrap.");
                return;
            }
            var status = await infra.ApplyNatsUsersAsync(stoppingToken);
            _logger.LogInformation("[NatsAuth] bootstrap: {Status}", status);
            var alertSink = scope.ServiceProvider.GetService<IOpsAlertSink>();
            alertSink?.Notify("NATS authentication applied", status, OpsAlertSeverity.Info);
        }
        catch (OperationCanceledException) { /* shutting down */ }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[NatsAuth] bootstrap failed (non-fatal — install/undeploy hooks and the admin button re-apply).");
            try
            {
                // A new scope is needed because the first one was already disposed when the try
                // block unwound. A failure to raise the alert is only logged, so it never escapes
                // ExecuteAsync.
                using var scope = _scopeFactory.CreateScope();
                var alertSink = scope.ServiceProvider.GetService<IOpsAlertSink>();
                alertSink?.Notify("NATS authentication bootstrap failed", $"{ex.Message} — use the 'Apply NATS users' action on the App Event Routing page to retry.", OpsAlertSeverity.Critical);
            }
            catch (Exception alertEx)
            {
                _logger.LogError(alertEx, "[NatsAuth] failed to raise the bootstrap-failure alert.");
            }
        }
    }
}
