/*
 * Watches four GPIO push buttons and runs an action for each new press. The constructor reads the
 * config once to decide whether GPIO is used at all. If it is, every HardwareButton value is
 * opened as a logical pull-up input, and any failure leaves the service in simulation mode.
 * ExecuteAsync then either idles until shutdown or polls all pins every 50 ms and detects presses
 * against _lastState. A press raises OnButtonPressed first and then runs the button's handler: K1
 * shows a system snapshot on the OLED, K2 and K3 show a label with the local time, and K4 grants
 * all pending physical permissions.
 */
using System.Device.Gpio;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

public class ButtonPressedEventArgs : EventArgs
{
    public HardwareButton Button { get; set; }
    /// <summary>
    /// Defaults to the construction time in UTC; HandleButtonPress sets it to the press time.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

public class HardwareButtonService : BackgroundService
{
    private readonly PhysicalPermissionService _permissionService;
    private readonly OledService _oledService;
    private readonly SystemStatsService _systemStatsService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<HardwareButtonService> _logger;
    private GpioController? _controller;
    /// <summary>
    /// True only after every pin has opened; _hardwareEnabled records just the config flag, not
    /// whether GPIO worked.
    /// </summary>
    private bool _gpioAvailable;
    private bool _hardwareEnabled;

    public event EventHandler<ButtonPressedEventArgs>? OnButtonPressed;

    /// <summary>
    /// Holds the last polled pressed state per button. The constructor seeds it with false for
    /// every enum value, so the first poll finds every key.
    /// </summary>
    private readonly Dictionary<HardwareButton, bool> _lastState = new();

    public HardwareButtonService(
        PhysicalPermissionService permissionService,
        OledService oledService,
        SystemStatsService systemStatsService,
        IConfiguration configuration,
        ILogger<HardwareButtonService> logger)
    {
        _permissionService = permissionService;
        _oledService = oledService;
        _systemStatsService = systemStatsService;
        _configuration = configuration;
        _logger = logger;

        // The config key is read first, and the environment variable only if the key is null.
        // Anything that does not parse as a bool, such as 'yes' or an empty value, disables the
        // buttons.
        var enabledFlag = _configuration["Hardware:ButtonsEnabled"]
            ?? Environment.GetEnvironmentVariable("Hardware__ButtonsEnabled");
        _hardwareEnabled = bool.TryParse(enabledFlag, out var b) && b;

        foreach (HardwareButton btn in Enum.GetValues<HardwareButton>())
        {
            _lastState[btn] = false;
        }

        if (_hardwareEnabled)
        {
            TryInitializeGpio();
            return;
        }

        _logger.LogDebug("HardwareButton: disabled by config (Hardware:ButtonsEnabled=false). Running in silent simulation mode - no GPIO access attempted.");
    }

    private void TryInitializeGpio()
    {
        try
        {
            _controller = new GpioController();
            foreach (HardwareButton btn in Enum.GetValues<HardwareButton>())
            {
                // The enum's integer value is used directly as the logical GPIO pin number.
                int btnNum = (int)btn;
                _controller.OpenPin(btnNum, PinMode.InputPullUp);
            }
            _gpioAvailable = true;
            _logger.LogInformation("HardwareButton: GPIO initialized. Monitoring K1-K4 buttons.");
        }
        catch (Exception ex)
        {
            _gpioAvailable = false;
            _controller = null;
            _logger.LogWarning(ex, "HardwareButton: GPIO not available: {Message}", ex.Message);
            _logger.LogInformation("HardwareButton: Running in simulation mode (no physical buttons).");
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_gpioAvailable)
        {
            _logger.LogInformation("HardwareButton: Service started in simulation mode.");
            // In simulation mode nothing is polled; the task only waits for the stopping token.
            await Task.Delay(Timeout.Infinite, stoppingToken);
            return;
        }

        _logger.LogInformation("HardwareButton: Service started. Polling buttons...");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                foreach (HardwareButton btn in Enum.GetValues<HardwareButton>())
                {
                    int btnNum = (int)btn;
                    // On a pull-up input a pressed button pulls the pin to ground, so Low means
                    // pressed.
                    bool currentValue = _controller!.Read(btnNum) == PinValue.Low;
                    bool lastValue = _lastState[btn];

                    // Only a change from released to pressed fires. While a button is held, both
                    // values stay true, so each press fires once.
                    if (currentValue && !lastValue)
                    {
                        // The handler is awaited inside the loop, so no pin is read until it
                        // finishes, including its OLED write.
                        await HandleButtonPress(btn);
                    }

                    _lastState[btn] = currentValue;
                }

                await Task.Delay(50, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "HardwareButton: Polling error: {Message}", ex.Message);
                // After an unexpected error the loop waits one second instead of the usual 50 ms
                // before polling again.
                await Task.Delay(1000, stoppingToken);
            }
        }

        // Runs only after polling stops, so the pins stay open for the whole polling lifetime.
        CleanupGpio();
    }

    private async Task HandleButtonPress(HardwareButton button)
    {
        var timestamp = DateTime.UtcNow;
        _logger.LogInformation("HardwareButton: {Button} pressed at {Timestamp:HH:mm:ss.fff}", button, timestamp);

        // Subscribers run synchronously, before the built-in action for the button.
        OnButtonPressed?.Invoke(this, new ButtonPressedEventArgs
        {
            Button = button,
            Timestamp = timestamp
        });

        switch (button)
        {
            case HardwareButton.K1:
                await HandleK1InfoButton();
                break;
            case HardwareButton.K2:
                await HandleK2ToggleButton();
                break;
            case HardwareButton.K3:
                await HandleK3WifiToggle();
                break;
            case HardwareButton.K4:
                await HandleK4ConfirmButton();
                break;
        }
    }

    private async Task HandleK1InfoButton()
    {
        try
        {
            var snapshot = _systemStatsService.GetSnapshot();
            await _oledService.DisplaySystemSnapshotAsync(snapshot);
            _logger.LogInformation("HardwareButton: K1 - System info displayed on OLED");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "HardwareButton: K1 error: {Message}", ex.Message);
        }
    }

    private async Task HandleK2ToggleButton()
    {
        try
        {
            // Writes only a label and the local time (HH:mm) to the OLED; no other state changes
            // here.
            await _oledService.DisplayAsync("Screen Toggle", $"T:{DateTime.Now:HH:mm}");
            _logger.LogInformation("HardwareButton: K2 - Display toggled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "HardwareButton: K2 error: {Message}", ex.Message);
        }
    }

    private async Task HandleK3WifiToggle()
    {
        try
        {
            await _oledService.DisplayAsync("WiFi Toggle", $"T:{DateTime.Now:HH:mm}");
            _logger.LogInformation("HardwareButton: K3 - WiFi toggle requested");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "HardwareButton: K3 error: {Message}", ex.Message);
        }
    }

    private async Task HandleK4ConfirmButton()
    {
        try
        {
            // Permissions are granted before the OLED message, so a display failure is logged
            // after the grant has already taken effect.
            _permissionService.GrantAllPending();
            await _oledService.DisplayAsync("PERMISSION", "Granted K4");
            _logger.LogInformation("HardwareButton: K4 - Physical permission granted");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "HardwareButton: K4 error: {Message}", ex.Message);
        }
    }

    private void CleanupGpio()
    {
        // The controller is null in simulation mode or after a failed init, and then there is
        // nothing to close.
        if (_controller == null) return;

        try
        {
            foreach (HardwareButton btn in Enum.GetValues<HardwareButton>())
            {
                int btnNum = (int)btn;
                if (_controller.IsPinOpen(btnNum))
                {
                    _controller.ClosePin(btnNum);
                }
            }
            _controller.Dispose();
            _logger.LogInformation("HardwareButton: GPIO cleaned up.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "HardwareButton: GPIO cleanup error: {Message}", ex.Message);
        }
    }
}
