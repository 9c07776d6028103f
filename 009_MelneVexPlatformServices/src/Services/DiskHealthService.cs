/*
 * Finds whole block devices with lsblk, reads each one's SMART report through smartctl, and
 * flattens the results into per-disk summaries for the monitor and the alert check.
 * GetAllDiskHealthAsync drives the flow: it calls GetDisksAsync once, then calls GetSmartDataAsync
 * for each device one after another. It pulls three sector counters out of the attribute table by
 * ID. Both shell-based readers catch their own failures, so a missing tool, an unreadable device
 * or malformed JSON shows up as an empty disk list or a SmartData with Available false, not as an
 * exception. The display service is used only by CheckDiskHealthAlertsAsync.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Advanced disk health monitoring using SMART (Self-Monitoring, Analysis and Reporting Technology).
/// Provides detailed disk information including temperature, model, serial number, and more.
/// </summary>
public class DiskHealthService
{
    private readonly ILogger<DiskHealthService> _logger;
    private readonly OledService _oledService;

    public DiskHealthService(ILogger<DiskHealthService> logger, OledService oledService)
    {
        _logger = logger;
        _oledService = oledService;
    }

    /// <summary>
    /// Get list of all disks in the system
    /// </summary>
    public async Task<List<DiskHardwareInfo>> GetDisksAsync()
    {
        var disks = new List<DiskHardwareInfo>();

        // -d limits output to whole devices, -J asks for JSON and stderr is discarded; an
        // exception partway through the array still returns the disks added before it.
        try
        {
            // Use lsblk with JSON output for reliable parsing
            var json = await BashExecutor.RunAsync("lsblk -d -o NAME,SIZE,TYPE,ROTA -J 2>/dev/null");

            if (!string.IsNullOrEmpty(json))
            {
                var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("blockdevices", out var devices))
                {
                    foreach (var device in devices.EnumerateArray())
                    {
                        var name = device.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                        var size = device.TryGetProperty("size", out var s) ? s.GetString() ?? "" : "";
                        var type = device.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
                        // A missing rota field, or one of an unexpected JSON kind, counts as
                        // rotational; boolean, string "1"/"0" and numeric forms are all accepted.
                        var rotational = true;

                        if (device.TryGetProperty("rota", out var rota))
                        {
                            rotational = rota.ValueKind switch
                            {
                                JsonValueKind.True => true,
                                JsonValueKind.False => false,
                                JsonValueKind.String => rota.GetString() == "1",
                                JsonValueKind.Number => rota.GetInt32() == 1,
                                _ => true
                            };
                        }

                        // Only include disk type (not partitions or loop devices)
                        if (type == "disk" && !name.StartsWith("loop") && !name.StartsWith("sr"))
                        {
                            // Reached only for type disk with a name not starting with loop or sr;
                            // the path is the name with /dev/ in front, so sda becomes /dev/sda.
                            var disk = new DiskHardwareInfo
                            {
                                Device = $"/dev/{name}",
                                Name = name,
                                Size = size,
                                IsRotational = rotational
                            };

                            disks.Add(disk);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("[DiskHealth] Error listing disks: {Message}", ex.Message);
        }

        return disks;
    }

    /// <summary>
    /// Get SMART data for a specific disk
    /// </summary>
    public async Task<SmartData?> GetSmartDataAsync(string device)
    {
        try
        {
            // Check if smartctl is available
            var checkSmartctl = await BashExecutor.RunAsync("which smartctl 2>/dev/null || echo NOT_FOUND");
            // which prints nothing on failure, so the echo supplies a marker to compare against;
            // without smartctl the result carries only the device and an install hint.
            if (checkSmartctl.Trim() == "NOT_FOUND")
            {
                return new SmartData
                {
                    Device = device,
                    Available = false,
                    ErrorMessage = "smartctl not installed. Install with: sudo apt install smartmontools"
                };
            }

            // Single-quoting keeps the device path a single literal shell word in both smartctl
            // commands below.
            var quotedDevice = QuoteShellArgument(device);

            // Run smartctl with sudo to get full SMART data
            var json = await BashExecutor.RunAsync($"sudo smartctl -a -j {quotedDevice} 2>/dev/null");

            // stderr is discarded, so the permission check only matches text written to stdout; an
            // empty result also triggers the retry without sudo.
            if (string.IsNullOrEmpty(json) || json.Contains("Permission denied"))
            {
                // Try without sudo as fallback
                json = await BashExecutor.RunAsync($"smartctl -a -j {quotedDevice} 2>/dev/null");
            }

            if (string.IsNullOrEmpty(json))
            {
                return new SmartData
                {
                    Device = device,
                    Available = false,
                    ErrorMessage = "No output from smartctl"
                };
            }

            // Output that is not JSON makes Parse throw, and the catch below turns that into an
            // unavailable result carrying the exception message.
            var doc = JsonDocument.Parse(json);

            var data = new SmartData
            {
                Device = device,
                Available = true,
                RawJson = json
            };

            // Parse SMART status
            if (doc.RootElement.TryGetProperty("smart_status", out var smartStatus))
            {
                if (smartStatus.TryGetProperty("passed", out var passed))
                {
                    // Without smart_status.passed the status keeps its UNKNOWN default; a
                    // non-boolean value throws, and the whole read becomes unavailable.
                    data.OverallStatus = passed.GetBoolean() ? "PASSED" : "FAILED";
                }
            }

            // Parse model and serial
            if (doc.RootElement.TryGetProperty("model_name", out var modelName))
            {
                data.ModelName = modelName.GetString() ?? "";
            }

            if (doc.RootElement.TryGetProperty("serial_number", out var serial))
            {
                data.SerialNumber = serial.GetString() ?? "";
            }

            // Parse temperature
            if (doc.RootElement.TryGetProperty("temperature", out var temp))
            {
                if (temp.TryGetProperty("current", out var currentTemp))
                {
                    // A missing reading leaves Temperature at 0, below every threshold the monitor
                    // uses.
                    data.Temperature = currentTemp.GetInt32();
                }
            }

            // Parse power on hours
            if (doc.RootElement.TryGetProperty("power_on_time", out var powerOn))
            {
                if (powerOn.TryGetProperty("hours", out var hours))
                {
                    data.PowerOnHours = hours.GetInt64();
                }
            }

            // Parse power cycle count
            if (doc.RootElement.TryGetProperty("power_cycle_count", out var cycles))
            {
                data.PowerCycleCount = cycles.GetInt64();
            }

            // Parse SMART attributes
            if (doc.RootElement.TryGetProperty("ata_smart_attributes", out var atrib))
            {
                if (atrib.TryGetProperty("table", out var table))
                {
                    // Missing fields default to 0 or empty, so an entry with no id is stored with
                    // Id 0; entries keep table order, duplicate IDs included.
                    foreach (var attr in table.EnumerateArray())
                    {
                        var id = attr.TryGetProperty("id", out var i) ? i.GetInt32() : 0;
                        var name = attr.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                        var rawValue = 0L;
                        if (attr.TryGetProperty("raw", out var raw) && raw.TryGetProperty("value", out var rv))
                        {
                            rawValue = rv.GetInt64();
                        }

                        var valueElem = attr.TryGetProperty("value", out var val) ? val.GetInt32() : 0;
                        var worst = attr.TryGetProperty("worst", out var w) ? w.GetInt32() : 0;
                        var thresh = attr.TryGetProperty("thresh", out var th) ? th.GetInt32() : 0;
                        var whenFailed = attr.TryGetProperty("when_failed", out var wf) ? wf.GetString() ?? "" : "";

                        data.Attributes.Add(new SmartAttribute
                        {
                            Id = id,
                            Name = name,
                            Value = valueElem,
                            Worst = worst,
                            Threshold = thresh,
                            RawValue = rawValue,
                            WhenFailed = whenFailed
                        });
                    }
                }
            }

            return data;
        }
        catch (Exception ex)
        {
            // Only the message is logged, not the exception, and the caller still gets an object,
            // so every path of this method returns a non-null SmartData.
            _logger.LogError("[DiskHealth] Error reading SMART data for {Device}: {Message}", device, ex.Message);
            return new SmartData
            {
                Device = device,
                Available = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Get health summary for all disks
    /// </summary>
    public async Task<List<DiskHealthSummary>> GetAllDiskHealthAsync()
    {
        // Disks are probed one after another, each costing up to three shell commands, so total
        // time grows with the disk count; no disks gives an empty list.
        var result = new List<DiskHealthSummary>();
        var disks = await GetDisksAsync();

        foreach (var disk in disks)
        {
            var smartData = await GetSmartDataAsync(disk.Device);

            // An unavailable SmartData still contributes its defaults: status UNKNOWN, temperature
            // 0 and power-on hours 0. IDs 5, 197 and 198 supply the reallocated, pending and
            // offline-uncorrectable raw counts, which are 0 when the ATA attribute table is
            // absent.
            result.Add(new DiskHealthSummary
            {
                Device = disk.Device,
                Name = disk.Name,
                Size = disk.Size,
                Model = smartData?.ModelName ?? "",
                IsRotational = disk.IsRotational,
                SmartAvailable = smartData?.Available ?? false,
                OverallStatus = smartData?.OverallStatus ?? "UNKNOWN",
                Temperature = smartData?.Temperature ?? 0,
                PowerOnHours = smartData?.PowerOnHours ?? 0,
                ReallocatedSectors = GetAttributeValue(smartData, 5),
                CurrentPendingSectors = GetAttributeValue(smartData, 197),
                OfflineUncorrectable = GetAttributeValue(smartData, 198),
                ErrorMessage = smartData?.ErrorMessage ?? ""
            });
        }

        return result;
    }

    /// <summary>
    /// Check if any disk has health issues and trigger alert
    /// </summary>
    public async Task<DiskHealthAlert?> CheckDiskHealthAlertsAsync()
    {
        // Uses stricter rules than the monitor: any nonzero sector count or a temperature over 55
        // marks a disk. The level is critical only when some disk reports FAILED, so a PASSED disk
        // at 70 degrees still gives a warning.
        var healthData = await GetAllDiskHealthAsync();

        var problemDisks = healthData.Where(d =>
            d.OverallStatus == "FAILED" ||
            d.ReallocatedSectors > 0 ||
            d.CurrentPendingSectors > 0 ||
            d.OfflineUncorrectable > 0 ||
            d.Temperature > 55
        ).ToList();

        if (problemDisks.Any())
        {
            // The display shows the full path of the first problem disk; an exception from the
            // display call is not caught here, so it reaches the caller in place of the alert.
            var alert = new DiskHealthAlert
            {
                Level = problemDisks.Any(d => d.OverallStatus == "FAILED") ? "critical" : "warning",
                Message = $"{problemDisks.Count} disk(s) need attention",
                AffectedDisks = problemDisks
            };

            // Display on OLED
            await _oledService.DisplayAsync(
                alert.Level == "critical" ? "DISK ALERT!" : "DISK WARN",
                problemDisks.First().Device);

            return alert;
        }

        // null means no disk met any rule.
        return null;
    }

    /// <summary>
    /// Returns the raw value of the first attribute with the given ID, or 0 when there is no data
    /// or no such attribute; for attribute 5 with raw value 12 it returns 12.
    /// </summary>
    private static long GetAttributeValue(SmartData? smartData, int attributeId)
    {
        if (smartData == null)
            return 0;

        var attr = smartData.Attributes.FirstOrDefault(a => a.Id == attributeId);
        return attr?.RawValue ?? 0;
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '\'' (close, escaped
    /// quote, reopen), so ab'c becomes 'ab'\''c' and null becomes ''.
    /// </summary>
    private static string QuoteShellArgument(string? value)
    {
        return "'" + (value ?? "").Replace("'", "'\\''") + "'";
    }
}

/// <summary>
/// Basic lsblk facts for one whole disk, gathered before any SMART data is read.
/// </summary>
public class DiskHardwareInfo
{
    public string Device { get; set; } = "";
    public string Name { get; set; } = "";
    public string Size { get; set; } = "";
    public bool IsRotational { get; set; }
}

/// <summary>
/// Parsed smartctl report for one device; when Available is false, only Device and ErrorMessage are
/// set.
/// </summary>
public class SmartData
{
    public string Device { get; set; } = "";
    public bool Available { get; set; }
    /// <summary>
    /// Becomes PASSED or FAILED only when smartctl reports smart_status.passed.
    /// </summary>
    public string OverallStatus { get; set; } = "UNKNOWN";
    public string ModelName { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public int Temperature { get; set; }
    public long PowerOnHours { get; set; }
    public long PowerCycleCount { get; set; }
    public string ErrorMessage { get; set; } = "";
    public string RawJson { get; set; } = "";
    public List<SmartAttribute> Attributes { get; set; } = new();
}

/// <summary>
/// One row of the ATA attribute table, copied from smartctl's JSON with 0 or empty for missing
/// fields.
/// </summary>
public class SmartAttribute
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Value { get; set; }
    public int Worst { get; set; }
    public int Threshold { get; set; }
    public long RawValue { get; set; }
    public string WhenFailed { get; set; } = "";
}

/// <summary>
/// Flattened per-disk record that the monitor sorts into buckets; the three sector counts are raw
/// attribute values.
/// </summary>
public class DiskHealthSummary
{
    public string Device { get; set; } = "";
    public string Name { get; set; } = "";
    public string Size { get; set; } = "";
    public string Model { get; set; } = "";
    public bool IsRotational { get; set; }
    public bool SmartAvailable { get; set; }
    public string OverallStatus { get; set; } = "UNKNOWN";
    public int Temperature { get; set; }
    public long PowerOnHours { get; set; }
    public long ReallocatedSectors { get; set; }
    public long CurrentPendingSectors { get; set; }
    public long OfflineUncorrectable { get; set; }
    public string ErrorMessage { get; set; } = "";
}

public class DiskHealthAlert
{
    public string Level { get; set; } = ""; // "warning" or "critical"
    public string Message { get; set; } = "";
    /// <summary>
    /// Holds the same summary objects that matched the alert rules.
    /// </summary>
    public List<DiskHealthSummary> AffectedDisks { get; set; } = new();
}
