/*
 * Contract for listing, starting, stopping, restarting, inspecting and removing containers; each
 * control action returns a CommandResult.
 */
using MelneVex.Platform.Domain.ValueObjects;

namespace MelneVex.Platform.Domain.Interfaces;

public interface IContainerService
{
    Task<IEnumerable<ContainerInfo>> GetContainersAsync(bool all = true);
    Task<CommandResult> StartContainerAsync(string containerId);
    Task<CommandResult> StopContainerAsync(string containerId);
    Task<CommandResult> RestartContainerAsync(string containerId);
    Task<string> GetContainerLogsAsync(string containerId, int lines = 50);
    Task<List<string>> GetContainerLogsListAsync(string containerId, int lines = 200);
    /// <summary>
    /// Unlike the two log reads, this yields lines one at a time and takes no line limit, so the
    /// cancellation token is its only way to stop early.
    /// </summary>
    IAsyncEnumerable<string> StreamContainerLogsAsync(string containerId, CancellationToken cancellationToken = default);
    Task<IEnumerable<ContainerStats>> GetContainerStatsAsync();
    Task<CommandResult> RemoveContainerAsync(string containerId);
}
