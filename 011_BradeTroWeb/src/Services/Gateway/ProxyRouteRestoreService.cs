/*
 * At host start, resolves the deployer and route services from a new DI scope and puts back the
 * routes the in-memory table lost. Deployed container apps go first, through
 * ProxyConfigService.RestoreRoutes, then proxy targets, then external apps one at a time through
 * AddAppRoute. Because AddAppRoute replaces any route holding the same host, an external app
 * restored last wins over an earlier route for that host.
 */
using MelneVex.Platform.Services.Services;

namespace BradeTro.Web.Services.Gateway;

/// <summary>
/// Restores proxy routes for deployed apps on startup
/// </summary>
public class ProxyRouteRestoreService : IHostedService
{
    private readonly IServiceProvider _sp;
    private readonly ILogger<ProxyRouteRestoreService> _logger;

    public ProxyRouteRestoreService(IServiceProvider sp, ILogger<ProxyRouteRestoreService> logger)
    {
        _sp = sp;
        _logger = logger;
    }

    /// <summary>
    /// Each later step has its own try, so one failing source does not stop the others. The outer
    /// catch covers the deployer lookup and the container restore. Every exception is logged and
    /// swallowed, so startup continues with whatever routes were restored.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        try
        {
            using var scope = _sp.CreateScope();
            var appDeployer = scope.ServiceProvider.GetRequiredService<IAppDeployer>();
            var proxyConfig = scope.ServiceProvider.GetRequiredService<ProxyConfigService>();

            var deployedApps = await appDeployer.GetDeployedAppsAsync();
            _logger.LogInformation("Found {Count} deployed apps, restoring proxy routes", deployedApps.Count);

            proxyConfig.RestoreRoutes(deployedApps);

            try
            {
                var proxyTargetService = scope.ServiceProvider.GetRequiredService<ProxyTargetService>();
                await proxyTargetService.RestoreRoutesAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to restore proxy-target routes (container routes already restored above)");
            }

            try
            {
                var externalAppService = scope.ServiceProvider.GetRequiredService<ExternalAppService>();
                var externalRoutes = await externalAppService.GetRoutesForRestore(ct);
                foreach (var r in externalRoutes)
                {
                    proxyConfig.AddAppRoute(r.Slug, r.Host, r.Destination);
                    _logger.LogInformation("Restored external-app proxy route '{Host}' → '{Dest}'", r.Host, r.Destination);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to restore external-app proxy routes");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restore proxy routes on startup");
        }
    }

    /// <summary>
    /// Nothing to undo on stop, since the routes exist only in ProxyConfigService's in-memory
    /// snapshot.
    /// </summary>
    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
