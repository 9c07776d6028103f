/*
 * Wraps the Docker runtime service so callers get one shape for container work: every id-taking
 * method first checks the id with SanitizeInput, then forwards it to the runtime. Lifecycle calls
 * turn runtime exceptions into a CommandResult whose first value is 0 on success or 1 on failure
 * with the message third, while log reads return the error text in place of log lines. A rejected
 * id throws ArgumentException before any try block, so it reaches the caller rather than becoming
 * a result.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Domain.ValueObjects;
using MelneVex.Platform.Services.Container;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Service for container operations via the native <see cref="IDockerRuntimeService"/>.
/// All container lifecycle (list/start/stop/remove, logs, stats) is implemented as
/// raw Docker Engine API calls — there is no docker-CLI subprocess path.
/// </summary>
public class ContainerService : IContainerService
{
    private readonly ILogger<ContainerService> _logger;
    private readonly IDockerRuntimeService _docker;

    public ContainerService(ILogger<ContainerService> logger, IDockerRuntimeService docker)
    {
        _logger = logger;
        _docker = docker;
    }

    /// <summary>
    /// Validates that input contains only safe alphanumeric characters, hyphens,
    /// underscores, and dots — rejecting anything that could be used in shell injection.
    /// </summary>
    private static void SanitizeInput(string input, string paramName)
    {
        if (string.IsNullOrEmpty(input))
            throw new ArgumentException($"Parameter '{paramName}' cannot be null or empty.", paramName);

        if (!System.Text.RegularExpressions.Regex.IsMatch(input, @"^[a-zA-Z0-9_\-.]+$"))
            throw new ArgumentException(
                $"Parameter '{paramName}' contains invalid characters. Only alphanumeric characters, hyphens, underscores, and dots are allowed.",
                paramName);
    }

    public async Task<IEnumerable<ContainerInfo>> GetContainersAsync(bool all = true)
    {
        var list = await _docker.ListContainersAsync(includeStopped: all);
        var containers = new List<ContainerInfo>();
        foreach (var c in list)
        {
            // CreatedAt.UtcDateTime turns the runtime's offset-based time into a UTC DateTime for
            // ContainerInfo.
            containers.Add(new ContainerInfo(
                c.Id,
                c.Name,
                c.Image,
                c.Status,
                c.State,
                string.Empty,
                c.CreatedAt.UtcDateTime));
        }
        return containers;
    }

    public async Task<IEnumerable<ContainerStats>> GetContainerStatsAsync()
    {
        var stats = new List<ContainerStats>();
        foreach (var c in await _docker.ListContainersAsync(includeStopped: false))
        {
            var s = await _docker.GetContainerStatsAsync(c.Id);
            stats.Add(new ContainerStats(c.Id, $"{s.CpuPercent:0.00}%", $"{s.MemoryUsageBytes / 1048576.0:0.0} MiB",
                $"{s.MemoryLimitBytes / 1048576.0:0.0} MiB", $"{(s.MemoryLimitBytes > 0 ? 100.0 * s.MemoryUsageBytes / s.MemoryLimitBytes : 0):0.00}%"));
        }
        return stats;
    }

    /// <summary>
    /// Start, stop and remove share this pattern: any runtime exception becomes exit code 1 with
    /// the message in the third field, and success is 0 with empty text.
    /// </summary>
    public async Task<CommandResult> StartContainerAsync(string containerId)
    {
        SanitizeInput(containerId, nameof(containerId));
        try
        {
            await _docker.StartContainerAsync(containerId);
            return new CommandResult(0, string.Empty, string.Empty);
        }
        catch (Exception ex)
        {
            return new CommandResult(1, string.Empty, ex.Message);
        }
    }

    public async Task<CommandResult> StopContainerAsync(string containerId)
    {
        SanitizeInput(containerId, nameof(containerId));
        try
        {
            await _docker.StopContainerAsync(containerId);
            return new CommandResult(0, string.Empty, string.Empty);
        }
        catch (Exception ex)
        {
            return new CommandResult(1, string.Empty, ex.Message);
        }
    }

    public async Task<CommandResult> RestartContainerAsync(string containerId)
    {
        // Stop-then-start mirrors `docker restart` without the CLI. A failed Stop
        // on an already-stopped container is non-fatal (matches `docker restart`).
        SanitizeInput(containerId, nameof(containerId));
        try
        {
            try { await _docker.StopContainerAsync(containerId); }
            catch (Exception stopEx) { _logger.LogDebug(stopEx, "Stop phase of restart for {Id} was non-fatal; continuing to start", containerId); }
            // A failure here is not swallowed like the stop phase; it falls to the outer catch and
            // yields exit code 1.
            await _docker.StartContainerAsync(containerId);
            return new CommandResult(0, string.Empty, string.Empty);
        }
        catch (Exception ex)
        {
            return new CommandResult(1, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// The returned string holds either the logs or "Error: " plus the message, so callers can only
    /// tell them apart by that prefix.
    /// </summary>
    public async Task<string> GetContainerLogsAsync(string containerId, int lines = 50)
    {
        SanitizeInput(containerId, nameof(containerId));
        try
        {
            return await _docker.GetContainerLogsAsync(containerId, lines);
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    public async Task<List<string>> GetContainerLogsListAsync(string containerId, int lines = 200)
    {
        SanitizeInput(containerId, nameof(containerId));
        try
        {
            var text = await _docker.GetContainerLogsAsync(containerId, lines);
            // Splitting on '\n' with RemoveEmptyEntries drops blank lines, so "a\n\nb\n" becomes
            // ["a", "b"]; a '\r' before each '\n' stays on the line.
            return string.IsNullOrEmpty(text)
                ? new List<string>()
                : text.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();
        }
        catch (Exception ex)
        {
            return new List<string> { $"Error: {ex.Message}" };
        }
    }

    public async Task<CommandResult> RemoveContainerAsync(string containerId)
    {
        SanitizeInput(containerId, nameof(containerId));
        try
        {
            // force: true is passed, so removal is requested without any stop call first.
            await _docker.RemoveContainerAsync(containerId, force: true);
            return new CommandResult(0, string.Empty, string.Empty);
        }
        catch (Exception ex)
        {
            return new CommandResult(1, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// As an async iterator, nothing here runs until enumeration begins, so an invalid id throws on
    /// the first MoveNextAsync rather than at the call; runtime errors during streaming are not
    /// caught and reach the consumer.
    /// </summary>
    public async IAsyncEnumerable<string> StreamContainerLogsAsync(
        string containerId,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        SanitizeInput(containerId, nameof(containerId));

        await foreach (var line in _docker.StreamContainerLogsAsync(containerId, tailLines: 0, cancellationToken))
        {
            yield return line;
        }
    }
}
