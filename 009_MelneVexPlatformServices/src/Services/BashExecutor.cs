/*
 * Runs a command through /bin/bash -c with both streams captured and a time limit, killing the
 * process tree if it runs over. RunAsync folds the result into one string, preferring stderr
 * whenever it has text. RunWithOutputAsync returns both streams and whether the exit code was
 * zero. The one-argument forms apply DefaultTimeout; the others use the caller's token.
 */
using System.Diagnostics;
using System.Threading;

namespace MelneVex.Platform.Services.Services;

public static class BashExecutor
{
    /// <summary>
    /// Static and read at each call, so changing it affects all later commands started without a
    /// token.
    /// </summary>
    public static TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(30);

    public static async Task<string> RunAsync(string command)
    {
        using var cts = new CancellationTokenSource(DefaultTimeout);
        return await RunAsync(command, cts.Token);
    }

    public static async Task<string> RunAsync(string command, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "/bin/bash",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-c");
        // The command goes to bash as one argument that bash parses, so callers must quote any
        // values they embed.
        psi.ArgumentList.Add(command);
        using var process = Process.Start(psi);
        if (process == null) return "Failed to start process";
        string output;
        string error;
        try
        {
            var outputTask = process.StandardOutput.ReadToEndAsync(ct);
            var errorTask = process.StandardError.ReadToEndAsync(ct);
            output = await outputTask;
            error = await errorTask;
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Kill(true) also ends child processes, and errors from a process that has already
            // exited are ignored.
            try { process.Kill(true); } catch { }
            return $"TIMEOUT after {DefaultTimeout.TotalSeconds}s: {command}";
        }
        // The exit code is not used here. Example: a command that succeeds but prints a warning to
        // stderr returns only that warning.
        return string.IsNullOrEmpty(error) ? output : error;
    }

    public static async Task<(bool Success, string Output, string Error)> RunWithOutputAsync(string command)
    {
        using var cts = new CancellationTokenSource(DefaultTimeout);
        return await RunWithOutputAsync(command, cts.Token);
    }

    public static async Task<(bool Success, string Output, string Error)> RunWithOutputAsync(string command, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "/bin/bash",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(command);
        using var process = Process.Start(psi);
        if (process == null) return (false, "", "Failed to start process");
        string output;
        string error;
        try
        {
            var outputTask = process.StandardOutput.ReadToEndAsync(ct);
            var errorTask = process.StandardError.ReadToEndAsync(ct);
            output = await outputTask;
            error = await errorTask;
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch { }
            return (false, "", $"TIMEOUT after {DefaultTimeout.TotalSeconds}s: {command}");
        }
        return (process.ExitCode == 0, output, error);
    }
}
