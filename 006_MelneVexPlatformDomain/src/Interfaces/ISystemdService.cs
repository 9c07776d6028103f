/*
 * Contract for listing, controlling and inspecting system services and their processes.
 */
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Domain.Interfaces;

public interface ISystemdService
{
    Task<IEnumerable<ServiceStatus>> GetServicesAsync(string prefix = "");
    Task<CommandResult> StartServiceAsync(string serviceName);
    Task<CommandResult> StopServiceAsync(string serviceName);
    Task<CommandResult> RestartServiceAsync(string serviceName);
    /// <summary>
    /// Takes a line count that defaults to 50, the same default as GetContainerLogsAsync.
    /// </summary>
    Task<string> GetServiceLogsAsync(string serviceName, int lines = 50);
    Task<IEnumerable<ProcessInfo>> GetProcessInfoAsync(string serviceName);
}
