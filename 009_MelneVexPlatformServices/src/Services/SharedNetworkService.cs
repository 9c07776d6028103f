/*
 * Manages one fixed, named Docker network shared by platform containers, by delegating create,
 * connect, list and remove calls to the Docker runtime service. Each method catches every
 * exception, logs it and reports failure through its return value (false or an empty list), so
 * Docker errors never reach callers as exceptions. Create and remove are idempotent. A container
 * can only be attached once the network exists, so EnsureSharedNetworkAsync should run first.
 */
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

public class SharedNetworkService
{
    /// <summary>
    /// Every method works on this one network name.
    /// </summary>
    public const string SharedNetworkName = "melnevex_private_lan";

    private readonly ILogger<SharedNetworkService> _logger;
    private readonly IDockerRuntimeService _docker;

    public SharedNetworkService(ILogger<SharedNetworkService> logger, IDockerRuntimeService docker)
    {
        _logger = logger;
        _docker = docker;
    }

    /// <summary>
    /// Returns true both when the runtime creates the network and when it reports false because the
    /// network already exists; only a thrown exception gives false.
    /// </summary>
    public async Task<bool> EnsureSharedNetworkAsync()
    {
        try
        {
            var created = await _docker.CreateNetworkAsync(SharedNetworkName);
            if (created)
                _logger.LogInformation("Created shared Docker network: {Network}", SharedNetworkName);
            else
                _logger.LogDebug("Shared Docker network {Network} already exists", SharedNetworkName);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error ensuring shared Docker network {Network}", SharedNetworkName);
            return false;
        }
    }

    public async Task<bool> AttachContainerToSharedNetworkAsync(string containerName)
    {
        // Blank names are rejected before any Docker call is made.
        if (string.IsNullOrWhiteSpace(containerName))
            return false;

        try
        {
            var connected = await _docker.ConnectNetworkAsync(SharedNetworkName, containerName);
            if (connected)
                _logger.LogDebug("{Container} attached to {Network}", containerName, SharedNetworkName);
            else
                _logger.LogWarning("Could not attach {Container} to {Network} (network or container not found)",
                    containerName, SharedNetworkName);
            // False here means the runtime reported it could not connect, which is separate from
            // the exception path below.
            return connected;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error attaching {Container} to {Network}", containerName, SharedNetworkName);
            return false;
        }
    }

    /// <summary>
    /// Errors leave the list empty or partly filled instead of throwing, so an empty result does
    /// not prove the network has no containers.
    /// </summary>
    public async Task<List<SharedNetworkContainer>> ListSharedNetworkContainersAsync()
    {
        var containers = new List<SharedNetworkContainer>();
        try
        {
            var endpoints = await _docker.ListNetworkEndpointsAsync(SharedNetworkName);
            foreach (var endpoint in endpoints)
            {
                containers.Add(new SharedNetworkContainer
                {
                    Name = endpoint.Name,
                    Id = endpoint.Id,
                    IpAddress = endpoint.IpAddress
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error listing shared network containers");
        }
        return containers;
    }

    /// <summary>
    /// Succeeds whether the network was removed or was already absent; only an exception gives
    /// false.
    /// </summary>
    public async Task<bool> RemoveSharedNetworkAsync()
    {
        try
        {
            var removed = await _docker.RemoveNetworkAsync(SharedNetworkName);
            if (!removed)
                _logger.LogDebug("Shared network {Network} already gone", SharedNetworkName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing shared network {Network}", SharedNetworkName);
            return false;
        }
    }
}

public class SharedNetworkContainer
{
    public string Name { get; set; } = "";
    public string Id { get; set; } = "";
    public string IpAddress { get; set; } = "";
}
