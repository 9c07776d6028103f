/*
 * Lists and controls systemd services, and reads their logs and processes, by running systemctl,
 * journalctl and ps through the executor. Each caller-supplied name must pass IsSafeName before it
 * is put into a command string. A rejected name gives an empty result or a CommandResult with exit
 * code 1. GetServicesAsync builds each ServiceStatus from a list-units row plus two more commands
 * per unit, so its cost grows with the number of units listed.
 */
using System.Text.RegularExpressions;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Application.Services;

public class SystemdService : ISystemdService
{
    private readonly ISystemExecutor _executor;

    public SystemdService(ISystemExecutor executor)
    {
        _executor = executor;
    }

    /// <summary>
    /// Allows only letters, digits and @ . _ : -, and null or empty fails.
    /// </summary>
    private static bool IsSafeName(string? value) =>
        !string.IsNullOrEmpty(value) && Regex.IsMatch(value, @"^[A-Za-z0-9@._:-]+$");

    public async Task<IEnumerable<ServiceStatus>> GetServicesAsync(string prefix = "")
    {
        if (!string.IsNullOrEmpty(prefix) && !IsSafeName(prefix))
        {
            return Enumerable.Empty<ServiceStatus>();
        }

        // With a prefix, grep filters the rows and matches the text anywhere in a row, not only at
        // its start.
        var command = string.IsNullOrEmpty(prefix)
            ? "systemctl list-units --type=service --all --no-pager --no-legend"
            : $"systemctl list-units --type=service --all --no-pager --no-legend | grep {prefix}";

        var result = await _executor.ExecuteSudoAsync(command);
        
        if (!result.IsSuccess || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            return Enumerable.Empty<ServiceStatus>();
        }

        var services = new List<ServiceStatus>();
        var lines = result.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        foreach (var line in lines)
        {
            // Strips a leading status marker so the unit name is the first token. The columns are
            // then unit, load, active and sub state.
            var parts = line.Trim().TrimStart('●', '*').Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 4)
            {
                // For example, "foo.service" becomes "foo", and a name without that suffix is kept
                // as is.
                var serviceName = parts[0].EndsWith(".service") ? parts[0][..^".service".Length] : parts[0];
                var loadState = parts[1];
                var activeState = parts[2];
                var subState = parts[3];

                // Each listed unit costs a show call and an is-enabled call, run one after
                // another.
                var statusCommand = $"systemctl show {serviceName} --property=ActiveEnterTimestamp,MainPID";
                var statusResult = await _executor.ExecuteSudoAsync(statusCommand);
                
                // Both parsers read the output even when the show command failed. Empty output
                // gives null.
                var activeTimestamp = ParseTimestamp(statusResult.StandardOutput);
                var mainPid = ParseMainPid(statusResult.StandardOutput);

                var isEnabled = await IsServiceEnabledAsync(serviceName);

                services.Add(new ServiceStatus(
                    Name: serviceName,
                    State: activeState,
                    IsEnabled: isEnabled,
                    ActiveEnterTimestamp: activeTimestamp,
                    MainPID: mainPid));
            }
        }

        return services;
    }

    private async Task<bool> IsServiceEnabledAsync(string serviceName)
    {
        var result = await _executor.ExecuteSudoAsync($"systemctl is-enabled {serviceName}");
        // Only the exact output "enabled" counts. Other states such as "static" or "disabled" give
        // false.
        return result.StandardOutput.Trim() == "enabled";
    }

    private DateTime? ParseTimestamp(string output)
    {
        if (string.IsNullOrEmpty(output)) return null;
        var line = output.Split('\n').FirstOrDefault(l => l.StartsWith("ActiveEnterTimestamp="));
        // systemd writes "Mon 2024-01-15 10:30:45 UTC" in the host's zone; the weekday and zone name don't parse.
        var parts = line?["ActiveEnterTimestamp=".Length..].Trim().Split(' ');
        // parts[1] and parts[2] are the date and time. An empty value, such as for a unit that was
        // never active, has fewer than three parts and gives null.
        if (parts is { Length: >= 3 } && DateTime.TryParse($"{parts[1]} {parts[2]}", null, System.Globalization.DateTimeStyles.AssumeLocal, out var result))
            return result;
        return null;
    }

    private string? ParseMainPid(string output)
    {
        var lines = output.Split('\n');
        foreach (var line in lines)
        {
            if (line.StartsWith("MainPID="))
            {
                var pid = line.Split('=')[1].Trim();
                // A PID of "0" means there is no main process and is returned as null.
                return pid != "0" ? pid : null;
            }
        }
        return null;
    }

    public async Task<CommandResult> StartServiceAsync(string serviceName)
    {
        if (!IsSafeName(serviceName))
        {
            return new CommandResult(1, "", "Invalid service name");
        }

        return await _executor.ExecuteSudoAsync($"systemctl start {serviceName}");
    }

    public async Task<CommandResult> StopServiceAsync(string serviceName)
    {
        if (!IsSafeName(serviceName))
        {
            return new CommandResult(1, "", "Invalid service name");
        }

        return await _executor.ExecuteSudoAsync($"systemctl stop {serviceName}");
    }

    public async Task<CommandResult> RestartServiceAsync(string serviceName)
    {
        if (!IsSafeName(serviceName))
        {
            return new CommandResult(1, "", "Invalid service name");
        }

        return await _executor.ExecuteSudoAsync($"systemctl restart {serviceName}");
    }

    public async Task<string> GetServiceLogsAsync(string serviceName, int lines = 50)
    {
        if (!IsSafeName(serviceName))
        {
            return "";
        }

        // serviceName is checked above, and lines is an int, so it is inserted as a number.
        var result = await _executor.ExecuteSudoAsync($"journalctl -u {serviceName} -n {lines} --no-pager");
        return result.StandardOutput;
    }

    public async Task<IEnumerable<ProcessInfo>> GetProcessInfoAsync(string serviceName)
    {
        if (!IsSafeName(serviceName))
        {
            return Enumerable.Empty<ProcessInfo>();
        }

        // grep matches the name anywhere in a ps line, so any process whose command line contains
        // it is included.
        var result = await _executor.ExecuteAsync($"ps aux | grep {serviceName} | grep -v grep", false);
        
        if (!result.IsSuccess || string.IsNullOrWhiteSpace(result.StandardOutput))
        {
            return Enumerable.Empty<ProcessInfo>();
        }

        var processes = new List<ProcessInfo>();
        var lines = result.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        foreach (var line in lines)
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // In `ps aux` columns, index 1 is PID, 2 is %CPU, 5 is RSS in KiB and 10 onward is the
            // command. For example, an RSS of 204800 becomes "200.00" MB.
            if (parts.Length >= 11)
            {
                processes.Add(new ProcessInfo(
                    Pid: parts[1],
                    CpuPercent: parts[2],
                    MemoryMb: Math.Round(double.Parse(parts[5]) / 1024, 2).ToString("F2"),
                    Command: string.Join(" ", parts[10..])
                ));
            }
        }

        return processes;
    }
}
