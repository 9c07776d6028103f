/*
 * Point-in-time resource figures: CPU and memory usage plus per-disk and per-interface details.
 */
namespace MelneVex.Platform.Domain.ValueObjects;

public record SystemMetrics(
    double CpuUsagePercent,
    long TotalMemoryMb,
    long UsedMemoryMb,
    long AvailableMemoryMb,
    double MemoryUsagePercent,
    List<DiskInfo> Disks,
    List<NetworkInterfaceStats> NetworkInterfaces
);

/// <summary>
/// Size, Used and Available are kept as text as given, while only UsagePercent is numeric.
/// </summary>
public record DiskInfo(
    string Device,
    string MountPoint,
    string Size,
    string Used,
    string Available,
    int UsagePercent
);
