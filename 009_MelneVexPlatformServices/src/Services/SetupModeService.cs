/*
 * Decides whether first-time setup is still open by combining two files under the configured data
 * path. One is a completion marker, checked on every property read; the other is a persisted
 * window-start timestamp, read or created once in the constructor. The constructor fixes
 * WindowStartedUtc and the window length. The status properties then compare the current UTC time
 * against start plus duration, and all of them report no open window as soon as the completion
 * marker exists. OnSetupCompleted only removes the timestamp file; the completion marker must be
 * written separately for IsSetupComplete to turn true.
 */
using System.Globalization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Tracks whether the MelneVex is still in first-time setup mode.
///
/// Setup mode has a <b>time window</b> (default 10 minutes, configurable via
/// <c>MelneVex:SetupWindowMinutes</c> in appsettings.json or the
/// <c>MelneVex__SetupWindowMinutes</c> environment variable). During the window,
/// HTTPS redirect and <c>RequireHost</c> are skipped so setup works regardless
/// of how the user navigates (bare LAN IP, placeholder domain, etc.).
///
/// After the window expires, full security is enforced regardless of whether
/// setup has been completed. If the user hasn't finished setup by then, they
/// can restart the admin service (<c>systemctl restart melnevex-admin</c> or
/// re-run <c>install.sh --reconfigure</c>) to open a new 10-minute window.
///
/// When the setup-complete marker exists (<c>{dataPath}/.setup-complete</c>),
/// the window is permanently closed and full security is always enforced.
/// </summary>
public sealed class SetupModeService
{
    private readonly ILogger<SetupModeService> _logger;
    private readonly string _dataPath;
    private readonly TimeSpan _windowDuration;

    /// <summary>
    /// The UTC time at which the setup window opened (first startup on fresh system).
    /// Persisted in <c>{dataPath}/.setup-window-start</c> so it survives restarts
    /// without resetting the 10-minute timer.
    /// </summary>
    public DateTime WindowStartedUtc { get; }

    /// <summary>
    /// The configured window duration from <c>MelneVex:SetupWindowMinutes</c>.
    /// </summary>
    public TimeSpan WindowDuration => _windowDuration;

    /// <summary>
    /// The exact UTC datetime when the setup window closes. <c>null</c> when
    /// setup is complete.
    /// </summary>
    public DateTime? WindowExpiresAtUtc =>
        !IsSetupComplete ? WindowStartedUtc + _windowDuration : null;

    /// <summary>
    /// True when the setup-complete marker file exists. After this marker is
    /// written by the setup wizard handler, this property permanently returns
    /// <c>true</c> regardless of the time window.
    /// </summary>
    public bool IsSetupComplete
    {
        // The file is checked on each access rather than cached, so a marker written while the
        // service runs closes the window at once, and every status property costs a file-system
        // check.
        get
        {
            var markerPath = Path.Combine(_dataPath, ".setup-complete");
            return File.Exists(markerPath);
        }
    }

    /// <summary>
    /// True when setup is not complete but the 10-minute window has not yet expired.
    /// When this is true, HTTPS redirect and RequireHost are skipped.
    /// </summary>
    public bool IsWindowActive =>
        !IsSetupComplete && DateTime.UtcNow < WindowStartedUtc + _windowDuration;

    /// <summary>
    /// True when setup is NOT complete and the 10-minute window has passed.
    /// Once this transitions to true, HTTPS redirect and RequireHost are enabled.
    /// </summary>
    public bool HasWindowExpired =>
        !IsSetupComplete && DateTime.UtcNow >= WindowStartedUtc + _windowDuration;

    /// <summary>
    /// The time remaining in the setup window, or <see cref="TimeSpan.Zero"/> if
    /// the window has expired or setup is complete.
    /// </summary>
    public TimeSpan RemainingWindow =>
        !IsSetupComplete && !HasWindowExpired
            ? (WindowStartedUtc + _windowDuration) - DateTime.UtcNow
            : TimeSpan.Zero;

    public SetupModeService(IConfiguration configuration, ILogger<SetupModeService> logger)
    {
        _logger = logger;
        _dataPath = configuration["MelneVex:DataPath"] ?? "/data/melnevex";

        // A missing, zero or negative setting falls back to 10 minutes: 0 gives 10, 15 gives 15.
        var setupWindowMinutes = configuration.GetValue<int?>("MelneVex:SetupWindowMinutes") ?? 10;
        _windowDuration = TimeSpan.FromMinutes(setupWindowMinutes > 0 ? setupWindowMinutes : 10);

        var markerPath = Path.Combine(_dataPath, ".setup-complete");
        var isComplete = File.Exists(markerPath);

        // With the marker present, the start is set to DateTime.MinValue and the leftover
        // timestamp file is removed. That start is never used for timing, because every status
        // property checks IsSetupComplete first.
        if (isComplete)
        {
            // Setup already done — no window needed
            WindowStartedUtc = DateTime.MinValue;
            TryDeleteWindowStartFile();
            _logger.LogInformation("[SetupMode] Setup is complete — full security enforced.");
            return;
        }

        // Read or create the persisted window-start timestamp
        WindowStartedUtc = ReadOrCreateWindowStart();
        var expiresAt = WindowStartedUtc + _windowDuration;

        if (HasWindowExpired)
        {
            _logger.LogCritical(
                "[SetupMode] Setup window EXPIRED at {ExpiryUtc:u}. "
                + "Security middleware is enforcing host restrictions. "
                + "Complete setup at /setup ASAP. To start a fresh window: "
                + "sudo systemctl restart melnevex-admin (or run install.sh --reconfigure).",
                expiresAt);
        }
        else
        {
            // The cast truncates, so 9.8 minutes left is logged as 9.
            var remaining = (int)RemainingWindow.TotalMinutes;
            _logger.LogWarning(
                "[SetupMode] Setup mode ACTIVE — window expires at {ExpiryUtc:u} "
                + "({RemainingMin} min remaining). HTTPS redirect and RequireHost "
                + "are SKIPPED. Complete setup at http://<server-IP>:5000/setup.",
                expiresAt, remaining);
        }
    }

    /// <summary>
    /// Called after the setup-complete marker is written. Deletes the
    /// <c>.setup-window-start</c> file so no new window can ever open.
    /// </summary>
    public void OnSetupCompleted()
    {
        // Only the timestamp file is touched; WindowStartedUtc keeps its value for this instance.
        TryDeleteWindowStartFile();
        _logger.LogInformation("[SetupMode] Setup completed — window-start marker removed.");
    }

    private DateTime ReadOrCreateWindowStart()
    {
        var startPath = Path.Combine(_dataPath, ".setup-window-start");

        if (File.Exists(startPath))
        {
            try
            {
                var text = File.ReadAllText(startPath).Trim();
                // The writer below uses the round-trip 'O' format, which ends in 'Z' for a UTC
                // time, and RoundtripKind keeps that as DateTimeKind.Utc to match DateTime.UtcNow.
                // Text that fails to parse drops through to writing a new start.
                if (DateTime.TryParse(text, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out var parsed))
                {
                    return parsed;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "[SetupMode] Failed to read .setup-window-start — creating a new one.");
            }
        }

        // First startup: create the window-start marker now
        var now = DateTime.UtcNow;
        try
        {
            Directory.CreateDirectory(_dataPath);
            // If writing fails, the in-memory start is still returned, so this window runs
            // normally, but the next construction finds no file and starts a fresh one.
            File.WriteAllText(startPath, now.ToString("O"));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[SetupMode] Failed to write .setup-window-start. Window will reset on next restart.");
        }

        return now;
    }

    private void TryDeleteWindowStartFile()
    {
        // Failures are logged at debug level and swallowed, so neither construction nor
        // OnSetupCompleted can fail over a leftover file.
        try
        {
            var startPath = Path.Combine(_dataPath, ".setup-window-start");
            if (File.Exists(startPath))
                File.Delete(startPath);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[SetupMode] Could not delete .setup-window-start (non-fatal).");
        }
    }
}
