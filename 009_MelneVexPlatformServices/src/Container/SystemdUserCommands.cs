/*
 * Runs systemctl, journalctl and podman for the service user's systemd user instance: every call
 * gets HOME, XDG_RUNTIME_DIR and the user D-Bus address so `systemctl --user` reaches the right
 * manager, and output is captured rather than written to the console. RunAsync logs a non-zero
 * exit and returns; RunCaptureAsync returns the combined output (or the start failure's message).
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Container;

/// <summary>Process helpers for systemd user units and rootless podman.</summary>
public static class SystemdUserCommands
{
    /// <summary>Folder of the user's own unit files: <c>{home}/.config/systemd/user</c>.</summary>
    public static string UnitDir(string homeDir) => Path.Combine(homeDir, ".config", "systemd", "user");

    /// <summary>
    /// The user's runtime folder: XDG_RUNTIME_DIR when set, else <c>/run/user/{uid}</c> when it
    /// exists, else null.
    /// </summary>
    public static string? GetUserRuntimeDir()
    {
        var fromEnv = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        if (!string.IsNullOrEmpty(fromEnv)) return fromEnv;
        var uid = ReadUid();
        if (uid is null) return null;
        var dir = $"/run/user/{uid}";
        return Directory.Exists(dir) ? dir : null;
    }

    /// <summary>Runs the command; a non-zero exit is logged as a warning, not thrown.</summary>
    public static async Task RunAsync(ILogger logger, string fileName, string arguments, string homeDir, CancellationToken ct = default)
    {
        var (exitCode, output) = await ExecuteAsync(new ProcessStartInfo(fileName, arguments), homeDir, ct);
        if (exitCode != 0)
        {
            logger.LogWarning("[systemd] {File} {Args} exited {Code}: {Output}", fileName, arguments, exitCode, output.Trim());
        }
        else
        {
            logger.LogDebug("[systemd] {File} {Args} ok", fileName, arguments);
        }
    }

    /// <summary>Runs the command and returns stdout followed by stderr. A command that cannot be
    /// started returns the reason as text.</summary>
    public static Task<string> RunCaptureAsync(ILogger logger, string fileName, string arguments, string homeDir, CancellationToken ct = default)
        => CaptureAsync(logger, new ProcessStartInfo(fileName, arguments), homeDir, ct);

    /// <summary>As the overload above, but each argument reaches the program whole, so a path
    /// holding spaces stays one argument.</summary>
    public static Task<string> RunCaptureAsync(ILogger logger, string fileName, IEnumerable<string> arguments, string homeDir, CancellationToken ct = default)
        => CaptureAsync(logger, new ProcessStartInfo(fileName, arguments), homeDir, ct);

    private static async Task<string> CaptureAsync(ILogger logger, ProcessStartInfo psi, string homeDir, CancellationToken ct)
    {
        try
        {
            var (_, output) = await ExecuteAsync(psi, homeDir, ct);
            return output;
        }
        catch (Win32Exception ex)
        {
            logger.LogDebug(ex, "[systemd] could not start {File}", psi.FileName);
            return $"could not start {psi.FileName}: {ex.Message}";
        }
    }

    private static async Task<(int ExitCode, string Output)> ExecuteAsync(ProcessStartInfo psi, string homeDir, CancellationToken ct)
    {
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.Environment["HOME"] = homeDir;
        var runtimeDir = GetUserRuntimeDir();
        if (runtimeDir is not null)
        {
            psi.Environment["XDG_RUNTIME_DIR"] = runtimeDir;
            psi.Environment["DBUS_SESSION_BUS_ADDRESS"] = $"unix:path={runtimeDir}/bus";
        }

        using var process = Process.Start(psi) ?? throw new Win32Exception($"{psi.FileName} did not start");
        var stdout = process.StandardOutput.ReadToEndAsync(ct);
        var stderr = process.StandardError.ReadToEndAsync(ct);
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
        var sb = new StringBuilder(await stdout);
        sb.Append(await stderr);
        return (process.ExitCode, sb.ToString());
    }

    private static string? ReadUid()
    {
        try
        {
            foreach (var line in File.ReadLines("/proc/self/status"))
            {
                if (!line.StartsWith("Uid:", StringComparison.Ordinal)) continue;
                var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                return parts.Length > 1 ? parts[1] : null;
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return null;
    }
}
