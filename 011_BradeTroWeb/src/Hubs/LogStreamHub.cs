/*
 * Streams a container's log lines to an admin's browser over SignalR (/hubs/log-stream). The
 * stream ends when the client cancels it or the container's log stream ends.
 */
using System.Runtime.CompilerServices;
using MelneVex.Platform.Domain.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace BradeTro.Web.Hubs;

/// <summary>
/// Admin-only hub with one streaming method.
/// </summary>
[Authorize(Policy = "AdminOnly")]
public sealed class LogStreamHub : Hub
{
    private readonly IContainerService _containers;

    public LogStreamHub(IContainerService containers)
    {
        _containers = containers;
    }

    /// <summary>Live log lines of the container (id or name) written from now on.</summary>
    public async IAsyncEnumerable<string> StreamLogs(string containerId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var line in _containers.StreamContainerLogsAsync(containerId, cancellationToken))
            yield return line;
    }
}
