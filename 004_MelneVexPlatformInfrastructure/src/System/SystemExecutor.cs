/*
 * Runs a command line through /bin/bash -c and returns its exit code, standard output and standard
 * error as a CommandResult. Both public methods lead to ExecuteCommandAsync; for sudo it prefixes
 * the command with sudo -S and writes the stored password to the child's stdin. Each run waits at
 * most 30 seconds before the process is killed.
 */
using System.Diagnostics;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Infrastructure.System;

public class SystemExecutor : ISystemExecutor
{
    private readonly TimeSpan _defaultTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Read once in the constructor, so later changes to the environment variable are not seen.
    /// </summary>
    private readonly string _sudoPassword;

    public SystemExecutor()
    {
        // Read sudo password from environment variable
        _sudoPassword = Environment.GetEnvironmentVariable("SUDO_PASSWORD") ?? "";
    }

    public async Task<CommandResult> ExecuteAsync(string command, bool requiresSudo = false)
    {
        if (requiresSudo)
        {
            return await ExecuteSudoAsync(command);
        }
        return await ExecuteCommandAsync(command, false);
    }

    public async Task<CommandResult> ExecuteSudoAsync(string command)
    {
        return await ExecuteCommandAsync(command, true);
    }

    private async Task<CommandResult> ExecuteCommandAsync(string command, bool useSudo)
    {
        // Double quotes are backslash-escaped because the command is wrapped in double quotes for
        // bash -c, e.g. echo "hi" becomes -c "echo \"hi\"".
        var processCommand = useSudo ? $"sudo -S {command.Replace("\"", "\\\"")}" : command.Replace("\"", "\\\"");
        
        // Stdin is redirected only for sudo, since -S makes sudo read the password from it.
        var startInfo = new ProcessStartInfo
        {
            FileName = "/bin/bash",
            Arguments = $"-c \"{processCommand}\"",
            RedirectStandardInput = useSudo,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        try
        {
            using var process = new Process { StartInfo = startInfo };

            var outputLines = new List<string>();
            var errorLines = new List<string>();

            process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null) outputLines.Add(e.Data);
            };

            process.ErrorDataReceived += (sender, e) =>
            {
                if (e.Data != null) errorLines.Add(e.Data);
            };

            process.Start();
            // Reading both pipes asynchronously keeps them from filling and stalling the child.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            if (useSudo)
            {
                await process.StandardInput.WriteLineAsync(_sudoPassword);
                process.StandardInput.Close();
            }

            // The timed WaitForExit blocks, so it runs on a thread-pool thread.
            var completed = await Task.Run(() => process.WaitForExit(_defaultTimeout));

            if (!completed)
            {
                process.Kill();
                return new CommandResult(-1, "", "Command timed out");
            }
            // The timed wait does not wait for the redirected output to drain; this one does.
            process.WaitForExit();

            var exitCode = process.ExitCode;
            var stdout = string.Join(Environment.NewLine, outputLines);
            var stderr = string.Join(Environment.NewLine, errorLines);

            return new CommandResult(exitCode, stdout, stderr);
        }
        catch (Exception ex)
        {
            // Exit code -1 with an empty stdout marks both failures and timeouts.
            return new CommandResult(-1, "", ex.Message);
        }
    }
}
