/*
 * Runs a disk health check 30 seconds after startup and then every 30 minutes until the host stops
 * it. Each check sorts the disks reported by DiskHealthService into critical, degrading, warning
 * or healthy buckets, logs each bucket at its own level, and sends the status display either a
 * critical alert or an all-clear. The buckets are built in order, and each later one excludes
 * disks already placed, so a disk lands in at most one. Failures in a check or on the display are
 * logged without stopping the loop.
 */
using MelneVex.Platform.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Background service that periodically monitors disk health (SMART) and displays alerts on OLED.
/// Runs every 30 minutes and alerts when disks show signs of failure.
/// </summary>
public class DiskHealthMonitorService : BackgroundService
{
    private readonly DiskHealthService _diskHealthService;
    private readonly OledService _oledService;
    private readonly ILogger<DiskHealthMonitorService> _logger;
    /// <summary>
    /// Fixed wait between the end of one check and the start of the next, so the real period grows
    /// by however long a check takes.
    /// </summary>
    private readonly TimeSpan _checkInterval = TimeSpan.FromMinutes(30);

    public DiskHealthMonitorService(
        DiskHealthService diskHealthService,
        OledService oledService,
        ILogger<DiskHealthMonitorService> logger)
    {
        _diskHealthService = diskHealthService;
        _oledService = oledService;
        _logger = logger;
    }

    /// <summary>
    /// A cancellation during the 30 second start delay throws out of this method before the loop
    /// begins, so the stop message below is logged only when cancellation comes after that delay.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("[DiskHealthMonitor] Service started. Checking every {Interval} minutes.", _checkInterval.TotalMinutes);

        // Wait 30 seconds for system to stabilize
        await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The check is not given the stopping token, so a check already running completes
                // before shutdown is noticed; an exception from it is logged and the next cycle
                // still runs.
                await PerformHealthCheckAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DiskHealthMonitor] Error during disk health check: {Message}", ex.Message);
            }

            try
            {
                await Task.Delay(_checkInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        _logger.LogInformation("[DiskHealthMonitor] Service stopped.");
    }

    private async Task PerformHealthCheckAsync()
    {
        _logger.LogInformation("[DiskHealthMonitor] Starting disk health check...");

        var healthData = await _diskHealthService.GetAllDiskHealthAsync();

        // An empty list, which is also what a failed disk listing yields, ends the check without
        // touching the display.
        if (healthData.Count == 0)
        {
            _logger.LogInformation("[DiskHealthMonitor] No disks found.");
            return;
        }

        // Check for critical issues
        var criticalDisks = healthData.Where(d =>
            d.OverallStatus == "FAILED" ||
            d.ReallocatedSectors > 100 ||
            d.CurrentPendingSectors > 100 ||
            d.OfflineUncorrectable > 100 ||
            d.Temperature > 60
        ).ToList();

        // The critical rule above matches a FAILED status, more than 100 of any of the three
        // sector counts, or a temperature over 60. Degrading takes any other status except PASSED
        // or UNKNOWN that is not already critical.
        var degradingDisks = healthData.Where(d =>
            d.OverallStatus != "FAILED" &&
            d.OverallStatus != "PASSED" &&
            d.OverallStatus != "UNKNOWN" &&
            !criticalDisks.Contains(d)
        ).ToList();

        // Warnings need a PASSED status plus any nonzero sector count or a temperature over 55, so
        // a clean PASSED disk at 58 degrees is a warning while one at 61 is critical. An UNKNOWN
        // disk under the critical limits fits no bucket and is counted as healthy.
        var warningDisks = healthData.Where(d =>
            d.OverallStatus == "PASSED" &&
            (d.ReallocatedSectors > 0 ||
             d.CurrentPendingSectors > 0 ||
             d.OfflineUncorrectable > 0 ||
             d.Temperature > 55) &&
            !criticalDisks.Contains(d) &&
            !degradingDisks.Contains(d)
        ).ToList();

        // Log results
        if (criticalDisks.Any())
        {
            var diskDescriptions = string.Join(", ", criticalDisks.Select(d => d.Device));
            _logger.LogWarning("[DiskHealthMonitor] CRITICAL: {Count} disk(s) need immediate attention: {Disks}",
                criticalDisks.Count, diskDescriptions);

            foreach (var disk in criticalDisks)
            {
                _logger.LogWarning(
                    "[DiskHealthMonitor] CRITICAL disk {Device}: Status={Status}, Reallocated={Reallocated}, Pending={Pending}, Uncorrectable={Uncorrectable}, Temp={Temp}C",
                    disk.Device, disk.OverallStatus, disk.ReallocatedSectors, disk.CurrentPendingSectors, disk.OfflineUncorrectable, disk.Temperature);
            }

            // Display on OLED
            try
            {
                // Strips the path prefix, so /dev/sda shows as sda; with more than one critical
                // disk only the count is shown, for example 3 DISKS!.
                var firstDisk = criticalDisks.First().Device.Replace("/dev/", "");
                var displayMsg = criticalDisks.Count > 1 ? $"{criticalDisks.Count} DISKS!" : firstDisk;
                await _oledService.DisplayAsync("DISK CRITICAL!", displayMsg);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DiskHealthMonitor] Failed to display OLED alert for critical disk");
            }
        }

        if (degradingDisks.Any())
        {
            foreach (var disk in degradingDisks)
            {
                _logger.LogWarning(
                    "[DiskHealthMonitor] DEGRADING disk {Device}: Status={Status}, Model={Model}",
                    disk.Device, disk.OverallStatus, disk.Model);
            }
        }

        if (warningDisks.Any())
        {
            foreach (var disk in warningDisks)
            {
                _logger.LogInformation(
                    "[DiskHealthMonitor] Warning disk {Device}: Reallocated={Reallocated}, Pending={Pending}, Uncorrectable={Uncorrectable}, Temp={Temp}C",
                    disk.Device, disk.ReallocatedSectors, disk.CurrentPendingSectors, disk.OfflineUncorrectable, disk.Temperature);
            }
        }

        // The buckets are disjoint, so 5 disks with 1 critical, 0 degrading and 2 warnings give 2
        // healthy.
        var healthyCount = healthData.Count - criticalDisks.Count - degradingDisks.Count - warningDisks.Count;
        _logger.LogInformation(
            "[DiskHealthMonitor] Check complete: {Total} disks - {Healthy} healthy, {Warnings} warnings, {Degrading} degrading, {Critical} critical",
            healthData.Count, healthyCount, warningDisks.Count, degradingDisks.Count, criticalDisks.Count);

        // Update OLED with disk count if all healthy
        if (!criticalDisks.Any() && !degradingDisks.Any())
        {
            // The all-clear depends only on the critical and degrading buckets being empty, so
            // disks with warnings still produce DISK OK.
            try
            {
                await _oledService.DisplayAsync("DISK OK", $"{healthData.Count} disks healthy");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[DiskHealthMonitor] Failed to display OLED status");
            }
        }
    }
}
