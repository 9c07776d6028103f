/*
 * Hands out host ports for deployed apps. The port map lives in the system configuration
 * (SystemConfigService.AppPorts), so allocations survive restarts; this class is the deployer's
 * view of it: pick the next free port, record it under an instance id, release it again.
 */
using MelneVex.Platform.Services.Services;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Host port allocation for app instances, persisted in the system configuration.
/// </summary>
public sealed class PortAllocator
{
    private readonly SystemConfigService _config;

    public PortAllocator(SystemConfigService config)
    {
        _config = config;
    }

    /// <summary>Lowest port not held by any app, or -1 when none is left. Not reserved until
    /// <see cref="RegisterAppPortAsync"/> is called.</summary>
    public Task<int> GetNextAvailablePortAsync() => _config.GetNextAvailablePortAsync();

    /// <summary>Records <paramref name="port"/> as held by <paramref name="instanceId"/>.</summary>
    public Task RegisterAppPortAsync(string instanceId, int port) => _config.RegisterAppPortAsync(instanceId, port);

    /// <summary>Releases the port held by <paramref name="instanceId"/>, if any.</summary>
    public Task UnregisterAppPortAsync(string instanceId) => _config.UnregisterAppPortAsync(instanceId);
}
