/*
 * Reads host health figures from Linux /sys and /proc files, the drive holding the user profile
 * and the network interfaces, and invents plausible values when the CPU thermal file is absent.
 * The constructor fixes simulation mode once, and every getter consults that flag. Each getter
 * catches its own failures, logs a warning and returns a fixed default, so GetSnapshot can call
 * them all in sequence without guarding any of them. Simulated temperature is a random walk kept
 * in instance state, so successive calls on one instance drift rather than jump.
 */
using System.Net.NetworkInformation;
using MelneVex.Platform.Application.Services;
using MelneVex.Platform.Infrastructure.System;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

public class SystemStatsService
{
    private readonly ILogger<SystemStatsService> _logger;
    private readonly bool _isSimulationMode;
    /// <summary>
    /// One generator serves every simulated reading on this instance.
    /// </summary>
    private readonly Random _rng = new();

    private readonly string? _cpuTempPath = "/sys/class/thermal/thermal_zone0/temp";
    /// <summary>
    /// Holds the previous /proc/stat reading, so each CPU figure covers the time since the last one.
    /// </summary>
    private readonly HealthService _cpu = new(new SystemExecutor());

    // Simulation state
    private double _lastSimulatedTemp = 40.0;

    public SystemStatsService(ILogger<SystemStatsService> logger)
    {
        _logger = logger;
        // Decided once: if the thermal file appears or disappears later, the mode does not change
        // for this instance.
        _isSimulationMode = !File.Exists(_cpuTempPath);

        if (_isSimulationMode)
        {
            _logger.LogInformation("[MODE] VM/模擬環境偵測到，啟用硬體模擬模式");
        }
        else
        {
            _logger.LogInformation("[MODE] 實體硬體環境偵測到");
        }
    }

    /// <summary>
    /// 獲取 CPU 溫度 (°C)
    /// </summary>
    public double GetCpuTemperature()
    {
        if (_isSimulationMode)
        {
            // 模擬平滑變化的溫度
            double delta = (_rng.NextDouble() - 0.5) * 3.0;
            // Each step moves by at most ±1.5 °C and is held in 35–50; for example 49.2 plus 1.4
            // gives 50.6, which is clamped to 50.0.
            _lastSimulatedTemp = Math.Clamp(_lastSimulatedTemp + delta, 35.0, 50.0);
            return Math.Round(_lastSimulatedTemp, 1);
        }

        try
        {
            if (File.Exists(_cpuTempPath))
            {
                var tempStr = File.ReadAllText(_cpuTempPath).Trim();
                // The thermal zone file holds millidegrees Celsius, so "48312" becomes 48.3.
                return Math.Round(double.Parse(tempStr) / 1000.0, 1);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[WARN] 無法讀取 CPU 溫度: {Message}", ex.Message);
        }

        // Reached when the file vanished after construction or its text could not be parsed.
        return 0;
    }

    /// <summary>
    /// 獲取記憶體使用率 (%)
    /// </summary>
    public double GetMemoryUsage()
    {
        try
        {
            var (total, available) = GetMemoryInfo();
            // GetMemoryInfo yields (0, 0) on any failure, so this guard avoids a division by zero;
            // with 4,000,000 kB total and 1,000,000 kB available the result is 75.0.
            if (total > 0)
            {
                return Math.Round((1.0 - ((double)available / total)) * 100.0, 1);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[WARN] 無法讀取記憶體: {Message}", ex.Message);
        }

        // Random 25.0–40.0 only when simulating; real hardware that cannot be read reports 0.
        if (_isSimulationMode)
        {
            return Math.Round(25.0 + (_rng.NextDouble() * 15.0), 1);
        }

        return 0;
    }

    /// <summary>
    /// 獲取儲存使用率 (%)
    /// </summary>
    public double GetStorageUsage()
    {
        try
        {
            // Measures the drive that contains the user's home directory, which need not be the
            // root filesystem.
            var rootPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var drive = new DriveInfo(rootPath);

            if (drive.IsReady && drive.TotalSize > 0)
            {
                // Uses space available to the current user, so 100 GB total with 30 GB available
                // gives 70.0.
                return Math.Round((1.0 - ((double)drive.AvailableFreeSpace / drive.TotalSize)) * 100.0, 1);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[WARN] 無法讀取儲存空間: {Message}", ex.Message);
        }

        if (_isSimulationMode)
        {
            // Random 40.0–60.0 only when simulating.
            return Math.Round(40.0 + (_rng.NextDouble() * 20.0), 1);
        }

        return 0;
    }

    /// <summary>
    /// 獲取 CPU 使用率 (%)
    /// </summary>
    public double GetCpuUsage()
    {
        try
        {
            if (_isSimulationMode)
            {
                // 模擬 CPU 使用率: 15-40%
                return Math.Round(15.0 + (_rng.NextDouble() * 25.0), 1);
            }

            return _cpu.GetCpuUsage();
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// 獲取系統開機時間
    /// </summary>
    public string GetUptime()
    {
        try
        {
            // 讀取 /proc/uptime 檔案
            if (File.Exists("/proc/uptime"))
            {
                // The first field of /proc/uptime is seconds since boot; "93784.5" becomes 1 day,
                // 2 h, 3 min, 4.5 s.
                var uptimeStr = File.ReadAllText("/proc/uptime").Split(' ')[0];
                var uptimeSeconds = double.Parse(uptimeStr);
                var timeSpan = TimeSpan.FromSeconds(uptimeSeconds);

                // Fractional seconds are dropped, so the example above prints "1.02:03:04".
                return timeSpan.ToString(@"d\.hh\:mm\:ss");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[WARN] 無法讀取開機時間: {Message}", ex.Message);
        }

        return "0.00:00:00";
    }

    /// <summary>
    /// 獲取網路 IP 位址
    /// </summary>
    public string GetNetworkIp()
    {
        try
        {
            // 使用 NetworkInterface 來獲取實際的網路介面
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var iface in interfaces)
            {
                // The first interface that is up, not loopback, and has an IPv4 address wins;
                // interfaces are taken in the order the OS lists them, and IPv6-only ones are
                // skipped.
                if (iface.OperationalStatus == OperationalStatus.Up &&
                    iface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    var ipProps = iface.GetIPProperties();
                    foreach (var addr in ipProps.UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            return addr.Address.ToString();
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[WARN] 無法讀取網路 IP: {Message}", ex.Message);
        }

        return "127.0.0.1";
    }

    /// <summary>
    /// 獲取所有即時系統數據的快照
    /// </summary>
    public SystemSnapshot GetSnapshot()
    {
        // Each getter runs once per snapshot, so in simulation mode every snapshot also advances
        // the temperature walk by one step.
        return new SystemSnapshot
        {
            CpuTemp = GetCpuTemperature(),
            MemoryPercent = GetMemoryUsage(),
            StoragePercent = GetStorageUsage(),
            CpuUsage = GetCpuUsage(),
            Uptime = GetUptime(),
            IpAddress = GetNetworkIp(),
            IsSimulationMode = _isSimulationMode,
            Timestamp = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Lines look like "MemTotal:   8048576 kB"; values stay in kB because only their ratio is
    /// used, and a key that is missing leaves its value at 0.
    /// </summary>
    private (long total, long available) GetMemoryInfo()
    {
        try
        {
            var memInfo = File.ReadAllLines("/proc/meminfo");
            long memTotal = 0, memAvailable = 0;

            foreach (var line in memInfo)
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                {
                    if (parts[0] == "MemTotal:")
                        memTotal = long.Parse(parts[1]);
                    else if (parts[0] == "MemAvailable:")
                        memAvailable = long.Parse(parts[1]);
                }
            }

            return (memTotal, memAvailable);
        }
        catch
        {
            return (0, 0);
        }
    }
}

/// <summary>
/// 系統狀態快照
/// </summary>
public class SystemSnapshot
{
    /// <summary>
    /// °C to one decimal, or 0 when the reading failed on real hardware.
    /// </summary>
    public double CpuTemp { get; set; }

    public double MemoryPercent { get; set; }

    public double StoragePercent { get; set; }

    public double CpuUsage { get; set; }

    /// <summary>
    /// The defaults match the fallbacks the getters return.
    /// </summary>
    public string Uptime { get; set; } = "0.00:00:00";

    public string IpAddress { get; set; } = "127.0.0.1";

    public bool IsSimulationMode { get; set; }

    /// <summary>
    /// Set in UTC by GetSnapshot.
    /// </summary>
    public DateTime Timestamp { get; set; }
}
