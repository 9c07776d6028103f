/*
 * Runs a hosted loop that waits two minutes after start, then every six hours refreshes the
 * licence and logs a warning when it is missing, expired or due within 30 days. Each pass resolves
 * ILicenseService from a new DI scope, so any scoped dependencies are created and disposed per
 * check.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Infrastructure.Licensing;

public class LicenseExpiryCheckerService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<LicenseExpiryCheckerService> _logger;
    private readonly TimeSpan _checkInterval = TimeSpan.FromHours(6);

    public LicenseExpiryCheckerService(
        IServiceProvider serviceProvider,
        ILogger<LicenseExpiryCheckerService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If the host stops during this delay or the later one, the cancelled delay throws and the
        // loop ends without another check.
        await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var scope = _serviceProvider.CreateScope();
                var licenseService = scope.ServiceProvider.GetRequiredService<ILicenseService>();

                await licenseService.RefreshAsync();

                var license = licenseService.License;
                if (license is null || license.IsExpired)
                {
                    _logger.LogWarning("License is expired or missing. Edition features are disabled.");
                }
                else if (license.ExpiresAt < DateTimeOffset.UtcNow.AddDays(30))
                {
                    // Days truncates toward zero, so 29.9 days remaining logs 29 and 12 hours
                    // remaining logs 0.
                    var daysRemaining = (license.ExpiresAt - DateTimeOffset.UtcNow).Days;
                    _logger.LogWarning(
                        "License expires in {DaysRemaining} days (on {ExpiryDate}). Edition: {Edition}",
                        daysRemaining, license.ExpiresAt.ToString("yyyy-MM-dd"), licenseService.CurrentEdition);
                }
            }
            catch (Exception ex)
            {
                // Catching everything keeps the loop alive, and the check is simply retried after
                // the next interval.
                _logger.LogError(ex, "Error during license expiry check");
            }

            await Task.Delay(_checkInterval, stoppingToken);
        }
    }
}
