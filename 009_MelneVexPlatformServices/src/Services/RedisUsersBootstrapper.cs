/*
 * Runs a one-shot background task that waits, resolves the infra registry from a fresh DI scope,
 * applies the redis ACL users, and reports the result to the log and an optional alert sink.
 * Exceptions other than cancellation are caught and logged, so ExecuteAsync does not fault the
 * host.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Applies the shared-redis ACL users once, shortly after the host starts, through
/// <c>ApplyRedisUsersAsync</c>. A failure is logged and raised as an ops alert but
/// never stops the host.
/// </summary>
public sealed class RedisUsersBootstrapper : BackgroundService
{
    /// <summary>
    /// If cancellation arrives during this wait, the task ends quietly and applies nothing.
    /// </summary>
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(35);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<RedisUsersBootstrapper> _logger;

    public RedisUsersBootstrapper(IServiceScopeFactory scopeFactory, ILogger<RedisUsersBootstrapper> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Let the datastores and the rest of the host come up first; this is
        // not a boot-critical action.
        try { await Task.Delay(StartupDelay, stoppingToken); }
        catch (OperationCanceledException) { return; }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            // GetService returns null for a missing registration, so the absence is handled as a
            // skip rather than an error.
            var registry = scope.ServiceProvider.GetService<IInfraRegistryService>();
            if (registry is null)
            {
                _logger.LogInformation("[RedisUsers] IInfraRegistryService not available — skipping the users-conf bootstrap.");
                return;
            }

            // Because the stopping token is passed on, a shutdown mid-apply lands in the
            // OperationCanceledException catch and raises no alert.
            var result = await registry.ApplyRedisUsersAsync(stoppingToken);
            _logger.LogInformation("[RedisUsers] bootstrap: {Status}", result);
            var alert = scope.ServiceProvider.GetService<IOpsAlertSink>();
            // The sink is optional; with none registered, the null-conditional call does nothing.
            alert?.Notify("Redis users applied", result, OpsAlertSeverity.Info);
        }
        catch (OperationCanceledException) { /* shutdown */ }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[RedisUsers] bootstrap failed (non-fatal — install hooks and the reconciler re-apply).");
            try
            {
                // The first scope was disposed when the exception left the try block, so a new
                // scope is needed to resolve the sink.
                using var scope = _scopeFactory.CreateScope();
                var alert = scope.ServiceProvider.GetService<IOpsAlertSink>();
                alert?.Notify(
                    "Redis users bootstrap failed",
                    $"{ex.Message} — the reconciler re-applies ACL users within one interval.",
                    OpsAlertSeverity.Error);
            }
            catch (Exception alertEx)
            {
                // Alert failures are only logged, so they cannot escape this catch block.
                _logger.LogError(alertEx, "[RedisUsers] failed to raise the bootstrap-failure alert.");
            }
        }
    }
}
