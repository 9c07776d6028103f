/*
 * Makes sure the shared database role is in place when the host starts, by awaiting the Postgres
 * service's reconcile call once and logging what it reports. Host startup waits for this call, but
 * no failure, including cancellation, ever stops the host.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Boot reconciler.
///
/// At startup this hosted service calls
/// <see cref="IPostgresService.ReconcileMelnevexRoleAsync"/> so that
/// the Postgres 'melnevex' role exists with CREATEDB + CREATEROLE and
/// canonical privileges, and logs the outcome.
///
/// Failure mode: failures are logged, not thrown, so a transient Postgres
/// hiccup at boot doesn't take the platform down.
/// </summary>
public class MelnevexRoleReconciler : IHostedService
{
    private readonly IPostgresService _postgres;
    private readonly ILogger<MelnevexRoleReconciler> _logger;

    public MelnevexRoleReconciler(IPostgresService postgres, ILogger<MelnevexRoleReconciler> logger)
    {
        _postgres = postgres;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The host's startup token is passed through, so a cancelled startup surfaces as an
            // exception that the catch below logs as an error.
            var result = await _postgres.ReconcileMelnevexRoleAsync(cancellationToken);
            // Each reported action maps to a log level: created or updated are information,
            // skipped is a warning, failed is an error; any other value logs nothing.
            switch (result.Action)
            {
                case MelnevexRoleReconcileAction.Created:
                    _logger.LogInformation("[MelnevexRoleReconciler] Created 'melnevex' role with CREATEDB + CREATEROLE");
                    break;
                case MelnevexRoleReconcileAction.PasswordUpdated:
                    _logger.LogInformation("[MelnevexRoleReconciler] Re-applied canonical password + privileges to existing 'melnevex' role");
                    break;
                case MelnevexRoleReconcileAction.Skipped:
                    _logger.LogWarning("[MelnevexRoleReconciler] Skipped: {Reason}", result.Error ?? "no reason");
                    break;
                case MelnevexRoleReconcileAction.Failed:
                    _logger.LogError("[MelnevexRoleReconciler] Failed: {Error}", result.Error ?? "unknown error");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Safety net: an unexpected exception is logged and startup continues.
            _logger.LogError(ex, "[MelnevexRoleReconciler] Unexpected exception during startup reconcile");
        }
    }

    /// <summary>
    /// Nothing is undone on shutdown, since the reconcile work is complete once StartAsync returns.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
