/*
 * Runs once at host start to pull the control-plane backend setting from the environment into
 * SystemConfigService; stopping does nothing.
 */
using Microsoft.Extensions.Hosting;

namespace MelneVex.Platform.Services.Services
{
    public class ControlPlaneBackendReconciler : IHostedService
    {
        private readonly SystemConfigService _config;

        public ControlPlaneBackendReconciler(SystemConfigService config)
        {
            _config = config;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Any exception from the reconcile is discarded, so host startup continues even if the
            // sync fails.
            try { _config.ReconcileControlPlaneBackendFromEnvironment(); } catch { }
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
