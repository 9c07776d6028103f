/*
 * Gathers Linux host health: CPU and memory from /proc files, disk usage from df, per-interface
 * traffic from /proc/net/dev, and SMART health through smartctl with sudo, plus reboot and
 * shutdown commands. GetSystemMetricsAsync starts the four collectors together and merges their
 * results into one SystemMetrics. CPU percentage and network rates are differences between
 * consecutive calls, so the instance keeps the previous sample in fields. The first call after
 * construction therefore reports zero for both. Most collector errors become zero or empty values
 * rather than exceptions.
 */
using System.Text.RegularExpressions;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Application.Services;

public class HealthService : IHealthService
{
    private readonly ISystemExecutor _executor;
    /// <summary>
    /// Unix milliseconds of the previous network sample; zero means there is none yet, and that
    /// suppresses rate calculation.
    /// </summary>
    private long _lastNetworkSampleTime;
    /// <summary>
    /// Idle-plus-iowait ticks and total ticks from the previous CPU read, which form the baseline
    /// for the next delta.
    /// </summary>
    private long _lastCpuIdle;
    private long _lastCpuTotal;
    /// <summary>
    /// Raw counters from the previous network sample, matched to new readings by interface name.
    /// </summary>
    private List<NetworkInterfaceStats> _lastNetworkStats = new();
    /// <summary>
    /// Stays true until the first successful parse of /proc/stat, which only records a baseline.
    /// </summary>
    private bool _cpuFirstRead = true;

    public HealthService(ISystemExecutor executor)
    {
        _executor = executor;
    }

    public async Task<SystemMetrics> GetSystemMetricsAsync()
    {
        // CPU reading is blocking file IO, so it runs on the thread pool. GetMemoryUsageAsync has
        // no real awaits and has already finished when it returns its task.
        var cpuTask = Task.Run(() => GetCpuUsage());
        var memoryTask = GetMemoryUsageAsync();
        var diskTask = GetDiskUsageAsync();
        var networkTask = GetNetworkStatsAsync();

        // All four tasks complete before any .Result is read, so those reads do not block.
        await Task.WhenAll(cpuTask, memoryTask, diskTask, networkTask);

        return new SystemMetrics(
            CpuUsagePercent: cpuTask.Result,
            TotalMemoryMb: memoryTask.Result.TotalMb,
            UsedMemoryMb: memoryTask.Result.UsedMb,
            AvailableMemoryMb: memoryTask.Result.AvailableMb,
            MemoryUsagePercent: memoryTask.Result.UsagePercent,
            Disks: diskTask.Result,
            NetworkInterfaces: networkTask.Result
        );
    }

    /// <summary>
    /// This method is public and changes the shared baseline, so an outside call between two metric
    /// calls shortens the interval the next reading covers.
    /// </summary>
    public double GetCpuUsage()
    {
        try
        {
            var lines = File.ReadAllLines("/proc/stat");
            if (lines.Length == 0) return 0;
            
            // The first line is the aggregate "cpu" row, and parts[0] is that label.
            var parts = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 5) return 0;

            long user = long.Parse(parts[1]);
            long nice = long.Parse(parts[2]);
            long system = long.Parse(parts[3]);
            long idle = long.Parse(parts[4]);
            // Counters after idle are optional, and any that are missing count as zero.
            long iowait = parts.Length > 5 ? long.Parse(parts[5]) : 0;
            long irq = parts.Length > 6 ? long.Parse(parts[6]) : 0;
            long softirq = parts.Length > 7 ? long.Parse(parts[7]) : 0;
            long steal = parts.Length > 8 ? long.Parse(parts[8]) : 0;

            long total = user + nice + system + idle + iowait + irq + softirq + steal;
            // Time spent waiting on IO counts as idle, not busy.
            long idleTime = idle + iowait;

            if (_cpuFirstRead)
            {
                _cpuFirstRead = false;
                _lastCpuIdle = idleTime;
                _lastCpuTotal = total;
                return 0;
            }

            long idleDelta = idleTime - _lastCpuIdle;
            long totalDelta = total - _lastCpuTotal;
            
            _lastCpuIdle = idleTime;
            _lastCpuTotal = total;

            // A zero or negative delta, meaning no ticks passed or the counters went backwards,
            // returns 0 instead of dividing by zero.
            if (totalDelta <= 0) return 0;
            
            // For example, idleDelta 300 and totalDelta 400 give 100 × (1 − 0.75) = 25.0.
            double usage = 100.0 * (1.0 - (double)idleDelta / totalDelta);
            return Math.Clamp(Math.Round(usage, 1), 0, 100);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Reads MemTotal and MemAvailable in kB and derives used as total minus available. For
    /// example, 8,000,000 kB and 2,000,000 kB give 7812 MB total, 1953 MB available, 5859 MB used
    /// and 75.0 percent.
    /// </summary>
    private async Task<(long TotalMb, long UsedMb, long AvailableMb, double UsagePercent)> GetMemoryUsageAsync()
    {
        try
        {
            var meminfoLines = File.ReadAllLines("/proc/meminfo");
            long memTotalKb = 0;
            long memAvailableKb = 0;

            foreach (var line in meminfoLines)
            {
                // Splitting on ':' yields the key and a value such as "  8000000 kB", whose first
                // token is the number.
                var parts = line.Split(':', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                {
                    var key = parts[0].Trim();
                    if (long.TryParse(parts[1].Trim().Split(' ')[0], out var value))
                    {
                        if (key == "MemTotal") memTotalKb = value;
                        else if (key == "MemAvailable") memAvailableKb = value;
                    }
                }
            }

            // Without MemTotal everything is zero, which also avoids dividing by zero.
            if (memTotalKb <= 0) return (0, 0, 0, 0);

            long totalMb = memTotalKb / 1024;
            long availableMb = memAvailableKb / 1024;
            long usedMb = totalMb - availableMb;
            double usagePercent = Math.Round((double)usedMb / totalMb * 100, 1);

            return await Task.FromResult((totalMb, usedMb, availableMb, usagePercent));
        }
        catch
        {
            return await Task.FromResult((TotalMb: 0L, UsedMb: 0L, AvailableMb: 0L, UsagePercent: 0.0));
        }
    }

    /// <summary>
    /// Parses `df -h` rows after skipping the header, and keeps sizes as human-readable strings.
    /// </summary>
    private async Task<List<DiskInfo>> GetDiskUsageAsync()
    {
        var result = await _executor.ExecuteAsync("df -h", false);
        var disks = new List<DiskInfo>();

        if (!result.IsSuccess) return disks;

        var lines = result.StandardOutput.Split('\n');
        foreach (var line in lines.Skip(1))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 6)
            {
                int usagePercent = 0;
                // A percent column that does not parse leaves usage at 0.
                int.TryParse(parts[4].Replace("%", ""), out usagePercent);
                
                disks.Add(new DiskInfo(
                    Device: parts[0],
                    MountPoint: parts[5],
                    Size: parts[1],
                    Used: parts[2],
                    Available: parts[3],
                    UsagePercent: usagePercent
                ));
            }
        }

        return await Task.FromResult(disks);
    }

    public async Task<SmartDiskInfo> GetSmartStatusAsync(string device = "/dev/sda")
    {
        // The device must match a /dev/ path pattern before it is placed into the sudo command.
        // Otherwise every field is "Unknown" and the device is not reported healthy.
        if (string.IsNullOrEmpty(device) || !Regex.IsMatch(device, @"^/dev/[A-Za-z0-9/_-]+$"))
        {
            return new SmartDiskInfo(device, "Unknown", "Unknown", "Unknown", false);
        }

        var result = await _executor.ExecuteSudoAsync($"smartctl -H {device}");
        
        if (!result.IsSuccess)
        {
            return new SmartDiskInfo(device, "Unknown", "Unknown", "Unknown", false);
        }

        var output = result.StandardOutput;
        // Any occurrence of PASSED or OK means healthy. Every other output, including one with
        // neither marker, becomes "Warning".
        var isHealthy = output.Contains("PASSED") || output.Contains("OK");
        var healthStatus = isHealthy ? "Healthy" : "Warning";

        // Get model info
        var modelResult = await _executor.ExecuteSudoAsync($"smartctl -i {device}");
        string model = "Unknown";
        string capacity = "Unknown";

        if (modelResult.IsSuccess)
        {
            var lines = modelResult.StandardOutput.Split('\n');
            foreach (var line in lines)
            {
                // The text after the last colon is used. If both lines are present, whichever
                // comes later wins.
                if (line.Contains("Model Family") || line.Contains("Device Model"))
                    model = line.Split(':').LastOrDefault()?.Trim() ?? "Unknown";
                if (line.Contains("User Capacity"))
                    capacity = line.Split(':').Skip(1).FirstOrDefault()?.Trim() ?? "Unknown";
            }
        }

        return new SmartDiskInfo(device, model, capacity, healthStatus, isHealthy);
    }

    public async Task<CommandResult> RebootAsync()
    {
        return await _executor.ExecuteSudoAsync("reboot");
    }

    public async Task<CommandResult> ShutdownAsync()
    {
        return await _executor.ExecuteSudoAsync("shutdown -h now");
    }

    /// <summary>
    /// The first two lines of /proc/net/dev are headers. In each row the interface name comes
    /// before the first colon, column 0 is received bytes and column 8 is transmitted bytes.
    /// </summary>
    private async Task<List<NetworkInterfaceStats>> GetNetworkStatsAsync()
    {
        var stats = new List<NetworkInterfaceStats>();
        
        var result = await _executor.ExecuteAsync("cat /proc/net/dev 2>/dev/null", false);
        
        if (!result.IsSuccess)
            return stats;

        var lines = result.StandardOutput.Split('\n');
        
        foreach (var line in lines.Skip(2))
        {
            var parts = line.Split(':', 2);
            if (parts.Length != 2) continue;
            
            var name = parts[0].Trim();
            
            // Loopback and interfaces with the listed virtual-style prefixes are excluded.
            if (name == "lo" || name.StartsWith("veth") || name.StartsWith("br-") || name.StartsWith("docker") || name.StartsWith("tailscale"))
                continue;
            
            var values = parts[1].Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            
            if (values.Length >= 10 && 
                long.TryParse(values[0], out long rxBytes) && 
                long.TryParse(values[8], out long txBytes))
            {
                // Each kept interface costs one more command, and these run one after another.
                var ipAddress = await GetInterfaceIpAddressAsync(name);
                
                // Rates start at zero and are filled in below by comparing with the previous
                // sample.
                stats.Add(new NetworkInterfaceStats(
                    Name: name,
                    IpAddress: ipAddress,
                    RxBytesPerSecond: 0,
                    TxBytesPerSecond: 0,
                    TotalRxBytes: rxBytes,
                    TotalTxBytes: txBytes
                ));
            }
        }
        
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var statsWithRates = stats.Select(s =>
        {
            var prev = _lastNetworkStats.FirstOrDefault(p => p.Name == s.Name);
            // An interface that is new since the last sample, or any interface on the first call,
            // keeps zero rates.
            if (prev != null && _lastNetworkSampleTime > 0)
            {
                var deltaRx = s.TotalRxBytes - prev.TotalRxBytes;
                var deltaTx = s.TotalTxBytes - prev.TotalTxBytes;
                var elapsed = now - _lastNetworkSampleTime;
                
                // For example, 5,000,000 more bytes over 2,000 ms gives 5,000,000 × 1000 / 2000 =
                // 2,500,000 bytes/s, using integer division. Math.Max prevents division by zero.
                var rxPerSec = deltaRx * 1000 / Math.Max(1, elapsed);
                var txPerSec = deltaTx * 1000 / Math.Max(1, elapsed);
                
                return s with { RxBytesPerSecond = rxPerSec, TxBytesPerSecond = txPerSec };
            }
            return s;
        }).ToList();
        
        // The stored baseline holds the raw counters, not the copies with rates.
        _lastNetworkStats = stats;
        _lastNetworkSampleTime = now;
        
        return statsWithRates;
    }

    private async Task<string> GetInterfaceIpAddressAsync(string interfaceName)
    {
        try
        {
            // The pipeline returns IPv4 addresses without the prefix length. Several addresses
            // come back as one newline-separated string, and a failure returns "".
            var result = await _executor.ExecuteAsync(
                $"ip -4 addr show {interfaceName} 2>/dev/null | grep inet | awk '{{print $2}}' | cut -d/ -f1",
                false);
            return result.IsSuccess ? result.StandardOutput.Trim() : "";
        }
        catch
        {
            return "";
        }
    }
}
