/*
 * Turns host metric samples into threshold alerts with the cut-offs the health dashboard shows:
 * CPU warns at 80% and is critical at 90%, memory at 85% and 95%, each disk at 80% and 90%. An
 * alert is raised only when a metric climbs to a higher level than at the previous sample, so a
 * host that stays hot does not raise the same alert every minute; falling back below a level arms
 * it again.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Platform.Domain.ValueObjects;

namespace BradeTro.Web.Services.Observability;

/// <summary>One alert produced by <see cref="HostMetricsThresholdEvaluator"/>.</summary>
public sealed record HostMetricsAlert(string Title, string Message, OpsAlertSeverity Severity);

/// <summary>
/// Stateful threshold check over successive samples; not thread-safe, the sampler calls it under
/// its own lock.
/// </summary>
public sealed class HostMetricsThresholdEvaluator
{
    private enum Level { Normal, Warning, Critical }

    /// <summary>Last level seen per metric key ("cpu", "memory", "disk:/mount").</summary>
    private readonly Dictionary<string, Level> _levels = new(StringComparer.Ordinal);

    public IReadOnlyList<HostMetricsAlert> Evaluate(SystemMetrics metrics)
    {
        var alerts = new List<HostMetricsAlert>();

        Check(alerts, "cpu", metrics.CpuUsagePercent, 80, 90,
            "CPU usage", $"CPU usage is at {metrics.CpuUsagePercent:F1}%.");
        Check(alerts, "memory", metrics.MemoryUsagePercent, 85, 95,
            "Memory usage", $"Memory usage is at {metrics.MemoryUsagePercent:F1}% ({metrics.UsedMemoryMb} of {metrics.TotalMemoryMb} MB).");

        var seenDisks = new HashSet<string>(StringComparer.Ordinal);
        foreach (var disk in metrics.Disks ?? new List<DiskInfo>())
        {
            var key = "disk:" + disk.MountPoint;
            seenDisks.Add(key);
            Check(alerts, key, disk.UsagePercent, 80, 90,
                $"Disk usage on {disk.MountPoint}", $"Disk {disk.MountPoint} ({disk.Device}) is {disk.UsagePercent}% full ({disk.Used} of {disk.Size} used).");
        }

        // A disk that is no longer reported starts from Normal if it comes back.
        foreach (var gone in _levels.Keys.Where(k => k.StartsWith("disk:", StringComparison.Ordinal) && !seenDisks.Contains(k)).ToList())
            _levels.Remove(gone);

        return alerts;
    }

    private void Check(List<HostMetricsAlert> alerts, string key, double value, double warnAt, double criticalAt, string title, string message)
    {
        var level = value >= criticalAt ? Level.Critical : value >= warnAt ? Level.Warning : Level.Normal;
        var previous = _levels.TryGetValue(key, out var p) ? p : Level.Normal;
        _levels[key] = level;

        if (level > previous)
        {
            var severity = level == Level.Critical ? OpsAlertSeverity.Critical : OpsAlertSeverity.Warning;
            alerts.Add(new HostMetricsAlert($"{title} {(level == Level.Critical ? "critical" : "high")}", message, severity));
        }
    }
}
