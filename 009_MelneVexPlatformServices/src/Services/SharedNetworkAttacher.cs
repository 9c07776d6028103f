/*
 * Keeps a shared-network attach call that does no work and always reports success, whatever app id
 * and container name it is given.
 */
using MelneVex.Platform.Services.Container;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Shared-network handling for deployed-app compose stacks. Stateless aside
/// from the injected <see cref="IDockerRuntimeService"/>.
/// </summary>
internal sealed class SharedNetworkAttacher
{
    /// <summary>
    /// Name of the shared Docker bridge network, kept for callers that
    /// string-match it.
    /// </summary>
    public const string SharedNetworkName = "melnevex";

    private readonly IDockerRuntimeService _docker;

    public SharedNetworkAttacher(IDockerRuntimeService docker)
    {
        _docker = docker;
    }

    /// <summary>
    /// No-op kept so the signature is preserved for back-compat; always
    /// reports success.
    /// </summary>
    public async Task<bool> AttachContainerToSharedNetworkAsync(string appId, string primaryContainer)
    {
        // Awaiting an already-completed task keeps the method async without yielding, so callers
        // get a finished task that yields true, even for null or empty arguments.
        await Task.CompletedTask;
        return true;
    }
}
