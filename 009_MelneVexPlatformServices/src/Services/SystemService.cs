/*
 * Gathers host status on Linux by reading /proc and /sys files directly and by parsing the text
 * output of shell commands run through BashExecutor, such as df, lsblk, smartctl, ps and
 * hostnamectl. Each reader splits lines into whitespace-separated columns, picks values by
 * position, and falls back to zeros, an empty list or a default record when a file or command
 * fails, logging the error instead of throwing. A hostname must match a pattern before it is
 * placed into a shell command. Shutdown, reboot and the delayed admin-service restart start sudo
 * or bash processes without waiting for them. The records at the end carry the parsed values.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

public class SystemService
{
    /// <summary>
    /// Admits 1 to 253 characters in all, checked by the lookahead, split by single dots into
    /// labels of 1 to 63 letters, digits or hyphens that start and end with a letter or digit; for
    /// example "my-box.local" matches, while "-box", "a..b" and "box;reboot" fail.
    /// </summary>
    private static readonly Regex HostnamePattern = new Regex(
        "^(?=.{1,253}$)[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?(\\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*$");

    private readonly ILogger<SystemService> _logger;

    public SystemService(ILogger<SystemService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Collects its values synchronously, and every helper it calls returns a number or a zeroed
    /// object rather than throwing. The hostname here comes from Environment.MachineName, not from
    /// the hostname command that GetHostnameAsync runs.
    /// </summary>
    public object GetStats()
    {
        return new
        {
            Uptime = GetUptime(),
            CpuTemp = GetCpuTemp(),
            Memory = GetMemoryInfo(),
            Hostname = Environment.MachineName,
            Timestamp = DateTime.UtcNow
        };
    }

    private long GetUptime()
    {
        // TickCount64 counts milliseconds since the system started, so integer division gives
        // whole seconds; for example 90061500 gives 90061.
        return Environment.TickCount64 / 1000;
    }

    private double GetCpuTemp()
    {
        const string cpuTempPath = "/sys/class/thermal/thermal_zone0/temp";

        try
        {
            if (File.Exists(cpuTempPath))
            {
                var tempStr = File.ReadAllText(cpuTempPath).Trim();
                if (double.TryParse(tempStr, out double tempMillis))
                {
                    // The file holds millidegrees Celsius, so "45123" becomes 45.123; a missing
                    // file or unparsable text falls through to the 0 below.
                    return tempMillis / 1000.0;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("ERROR: Failed to read CPU temperature: {Message}", ex.Message);
        }

        return 0;
    }

    private object GetMemoryInfo()
    {
        try
        {
            // Each entry is a key, a value in kB and a unit. Either key left unmatched keeps its
            // 0, so a missing MemAvailable makes UsedMB equal TotalMB.
            var json = File.ReadAllLines("/proc/meminfo");

            long total = 0, available = 0;

            foreach (var line in json)
            {
                if (line.StartsWith("MemTotal:"))
                    total = ParseMemValue(line);
                else if (line.StartsWith("MemAvailable:"))
                    available = ParseMemValue(line);
            }

            // Integer division by 1024 truncates kB to MB; a MemTotal of 4045000 kB gives 3950 MB.
            return new
            {
                TotalMB = total / 1024,
                AvailableMB = available / 1024,
                UsedMB = (total - available) / 1024
            };
        }
        catch
        {
            return new { TotalMB = 0, AvailableMB = 0, UsedMB = 0 };
        }
    }

    private long ParseMemValue(string line)
    {
        var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // "MemTotal:       4045000 kB" splits into "MemTotal:", "4045000" and "kB", so the second
        // column is the number; too few columns or a non-numeric value yields 0.
        return parts.Length >= 2 && long.TryParse(parts[1], out long val) ? val : 0;
    }

    public async Task<List<DiskInfo>> GetDiskInfoAsync()
    {
        var disks = new List<DiskInfo>();

        try
        {
// Get mounted disks with df
            var dfOutput = await BashExecutor.RunAsync("df -B1 --output=source,size,used,avail,pcent,target 2>/dev/null | tail -n +2");

            // -B1 makes df report byte counts, tail drops the header row, and the six columns
            // follow the --output order: source, size, used, avail, pcent, target.
            var lines = dfOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 6)
                {
                    var device = parts[0];
                    // Skip pseudo filesystems
                    if (!device.StartsWith("/dev/"))
                        continue;

                    // UsagePercent keeps df's text without the percent sign, so "42%" is stored as
                    // "42"; a size column that fails to parse is stored as 0.
                    disks.Add(new DiskInfo
                    {
                        Device = device,
                        MountPoint = parts[5],
                        SizeBytes = long.TryParse(parts[1], out long size) ? size : 0,
                        UsedBytes = long.TryParse(parts[2], out long used) ? used : 0,
                        AvailableBytes = long.TryParse(parts[3], out long avail) ? avail : 0,
                        UsagePercent = parts[4].TrimEnd('%')
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("[SystemService] Error getting disk info: {Message}", ex.Message);
        }

        return disks;
    }

    public async Task<List<SmartInfo>> GetSmartInfoAsync()
    {
        var smartData = new List<SmartInfo>();

        try
        {
// Get list of block devices using lsblk
            var lsblkOutput = await BashExecutor.RunAsync(
                "lsblk -d -o NAME -n 2>/dev/null | grep -E '^[sv]d[a-z]$|nvme'");

            // lsblk -d lists whole disks only, without partitions, and the grep keeps names of the
            // form sdX or vdX plus any name containing nvme.
            var devices = lsblkOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var device in devices)
            {
                var deviceName = device.Trim();
                if (string.IsNullOrEmpty(deviceName))
                    continue;

                // Try to get SMART data (may fail without smartctl or root access)
                var healthOutput = await BashExecutor.RunAsync(
                    $"sudo smartctl -H /dev/{deviceName} 2>/dev/null || echo 'SMART_NOT_AVAILABLE'");

                var healthStatus = "Unknown";
                // PASSED is checked before FAILED, and "Not Available" is chosen only when
                // smartctl fails and the fallback echo prints the marker; any other output stays
                // "Unknown".
                if (healthOutput.Contains("PASSED"))
                    healthStatus = "Passed";
                else if (healthOutput.Contains("FAILED"))
                    healthStatus = "Failed";
                else if (healthOutput.Contains("SMART_NOT_AVAILABLE"))
                    healthStatus = "Not Available";

                // Get temperature
                var tempOutput = await BashExecutor.RunAsync(
                    $"sudo smartctl -A /dev/{deviceName} 2>/dev/null | grep -i temperature || echo ''");

                // The grep keeps only lines mentioning temperature, and an empty result parses to
                // 0.
                var temp = ParseSmartTemperature(tempOutput);

                smartData.Add(new SmartInfo
                {
                    Device = $"/dev/{deviceName}",
                    HealthStatus = healthStatus,
                    Temperature = temp
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("[SystemService] Error getting SMART info: {Message}", ex.Message);
        }

        return smartData;
    }

    private int ParseSmartTemperature(string output)
    {
        try
        {
            // Output format from smartctl -A for temperature:
            // Temperature: 35 C  OR  194 Temperature_Celsius     0 ...
            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                if (line.Contains("Temperature", StringComparison.OrdinalIgnoreCase))
                {
// Try to extract number from line
                    var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // An attribute table row starts with its numeric ID, and its raw value is the
                    // tenth column, so that column is read instead of the first number.
                    if (parts.Length >= 10 && int.TryParse(parts[0], out _))
                    {
                        if (int.TryParse(parts[9], out int raw) && raw > 0 && raw < 200)
                        {
                            return raw;
                        }
                        continue;
                    }
                    foreach (var part in parts)
                    {
                        // The first token on a matching line that parses as an integer above 0 and
                        // below 200 wins; in "Temperature: 35 Celsius" the token "Temperature:"
                        // fails to parse and 35 is returned.
                        if (int.TryParse(part, out int temp) && temp > 0 && temp < 200)
                        {
                            return temp;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("ERROR: Failed to parse SMART temperature: {Message}", ex.Message);
        }

        return 0;
    }

    public async Task<List<ProcessInfo>> GetTopProcessesAsync(int count = 10)
    {
        var processes = new List<ProcessInfo>();

        try
        {
// Get top processes sorted by memory using ps
            var psOutput = await BashExecutor.RunAsync(
                $"ps aux --sort=-%mem | head -n {count + 1} | tail -n {count}");

            var lines = psOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // ps aux prints ten columns before COMMAND, so eleven or more parts guarantee a
                // command. Re-joining parts from index 10 rebuilds arguments that contain spaces,
                // with runs of whitespace reduced to one space.
                if (parts.Length >= 11)
                {
                    processes.Add(new ProcessInfo
                    {
                        User = parts[0],
                        Pid = parts[1],
                        CpuPercent = double.TryParse(parts[2], out double cpu) ? cpu : 0,
                        MemPercent = double.TryParse(parts[3], out double mem) ? mem : 0,
                        Vsz = parts[4],
                        Rss = parts[5],
                        Command = string.Join(' ', parts.Skip(10))
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("[SystemService] Error getting top processes: {Message}", ex.Message);
        }

        return processes;
    }

    public async Task<CpuInfo> GetCpuInfoAsync()
    {
        try
        {
// Get CPU info from /proc/cpuinfo
            var cpuInfo = await BashExecutor.RunAsync(
                "cat /proc/cpuinfo 2>/dev/null");

// Get loadavg
            var loadAvg = await BashExecutor.RunAsync("cat /proc/loadavg 2>/dev/null");

            string modelName = "";
            int cores = 0;

            // Every "processor" line starts one logical CPU entry, so cores counts logical
            // processors. modelName keeps the last "model name" value found and stays empty when
            // none appears.
            var lines = cpuInfo.Split('\n', StringSplitOptions.None);
            foreach (var line in lines)
            {
                if (line.StartsWith("model name"))
                {
                    var colonIndex = line.IndexOf(':');
                    if (colonIndex >= 0)
                    {
                        modelName = line.Substring(colonIndex + 1).Trim();
                    }
                }
                else if (line.StartsWith("processor"))
                {
                    cores++;
                }
            }

            var loadParts = loadAvg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            double load1Min = 0, load5Min = 0, load15Min = 0;
            // /proc/loadavg reads like "0.52 0.48 0.40 1/123 4567"; only the first three fields
            // are used, and any that fails to parse stays 0.
            if (loadParts.Length >= 3)
            {
                double.TryParse(loadParts[0], out load1Min);
                double.TryParse(loadParts[1], out load5Min);
                double.TryParse(loadParts[2], out load15Min);
            }

            return new CpuInfo
            {
                ModelName = modelName,
                Cores = cores,
                Load1Min = load1Min,
                Load5Min = load5Min,
                Load15Min = load15Min
            };
        }
        catch (Exception ex)
        {
            _logger.LogError("[SystemService] Error getting CPU info: {Message}", ex.Message);
            // A default CpuInfo carries an empty model name and zero cores and loads.
            return new CpuInfo();
        }
    }

    public async Task<string> GetHostnameAsync()
    {
return await BashExecutor.RunAsync("hostname 2>/dev/null");
    }

    public async Task<bool> SetHostnameAsync(string newHostname)
    {
        // SECURITY: Validate hostname to prevent command injection
        if (string.IsNullOrEmpty(newHostname) || !HostnamePattern.IsMatch(newHostname))
        {
            // Returns false for an empty, null or non-matching name before any command runs.
            return false;
        }

        try
        {
            await BashExecutor.RunAsync($"sudo hostnamectl set-hostname {newHostname} 2>&1");
            // True means only that the call completed without throwing; the command's output, with
            // errors merged in by 2>&1, is not inspected.
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Shutdown()
    {
        _logger.LogInformation("[System] Shutdown initiated");
        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "sudo",
                    Arguments = "shutdown -h now",
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            // Start returns as soon as the process launches; nothing waits for its exit, and a
            // failure to launch is logged and swallowed.
            process.Start();
        }
        catch (Exception ex)
        {
            _logger.LogError("[System] Shutdown error: {Message}", ex.Message);
        }
    }

    public void Restart()
    {
        _logger.LogInformation("[System] Restart initiated");
        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "sudo",
                    Arguments = "reboot",
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            // Behaves like Shutdown: the process is not awaited, and errors are logged without
            // being rethrown.
            process.Start();
        }
        catch (Exception ex)
        {
            _logger.LogError("[System] Restart error: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Restarts only the melnevex-admin service, not the entire system.
    /// The restart command is delayed by a few seconds so that the HTTP response
    /// is sent to the client before the service actually stops.
    /// </summary>
    public void RestartPlatform()
    {
        _logger.LogInformation("[System] Platform (melnevex-admin) restart initiated");
        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "/bin/bash",
                    // Delay the restart by a few seconds so the admin HTTP response can be sent
                    // back to the browser before the service restarts.
                    Arguments = "-c \"nohup bash -c 'sleep 3 && sudo /usr/bin/systemctl restart melnevex-admin' >/dev/null 2>&1 & disown\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            // The outer bash exits at once because nohup and disown detach the sleeping job, so
            // Start returns right away.
            process.Start();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[System] Platform restart error: {Message}", ex.Message);
            // Unlike Shutdown and Restart, a launch failure is rethrown so the caller can report
            // it.
            throw;
        }
    }
}

// Data models for monitoring endpoints
public record DiskInfo
{
    public string Device { get; init; } = "";
    public string MountPoint { get; init; } = "";
    public long SizeBytes { get; init; }
    public long UsedBytes { get; init; }
    public long AvailableBytes { get; init; }
    /// <summary>
    /// Holds df's percentage digits without the percent sign, as text.
    /// </summary>
    public string UsagePercent { get; init; } = "";
}

public record SmartInfo
{
    public string Device { get; init; } = "";
    public string HealthStatus { get; init; } = "";
    /// <summary>
    /// Degrees Celsius from the first plausible number smartctl printed, or 0 when none was found.
    /// </summary>
    public int Temperature { get; init; }
}

public record ProcessInfo
{
    public string User { get; init; } = "";
    /// <summary>
    /// The raw ps PID column, kept as text.
    /// </summary>
    public string Pid { get; init; } = "";
    public double CpuPercent { get; init; }
    public double MemPercent { get; init; }
    /// <summary>
    /// Vsz and Rss keep ps aux's VSZ and RSS columns unparsed, both in KiB.
    /// </summary>
    public string Vsz { get; init; } = "";
    public string Rss { get; init; } = "";
    public string Command { get; init; } = "";
}

public record CpuInfo
{
    public string ModelName { get; init; } = "";
    /// <summary>
    /// Counts the "processor" entries in /proc/cpuinfo, that is, logical processors.
    /// </summary>
    public int Cores { get; init; }
    /// <summary>
    /// Load1Min, Load5Min and Load15Min come from the first three fields of /proc/loadavg, and each
    /// is 0 when that field was missing or unparsable.
    /// </summary>
    public double Load1Min { get; init; }
    public double Load5Min { get; init; }
    public double Load15Min { get; init; }
}
