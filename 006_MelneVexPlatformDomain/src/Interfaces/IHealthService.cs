/*
 * Contract for host metrics, disk SMART status and reboot or shutdown.
 */
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Domain.Interfaces;

public interface IHealthService
{
    Task<SystemMetrics> GetSystemMetricsAsync();
    /// <summary>
    /// With no argument, the SMART query targets /dev/sda.
    /// </summary>
    Task<SmartDiskInfo> GetSmartStatusAsync(string device = "/dev/sda");
    Task<CommandResult> RebootAsync();
    Task<CommandResult> ShutdownAsync();
}
