/*
 * Runs as a hosted background loop that probes the web and sign-on services over HTTP on localhost
 * and stores one health record per service on each round. ExecuteAsync checks a configuration
 * switch and reports its state to the worker status registry. It then repeats
 * PerformHealthChecksAsync, recording either success or the error message of each round. Each
 * round opens its own DI scope for the database context, because the worker lives longer than any
 * single scope, and saves all records in one call. CheckServiceHealthAsync turns every failure
 * into false, so a down service is recorded rather than thrown.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Infrastructure.BackgroundServices;

public class HealthCheckWorker : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IWorkerStatusRegistry _workerStatus;
    private readonly ILogger<HealthCheckWorker> _logger;
    /// <summary>
    /// The delay starts only after a round ends, so a round's run time adds to the spacing between
    /// rounds.
    /// </summary>
    private readonly TimeSpan _checkInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Names must match keys in the port table in CheckServiceHealthAsync; any other name is
    /// recorded as unhealthy without a request being sent.
    /// </summary>
    private readonly List<string> _servicesToCheck = new()
    {
        "melnevex-web",
        "melnevex-sso"
    };

    public HealthCheckWorker(
        IServiceProvider serviceProvider,
        IWorkerStatusRegistry workerStatus,
        ILogger<HealthCheckWorker> logger)
    {
        _serviceProvider = serviceProvider;
        _workerStatus = workerStatus;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Health Check Worker started");

        // Config kill switch.
        var cfg = _serviceProvider.GetService<Microsoft.Extensions.Configuration.IConfiguration>();
        // Only the word "false", in any case, turns the worker off; a missing key or any other
        // value leaves it running.
        if (string.Equals(cfg?["Workers:HealthCheckWorker:Enabled"], "false", StringComparison.OrdinalIgnoreCase))
        {
            _workerStatus.Report(nameof(HealthCheckWorker), WorkerState.Disabled,
                "set Workers:HealthCheckWorker:Enabled=true to enable");
            _logger.LogInformation("[Workers] HealthCheckWorker disabled by config");
            return;
        }

        // Starting is reported and then immediately replaced by Running.
        _workerStatus.Report(nameof(HealthCheckWorker), WorkerState.Starting, "");
        _workerStatus.Report(nameof(HealthCheckWorker), WorkerState.Running,
            "probes melnevex-web/melnevex-sso /health every minute");

        while (!stoppingToken.IsCancellationRequested)
        {
            // Errors such as a failed save are logged and recorded here, so one bad round does not
            // end the loop.
            try
            {
                await PerformHealthChecksAsync();
                _workerStatus.RecordRun(nameof(HealthCheckWorker), null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during health check");
                _workerStatus.RecordRun(nameof(HealthCheckWorker), ex.Message);
            }

            await Task.Delay(_checkInterval, stoppingToken);
        }

        _workerStatus.Report(nameof(HealthCheckWorker), WorkerState.Stopped, "shutdown");
    }

    private async Task PerformHealthChecksAsync()
    {
        // A fresh scope per round gives each round its own database context, which is disposed
        // with the scope at the end of the method.
        using var scope = _serviceProvider.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();

        foreach (var serviceName in _servicesToCheck)
        {
            // The measured time covers the whole probe, timeout included, so a service that times
            // out shows about 5000 ms.
            var startTime = DateTime.UtcNow;
            var isHealthy = await CheckServiceHealthAsync(serviceName);
            var responseTime = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;

            // CheckedAt is taken after the probe, so it marks when the check finished, not when it
            // began.
            var record = new HealthCheckRecord
            {
                CheckedAt = DateTime.UtcNow,
                ServiceName = serviceName,
                IsHealthy = isHealthy,
                ResponseTimeMs = responseTime,
                ErrorMessage = isHealthy ? null : "Service not responding"
            };

            dbContext.HealthCheckRecords.Add(record);

            _logger.LogInformation(
                "Health check for {Service}: {Status}, Response: {ResponseTime}ms",
                serviceName,
                isHealthy ? "Healthy" : "Unhealthy",
                responseTime);
        }

        // One save per round: if it fails, none of that round's records are stored and the
        // exception reaches the loop's catch.
        await dbContext.SaveChangesAsync();
    }

    private async Task<bool> CheckServiceHealthAsync(string serviceName)
    {
        try
        {
            // The five-second timeout bounds each probe. A timeout or refused connection lands in
            // the catch and counts as unhealthy.
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var ports = new Dictionary<string, int>
            {
                { "melnevex-web", 5000 },
                { "melnevex-sso", 5001 }
            };

            if (!ports.TryGetValue(serviceName, out var port))
                return false;

            // Only a 2xx status counts as healthy; for example, a 503 reply gives false.
            var response = await httpClient.GetAsync($"http://localhost:{port}/health");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}
