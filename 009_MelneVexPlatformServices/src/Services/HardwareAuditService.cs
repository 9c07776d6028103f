/*
 * Collects a one-shot hardware diagnosis and logs it. RunAudit calls three independent probes: the
 * CPU model from /proc/cpuinfo or DMI, a device search under /dev/bus/usb, and a count of
 * /dev/i2c-* nodes. It marks the run physical when the OLED service is not in simulation mode.
 * Each probe catches its own exceptions, logs them and returns a fixed fallback string, so none of
 * them makes RunAudit throw. PrintAuditReport takes a result produced earlier and writes it as a
 * boxed table of log lines.
 */
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

public class HardwareAuditService
{
    private readonly ILogger<HardwareAuditService> _logger;
    private readonly SystemStatsService _systemStats;
    private readonly OledService _oled;

    public HardwareAuditService(
        ILogger<HardwareAuditService> logger,
        SystemStatsService systemStats,
        OledService oled)
    {
        _logger = logger;
        _systemStats = systemStats;
        _oled = oled;
    }

    public HardwareAuditResult RunAudit()
    {
        var result = new HardwareAuditResult
        {
            CpuInfo = DetectCpu(),
            UsbStatus = DetectUsbCp2112(),
            I2cStatus = DetectI2cDevice(),
            IsPhysicalMode = !_oled.IsSimulationMode
        };

        _logger.LogInformation(
            "[AUDIT] Hardware diagnostics complete - CPU: {CpuInfo}, USB: {UsbStatus}, I2C: {I2cStatus}",
            result.CpuInfo,
            result.UsbStatus,
            result.I2cStatus);

        return result;
    }

    /// <summary>
    /// Returns a short CPU label from three sources in order: the /proc/cpuinfo 'model name' line,
    /// then its 'vendor_id' line, then the DMI product name. If /proc/cpuinfo exists but matches
    /// neither pattern, control falls through to the DMI check, and any exception yields 'Unknown'.
    /// </summary>
    private string DetectCpu()
    {
        try
        {
            if (File.Exists("/proc/cpuinfo"))
            {
                var cpuInfo = File.ReadAllText("/proc/cpuinfo");
                var match = System.Text.RegularExpressions.Regex.Match(cpuInfo, @"model name\s*:\s*(.+)");
                if (match.Success)
                {
                    var model = match.Groups[1].Value.Trim();
                    // Virtual-machine markers are tested before the E3/Xeon check, so a virtual
                    // model string that also contains 'Xeon' still reports 'VM CPU'.
                    if (model.Contains("VMware") || model.Contains("Virtual"))
                    {
                        return "VM CPU";
                    }
                    if (model.Contains("E3") || model.Contains("Xeon"))
                    {
                        // Any model containing 'E3-12' becomes 'E3-12xx'; every other model
                        // containing 'E3' or 'Xeon' collapses to 'Xeon'.
                        return model.Contains("E3-12") ? "E3-12xx" : "Xeon";
                    }
                    // Long names are cut for display: a 32-character model yields its first 20
                    // characters plus '...', 23 characters in all.
                    return model.Length > 20 ? model[..20] + "..." : model;
                }

                match = System.Text.RegularExpressions.Regex.Match(cpuInfo, @"vendor_id\s*:\s*(.+)");
                if (match.Success)
                {
                    var vendor = match.Groups[1].Value.Trim();
                    return vendor.Contains("VMware") ? "VM CPU" : vendor;
                }
            }

            if (File.Exists("/sys/class/dmi/id/product_name"))
            {
                var product = File.ReadAllText("/sys/class/dmi/id/product_name").Trim();
                if (product.Contains("VMware") || product.Contains("Virtual"))
                {
                    return "VM CPU";
                }
                return product;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[AUDIT] CPU detection failed: {Message}", ex.Message);
        }

        return "Unknown";
    }

    /// <summary>
    /// Reports 'OK' when any file under /dev/bus/usb has a device descriptor with vendor 0x10c4 and product 0xea90,
    /// otherwise 'MISSING'. Files that cannot be read count as non-matches, and the search stops at
    /// the first hit.
    /// </summary>
    private string DetectUsbCp2112()
    {
        try
        {
            var usbDevices = Directory.GetFiles("/dev/bus/usb", "*", SearchOption.AllDirectories);
            var cp2112 = usbDevices.FirstOrDefault(d =>
            {
                try
                {
                    if (File.Exists(d))
                    {
                        // Device descriptor: idVendor at bytes 8-9, idProduct at bytes 10-11 (little-endian).
                        var bytes = File.ReadAllBytes(d);
                        if (bytes.Length >= 12 &&
                            bytes[8] == 0xC4 && bytes[9] == 0x10 &&
                            bytes[10] == 0x90 && bytes[11] == 0xEA)
                        {
                            return true;
                        }
                    }
                    return false;
                }
                catch
                {
                    return false;
                }
            });

            if (cp2112 != null)
            {
                return "OK";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[AUDIT] USB detection failed: {Message}", ex.Message);
        }

        return "MISSING";
    }

    private string DetectI2cDevice()
    {
        try
        {
            // Example: /dev/i2c-0 and /dev/i2c-1 give 'OK (2 devices)', a single node gives 'OK',
            // and none gives 'N/A'.
            var i2cDevices = Directory.GetFiles("/dev", "i2c-*");
            if (i2cDevices.Length > 0)
            {
                return i2cDevices.Length > 1 ? $"OK ({i2cDevices.Length} devices)" : "OK";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[AUDIT] I2C detection failed: {Message}", ex.Message);
        }

        return "N/A";
    }

    /// <summary>
    /// Only formats and logs the result, without re-running the probes, so pass it the result of
    /// RunAudit.
    /// </summary>
    public void PrintAuditReport(HardwareAuditResult audit)
    {
        _logger.LogInformation("╔══════════════════════════════════════════╗");
        _logger.LogInformation("║         MelneVex Hardware Audit          ║");
        _logger.LogInformation("╠══════════════════════════════════════════╣");
        // Each row pads its value to its own width (30, 22, 20, then 30 for the mode row), and
        // longer values are cut to that width rather than wrapped.
        _logger.LogInformation("║  [CPU]  {CpuInfo} ║", TruncateOrPad(audit.CpuInfo, 30));
        _logger.LogInformation("║  [USB]  CP2112: {UsbStatus} ║", TruncateOrPad(audit.UsbStatus, 22));
        _logger.LogInformation("║  [I2C]  SSD1315: {I2cStatus} ║", TruncateOrPad(audit.I2cStatus, 20));
        _logger.LogInformation("╠══════════════════════════════════════════╣");
        var modeText = audit.IsPhysicalMode ? "PHYSICAL" : "SIMULATION";
        var modeTag = audit.IsPhysicalMode ? "OK" : "VM";
        _logger.LogInformation("║  Mode:  {ModeInfo} ║", TruncateOrPad($"{modeText} ({modeTag})", 30));
        _logger.LogInformation("╚══════════════════════════════════════════╝");
    }

    /// <summary>
    /// Null or empty input yields a run of spaces of the given length, so a missing value still
    /// fills its column.
    /// </summary>
    private static string TruncateOrPad(string s, int length)
    {
        if (string.IsNullOrEmpty(s)) return new string(' ', length);
        return s.Length > length ? s[..length] : s.PadRight(length);
    }
}
