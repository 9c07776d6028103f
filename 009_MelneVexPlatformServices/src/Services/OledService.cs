/*
 * Drives a 128x64 SSD1315/SSD1306 panel over I2C, or only logs the text when the panel cannot be
 * opened. The constructor probes the bus, then either sends the power-up command sequence or
 * switches to simulation mode. That flag decides the path of every later display call. The public
 * display methods format status values into two text lines and pass them to DisplayAsync, which
 * clears the panel, renders each line into a 128-byte column buffer with a built-in font and
 * writes it as display data. The file also holds a ping-based upstream reachability check and the
 * HardwareAuditResult data holder.
 */
using System.Device.I2c;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// OLED Service for SSD1315/SSD1306 128x64 display.
/// Handles physical hardware detection and VM/simulation mode.
/// Uses I2C Bus 1, Address 0x3C.
/// </summary>
public class OledService
{
    private readonly ILogger<OledService> _logger;
    /// <summary>
    /// Null in simulation mode and after a failed initialization; every low-level write checks it
    /// and returns without writing when it is null.
    /// </summary>
    private I2cDevice? _i2cDevice;
    /// <summary>
    /// Set in the constructor and switched to true if initialization throws; it is never set back
    /// to false, so an instance that falls back stays in log-only mode.
    /// </summary>
    private bool _isSimulationMode;
    /// <summary>
    /// The probe and the real connection both use this bus and address, so they always open the
    /// same device.
    /// </summary>
    private const int I2cBusId = 1;
    private const int Ssd1315Address = 0x3C;

    /// <summary>
    /// Sizes the per-line buffer: one byte per column, each byte holding the 8 vertical pixels of
    /// that column within a page.
    /// </summary>
    private const int Width = 128;
    private const int Height = 64;

    /// <summary>
    /// Gets whether the service is running in simulation mode (VM or no hardware).
    /// </summary>
    public bool IsSimulationMode => _isSimulationMode;
    private DateTime _lastDisplayTime = DateTime.MinValue;

    public OledService(ILogger<OledService> logger)
    {
        _logger = logger;
        // The mode must be decided before InitializeOled runs, because that method branches on it.
        _isSimulationMode = !IsPhysicalHardwareAvailable();
        InitializeOled();
    }

    /// <summary>
    /// Detects if physical OLED hardware is available by attempting I2C communication.
    /// </summary>
    private bool IsPhysicalHardwareAvailable()
    {
        try
        {
            var settings = new I2cConnectionSettings(I2cBusId, Ssd1315Address);
            // Only device creation is tested and the probe is disposed at once; InitializeOled
            // opens the connection again, so this returns true whenever Create does not throw.
            using var device = I2cDevice.Create(settings);
            // If we can create the device without exception, hardware might be available
            return device != null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OLED hardware detection failed: {Message}", ex.Message);
            // Any exception here, such as a missing bus, selects simulation mode.
            return false;
        }
    }

    private void InitializeOled()
    {
        if (_isSimulationMode)
        {
            _logger.LogInformation("OLED: VM/simulation mode - using Console output");
            _logger.LogInformation("OLED: For physical OLED, run on physical host");
            // Show boot animation even in simulation mode
            ShowBootAnimation();
            return;
        }

        try
        {
            var settings = new I2cConnectionSettings(I2cBusId, Ssd1315Address);
            _i2cDevice = I2cDevice.Create(settings);

            if (_i2cDevice != null)
            {
                // Sends the controller setup before anything is drawn.
                InitializeSequence();
                _logger.LogInformation("OLED: I2C initialized successfully");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OLED: I2C initialization failed: {Message}", ex.Message);
            _logger.LogInformation("OLED: Switching to simulation mode");
            // Falling back here routes DisplayAsync and ClearAsync to the logging path, and the
            // null device makes any low-level write a no-op.
            _isSimulationMode = true;
            _i2cDevice = null;
            ShowBootAnimation();
        }
    }

    private void InitializeSequence()
    {
        if (_i2cDevice == null) return;

        // SSD1315 init - complete initialization sequence
        SendCommand(0xAE);  // Display OFF
        // Every setting below is sent while the panel is switched off, and each value byte must
        // directly follow its command byte.
        SendCommand(0x00);  // Set lower column address
        SendCommand(0x10);  // Set higher column address
        SendCommand(0x40);  // Set display start line
        SendCommand(0xB0);  // Set page start address
        SendCommand(0x81);  // Set contrast control
        SendCommand(0xFF);  // Maximum contrast
        SendCommand(0xA1);  // Set segment re-map
        SendCommand(0xA6);  // Normal display
        SendCommand(0xA8);  // Set multiplex ratio
        SendCommand(0x3F);  // 1/64 duty
        SendCommand(0xC8);  // Set COM output scan direction
        SendCommand(0xD3);  // Set display offset
        SendCommand(0x00);  // No offset
        SendCommand(0xD5);  // Set osc frequency
        SendCommand(0x80);  // Default frequency
        SendCommand(0xD8);  // Set area color mode
        SendCommand(0x05);  // Area color mode
        SendCommand(0xD9);  // Set pre-charge period
        SendCommand(0xF1);  // High pre-charge for 1.3" 128x64 SSD1315
        SendCommand(0xDA);  // Set com pins hardware config
        SendCommand(0x12);  // Alternative com pin, no left/right remap (for 1.3" 128x64)
        SendCommand(0xDB);  // Set vcomh
        SendCommand(0x30);  // 0.83xVcc
        SendCommand(0x8D);  // Charge pump setting
        SendCommand(0x14);  // Enable charge pump
        SendCommand(0xAF);  // Display ON
    }

    private void SendCommand(byte command)
    {
        if (_i2cDevice == null) return;
        try
        {
            // The leading 0x00 control byte marks the next byte as a command; a failure is only
            // logged, so a command sequence continues past a failed byte.
            _i2cDevice.Write(new byte[] { 0x00, command });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OLED SendCommand failed: {Message}", ex.Message);
        }
    }

    private void SendData(byte[] data)
    {
        if (_i2cDevice == null) return;
        try
        {
            // Prefixes the row with a 0x40 control byte that marks the rest as display data, so
            // one write carries a whole 128-byte row.
            var buffer = new byte[data.Length + 1];
            buffer[0] = 0x40;
            Array.Copy(data, 0, buffer, 1, data.Length);
            _i2cDevice.Write(buffer);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OLED SendData failed: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Displays two lines of text on the OLED.
    /// </summary>
    public async Task DisplayAsync(string line1, string line2)
    {
        if (_isSimulationMode)
        {
            await SimulateDisplayAsync(line1, line2);
            return;
        }

        try
        {
            // Clears all pages first so nothing from the previous screen remains.
            ClearScreen();
            var page0 = CreateTextLine(line1, 0);
            var page2 = CreateTextLine(line2, 2);
            SendCommand(0xB0);
            SendCommand(0x00);
            SendCommand(0x10);
            SendData(page0);
            SendCommand(0xB2);
            SendCommand(0x00);
            SendCommand(0x10);
            SendData(page2);
            // Records the last write time in local time.
            _lastDisplayTime = DateTime.Now;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OLED I2C display error: {Message}", ex.Message);
            // If rendering throws, the two lines are still logged.
            await SimulateDisplayAsync(line1, line2);
        }
    }

    /// <summary>
    /// Displays system snapshot information.
    /// </summary>
    public async Task DisplaySystemSnapshotAsync(SystemSnapshot snapshot)
    {
        // Display current system status
        var line1 = $"Temp:{snapshot.CpuTemp:F1}C Mem:{snapshot.MemoryPercent:F0}%";
        // Example: CpuTemp 47.26 and MemoryPercent 63.4 give "Temp:47.3C Mem:63%". On the panel
        // each line is cut to 16 characters, so much of line2 is not shown.
        var line2 = $"Disk:{snapshot.StoragePercent:F0}% IP:{snapshot.IpAddress}";
        await DisplayAsync(line1, line2);
    }

    /// <summary>
    /// Displays DNS service status.
    /// </summary>
    public async Task DisplayDnsStatusAsync(bool isHealthy, string? errorMessage = null)
    {
        // A supplied errorMessage replaces line2 whether or not the check was healthy; the server
        // names in both lines are fixed text, not taken from the check result.
        var line1 = isHealthy ? "DNS: OK (8.8.8.8)" : "[WARN] DNS Timeout";
        var line2 = errorMessage ?? (isHealthy ? "Upstream: 1.1.1.1" : "Check upstream DNS");
        await DisplayAsync(line1, line2);
    }

    /// <summary>
    /// Checks DNS upstream reachability.
    /// </summary>
    public async Task<bool> CheckDnsHealthAsync(int timeoutMs = 3000)
    {
        // Check if we can reach the DNS upstream (8.8.8.8, 1.1.1.1)
        var dnsServers = new[] { "8.8.8.8", "1.1.1.1" };
        // Servers are tried in order, and the first successful echo reply returns true, so the
        // second is pinged only when the first fails. This is an ICMP reachability test, not a DNS
        // query, and the worst case waits about twice timeoutMs.
        foreach (var dns in dnsServers)
        {
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(dns, timeoutMs);
                if (reply.Status == IPStatus.Success)
                {
                    _logger.LogInformation("DNS: Upstream {Dns} reachable", dns);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // An exception is logged and the next server is tried instead of ending the check.
                _logger.LogWarning(ex, "DNS: Cannot connect to {Dns}: {Message}", dns, ex.Message);
            }
        }
        // False means neither server answered within the timeout.
        return false;
    }

    /// <summary>
    /// Displays service deployment status.
    /// </summary>
    public async Task DisplaySystemStatusAsync(string service1, string service2)
    {
        // Display service status: svc1, svc2
        await DisplayAsync(
            $"S1: {TruncateOrPad(service1, 12)}",
            $"S2: {TruncateOrPad(service2, 12)}"
        );
    }

    /// <summary>
    /// Displays hardware audit results on OLED.
    /// </summary>
    public async Task DisplayHardwareAuditAsync(HardwareAuditResult audit)
    {
        // Only CpuInfo and UsbStatus are shown; IsPhysicalMode and I2cStatus do not appear on the
        // panel.
        var line1 = $"[CPU] {audit.CpuInfo}";
        var line2 = $"[USB] {audit.UsbStatus}";
        await DisplayAsync(line1, line2);
    }

    /// <summary>
    /// Clears the OLED display.
    /// </summary>
    public async Task ClearAsync()
    {
        // In simulation mode a clear is only logged.
        if (_isSimulationMode)
        {
            _logger.LogInformation("OLED: Clear display");
            return;
        }

        try
        {
            ClearScreen();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OLED: Clear error: {Message}", ex.Message);
        }
    }

    private void ClearScreen()
    {
        if (_i2cDevice == null) return;
        // Eight pages of 8 pixel rows cover the 64-pixel height. For page y, command 0xB0+y
        // selects the page and 0x00/0x10 reset the column to 0; then a 128-byte zero row blanks
        // that page.
        for (int y = 0; y < 8; y++)
        {
            SendCommand((byte)(0xB0 + y));
            SendCommand(0x00);
            SendCommand(0x10);
            var emptyRow = new byte[Width];
            Array.Fill(emptyRow, (byte)0);
            SendData(emptyRow);
        }
    }

    private byte[] CreateTextLine(string text, int page)
    {
        var buffer = new byte[Width];
        Array.Fill(buffer, (byte)0);
        // Null or empty text yields an all-zero, blank row.
        if (string.IsNullOrEmpty(text)) return buffer;
        // Text is cut to 16 characters, because each character takes 8 columns and 16 × 8 = 128
        // fills the width.
        text = text.Length > 16 ? text[..16] : text;
        for (int i = 0; i < text.Length; i++)
        {
            // The cast keeps only the low byte of each UTF-16 char.
            var charCode = (byte)text[i];
            for (int col = 0; col < 8; col++)
            {
                // Character i fills columns i*8 to i*8+7; for example, the third character (i=2)
                // fills columns 16 to 23.
                int bufferIdx = i * 8 + col;
                if (bufferIdx < Width)
                    buffer[bufferIdx] = GetCharBitmap(charCode, col);
            }
        }
        return buffer;
    }

    private byte GetCharBitmap(byte character, int column)
    {
        // The table holds five column bytes per glyph, indexed from the space character.
        var font = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x5F, 0x00, 0x00, 0x00, 0x07, 0x00, 0x07, 0x00,
            0x14, 0x7F, 0x14, 0x7F, 0x14, 0x24, 0x2A, 0x7F, 0x2A, 0x12, 0x23, 0x13, 0x08, 0x64, 0x62,
            0x36, 0x49, 0x56, 0x20, 0x50, 0x00, 0x08, 0x07, 0x03, 0x00, 0x00, 0x1C, 0x22, 0x41, 0x00,
            0x00, 0x41, 0x22, 0x1C, 0x00, 0x2A, 0x1C, 0x7F, 0x1C, 0x2A, 0x08, 0x08, 0x3E, 0x08, 0x08,
            0x00, 0x80, 0x70, 0x00, 0x00, 0x08, 0x08, 0x08, 0x08, 0x08, 0x00, 0x00, 0x60, 0x00, 0x00,
            0x20, 0x10, 0x08, 0x04, 0x02, 0x3E, 0x51, 0x49, 0x45, 0x3E, 0x00, 0x42, 0x7F, 0x40, 0x00,
            0x42, 0x61, 0x51, 0x49, 0x46, 0x21, 0x41, 0x45, 0x4B, 0x31, 0x18, 0x14, 0x12, 0x7F, 0x10,
            0x27, 0x45, 0x45, 0x45, 0x39, 0x3C, 0x4A, 0x49, 0x49, 0x30, 0x01, 0x71, 0x09, 0x05, 0x03,
            0x36, 0x49, 0x49, 0x49, 0x36, 0x06, 0x49, 0x49, 0x29, 0x1E, 0x00, 0x00, 0x14, 0x00, 0x00,
            0x00, 0x40, 0x34, 0x00, 0x00, 0x00, 0x08, 0x14, 0x22, 0x41, 0x14, 0x14, 0x14, 0x14, 0x14,
            0x00, 0x41, 0x22, 0x14, 0x08, 0x02, 0x01, 0x51, 0x09, 0x06, 0x32, 0x4D, 0x49, 0x49, 0x31,
            0x7C, 0x12, 0x11, 0x12, 0x7C, 0x7F, 0x49, 0x49, 0x49, 0x31, 0x3E, 0x41, 0x41, 0x41, 0x22,
            0x7F, 0x41, 0x41, 0x41, 0x3E, 0x7F, 0x49, 0x49, 0x49, 0x36, 0x7F, 0x09, 0x09, 0x09, 0x01,
            0x3E, 0x41, 0x49, 0x49, 0x7A, 0x7F, 0x08, 0x08, 0x08, 0x7F, 0x00, 0x41, 0x7F, 0x41, 0x00,
            0x20, 0x40, 0x41, 0x3F, 0x01, 0x7F, 0x08, 0x14, 0x22, 0x41, 0x7F, 0x40, 0x40, 0x40, 0x40,
            0x7F, 0x02, 0x0C, 0x02, 0x7F, 0x7F, 0x04, 0x08, 0x10, 0x7F, 0x3E, 0x41, 0x41, 0x41, 0x3E,
            0x7F, 0x09, 0x09, 0x09, 0x06, 0x3E, 0x41, 0x51, 0x21, 0x5E, 0x7F, 0x09, 0x19, 0x29, 0x46,
            0x46, 0x49, 0x49, 0x49, 0x31, 0x01, 0x01, 0x7F, 0x01, 0x01, 0x3F, 0x40, 0x40, 0x40, 0x3F,
            0x1F, 0x20, 0x40, 0x20, 0x1F, 0x3F, 0x40, 0x38, 0x40, 0x3F, 0x63, 0x14, 0x08, 0x14, 0x63,
            0x07, 0x08, 0x70, 0x08, 0x07, 0x61, 0x51, 0x49, 0x45, 0x43, 0x00, 0x00, 0x7F, 0x00, 0x00,
            0x41, 0x63, 0x55, 0x49, 0x41, 0x00, 0x00, 0x00, 0x00, 0x00
        };
        var charIndex = character - 0x20;
        // Codes below 0x20 or past the table's glyph count give 0, a blank column.
        if (charIndex < 0 || charIndex >= font.Length / 5) return 0;
        // Columns 0-4 of a character read the glyph's 5 bytes and columns 5-7 stay blank; for
        // example, a space (0x20) gives charIndex 0, and column 1 reads font[1].
        if (column >= 5) return 0;
        var colIndex = charIndex * 5 + column;
        return (colIndex < font.Length) ? font[colIndex] : (byte)0;
    }

    private Task SimulateDisplayAsync(string line1, string line2)
    {
        // Logs both lines in one entry and updates the last display time, just as a real write
        // does.
        _logger.LogInformation("OLED Display: [{Line1}] [{Line2}]", line1, line2);
        _lastDisplayTime = DateTime.Now;
        return Task.CompletedTask;
    }

    private void ShowBootAnimation()
    {
        _logger.LogInformation("MelneVex Agent - VM Mode - Boot sequence");
        _logger.LogInformation("SYS: Initializing...");
        _logger.LogInformation("NET: Network ready");
        _logger.LogInformation("DNS: DNS service active");
        _logger.LogInformation("OK: MelneVex Ready");
        _logger.LogInformation("OLED: SIMULATION (no hardware)");
    }

    /// <summary>
    /// Makes the S1/S2 lines exactly 16 characters: "S1: " plus 12. For example, "nginx" gets 7
    /// trailing spaces, a 15-character name keeps its first 12, and null or empty gives 12 spaces.
    /// </summary>
    private static string TruncateOrPad(string s, int length)
    {
        if (string.IsNullOrEmpty(s))
            return new string(' ', length);
        if (s.Length > length)
            return s[..length];
        return s.PadRight(length);
    }
}

/// <summary>
/// Result of hardware audit check on startup.
/// </summary>
public class HardwareAuditResult
{
    /// <summary>
    /// Gets or sets whether the host is running in physical mode (vs VM).
    /// </summary>
    public bool IsPhysicalMode { get; set; }

    /// <summary>
    /// Gets or sets the CPU information string.
    /// </summary>
    public string CpuInfo { get; set; } = "Unknown";

    /// <summary>
    /// Gets or sets the USB device status.
    /// </summary>
    public string UsbStatus { get; set; } = "Unknown";

    /// <summary>
    /// Gets or sets the I2C/hardware status.
    /// </summary>
    public string I2cStatus { get; set; } = "Unknown";
}
