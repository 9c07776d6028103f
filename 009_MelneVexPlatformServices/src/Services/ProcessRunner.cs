/*
 * Starts an external program with its arguments passed one by one and collects stdout and stderr
 * into two builders through event handlers. It then waits either for the program to exit or for an
 * optional timeout. Every command gets a fixed HOME and, when a user runtime directory is found,
 * the runtime and session bus variables that point into it. The outcome comes back as a
 * ProcessResult. A timeout yields exit code -1, TimedOut set, and whatever output was captured
 * before the kill.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using MelneVex.Platform.Services.Container;

namespace MelneVex.Platform.Services.Services;

public sealed record ProcessResult(int ExitCode, string Stdout, string Stderr, bool TimedOut)
{
    /// <summary>
    /// A run counts as successful only when the exit code is 0 and there was no timeout.
    /// </summary>
    public bool Success => ExitCode == 0 && !TimedOut;
    /// <summary>
    /// Stderr is appended on a new line only when it is not empty, and the whole is then trimmed.
    /// For example, Stdout "ok" with Stderr "warn" gives "ok\nwarn", while an empty Stderr gives
    /// just "ok".
    /// </summary>
    public string Combined => (string.IsNullOrEmpty(Stderr) ? Stdout : Stdout + "\n" + Stderr).Trim();
}

/// <summary>
/// Runs an external process with an argument list, an optional timeout and
/// stdout/stderr capture:
///   - stdout/stderr are READ concurrently with the wait, so a child writing
///     more than one pipe-buffer of output cannot deadlock;
///   - a timed-out process's whole tree is killed;
///   - every command runs with HOME plus, when a systemd user session
///     exists, XDG_RUNTIME_DIR and DBUS_SESSION_BUS_ADDRESS, which
///     `systemctl --user` needs to reach the user session.
/// </summary>
public sealed class ProcessRunner : IProcessRunner
{
    private readonly ILogger<ProcessRunner> _logger;
    private readonly string _homeDir;

    public ProcessRunner(ILogger<ProcessRunner> logger)
    {
        _logger = logger;
        // Resolved once here, so every run gets the same HOME: the HOME variable if set, else the
        // user profile folder, else a fixed path.
        _homeDir = Environment.GetEnvironmentVariable("HOME")
                   ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) ?? "/opt/melnevex";
    }

    public async Task<ProcessResult> RunAsync(
        string fileName,
        IReadOnlyList<string> arguments,
        string workingDirectory,
        TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        var psi = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = workingDirectory,
        };
        // ArgumentList hands each entry to the child as its own argument, so spaces or quotes
        // inside one entry are not split or reinterpreted.
        foreach (var arg in arguments) psi.ArgumentList.Add(arg);

        psi.Environment["HOME"] = _homeDir;
        var runtimeDir = SystemdUserCommands.GetUserRuntimeDir();
        if (runtimeDir is not null)
        {
            psi.Environment["XDG_RUNTIME_DIR"] = runtimeDir;
            psi.Environment["DBUS_SESSION_BUS_ADDRESS"] = $"unix:path={runtimeDir}/bus";
        }

        using var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        // A null Data marks the end of that stream and is not appended.
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) stdout.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) stderr.AppendLine(e.Data); };

        if (!process.Start()) throw new InvalidOperationException($"failed to start {fileName}");
        // Reading starts right after Start and before any wait, so both pipes drain while the
        // child runs.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        var exitTask = process.WaitForExitAsync(ct);

        if (timeout is { } limit)
        {
            var timeoutTask = Task.Delay(limit, ct);
            var winner = await Task.WhenAny(exitTask, timeoutTask);
            if (winner != exitTask)
            {
                _logger.LogWarning("[ProcessRunner] {File} timed out after {Timeout}s — killing process tree",
                    fileName, limit.TotalSeconds);
                try { process.Kill(entireProcessTree: true); }
                catch (Exception ex) { _logger.LogWarning(ex, "[ProcessRunner] kill on timeout failed"); }
                await exitTask; // observe cancellation/exit; fall through with partial output
                try { process.WaitForExit(); } catch { }
                // Output is whatever the handlers collected before the kill. The -1 is not the
                // child's exit code; it marks the timeout, which Success also rejects through
                // TimedOut.
                return new ProcessResult(-1, stdout.ToString().Trim(), stderr.ToString().Trim(), true);
            }
        }
        else
        {
            try { await exitTask; }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); }
                catch (Exception ex) { _logger.LogWarning(ex, "[ProcessRunner] kill on cancellation failed"); }
                throw;
            }
        }

        // The parameterless WaitForExit also waits for the asynchronous readers to finish, so both
        // builders are complete before they are read.
        process.WaitForExit();
        return new ProcessResult(
            process.ExitCode,
            stdout.ToString().Trim(),
            stderr.ToString().Trim(),
            false);
    }
}
