using System.Collections.Generic;
using System.Net;
using Docker.DotNet;
using Microsoft.Extensions.Logging;
using MelneVex.Platform.Services.Container;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Per-app network striping. Each platform app gets a dedicated Docker
/// network named <c>melnevex-{id}-net</c>, managed through the
/// <see cref="IDockerRuntimeService"/> calls.
/// </summary>
public sealed class PerAppNetworkManager : IPerAppNetworkManager
{
    private readonly ILogger<PerAppNetworkManager> _logger;
    private readonly IDockerRuntimeService _docker;

    public PerAppNetworkManager(
        ILogger<PerAppNetworkManager> logger,
        IDockerRuntimeService docker)
    {
        _logger = logger;
        _docker = docker;
    }

    /// <summary>
    /// Canonical network name.
    /// </summary>
    public static string NetworkName(string instanceId) => $"melnevex-{instanceId}-net";

    /// <summary>
    /// Alias of <see cref="NetworkName"/>. Same semantics.
    /// </summary>
    public static string NetworkNameFor(string instanceId) => NetworkName(instanceId);

    /// <summary>
    /// Idempotent ensure. The result distinguishes "we made it" from
    /// "we noticed it already there".
    /// </summary>
    public async Task<string> EnsureExistsAsync(
        string instanceId,
        Action<string>? onLine = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(instanceId))
            throw new ArgumentException("instanceId is required", nameof(instanceId));

        var name = NetworkName(instanceId);
        onLine?.Invoke($"[network] ensure {name}");

        var current = await GetStatusAsync(name, ct);
        switch (current)
        {
            case PerAppNetworkStatus.Live:
            case PerAppNetworkStatus.ExistsButUnused:
                onLine?.Invoke($"[network] {name}: already exists, reusing");
                _logger.LogInformation("[network] {Name}: already exists", name);
                return "already-exists";
            case PerAppNetworkStatus.NotFound:
            case PerAppNetworkStatus.Unknown:
                onLine?.Invoke($"[network] {name}: creating");
                return await CreateAsync(name, onLine, ct);
            default:
                onLine?.Invoke($"[network] {name}: unexpected status {current}");
                return "failed";
        }
    }

    public async Task<string> CreateAsync(
        string name,
        Action<string>? onLine = null,
        CancellationToken ct = default)
    {
        onLine?.Invoke($"[network create] {name}");
        try
        {
            var created = await _docker.CreateNetworkAsync(name, ct);
            if (created)
            {
                _logger.LogInformation("[network] created {Name}", name);
                onLine?.Invoke($"[network] {name}: created");
                return "created";
            }
            onLine?.Invoke($"[network] {name}: race detected, already exists");
            return "already-exists";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[network] failed to create {Name}", name);
            onLine?.Invoke($"[network] {name}: CREATE FAILED ({ex.Message})");
            return "failed";
        }
    }

    /// <summary>
    /// Remove the app's network. A <see cref="DockerApiException"/> with
    /// status 409 means the network still has members and is reported as
    /// "in-use".
    /// </summary>
    public async Task<string> DeleteAsync(
        string instanceId,
        Action<string>? onLine = null,
        CancellationToken ct = default)
    {
        var name = NetworkName(instanceId);
        onLine?.Invoke($"[network rm] {name}");
        try
        {
            var removed = await _docker.RemoveNetworkAsync(name, ct);
            if (removed)
            {
                onLine?.Invoke($"[network] {name}: removed");
                return "removed";
            }
            // Nothing to do; callers record the result but don't fail.
            return "not-found";
        }
        catch (DockerApiException inUse) when (inUse.StatusCode == HttpStatusCode.Conflict)
        {
            onLine?.Invoke($"[network] {name}: in use");
            return "in-use";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[network] failed to remove {Name}: {Message}", name, ex.Message);
            onLine?.Invoke($"[network] {name}: RM FAILED");
            return "failed";
        }
    }

    /// <summary>
    /// Remove the app's network through the same runtime remove call as
    /// <see cref="DeleteAsync"/>, reporting any failure as "failed".
    /// </summary>
    public async Task<string> ForceDeleteAsync(
        string instanceId,
        Action<string>? onLine = null,
        CancellationToken ct = default)
    {
        var name = NetworkName(instanceId);
        onLine?.Invoke($"[network rm -f] {name}");
        try
        {
            var removed = await _docker.RemoveNetworkAsync(name, ct);
            return removed ? "removed" : "not-found";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[network] failed to force-remove {Name}: {Message}", name, ex.Message);
            return "failed";
        }
    }

    /// <summary>
    /// Status probe. Lists the network's endpoints to tell
    /// <c>ExistsButUnused</c> (network exists, zero attached containers)
    /// apart from <c>Live</c> (at least one member).
    /// </summary>
    public async Task<PerAppNetworkStatus> GetStatusAsync(string name, CancellationToken ct = default)
    {
        try
        {
            if (!await _docker.NetworkExistsAsync(name, ct))
                return PerAppNetworkStatus.NotFound;

            var endpoints = await _docker.ListNetworkEndpointsAsync(name, ct);
            return endpoints.Count == 0
                ? PerAppNetworkStatus.ExistsButUnused
                : PerAppNetworkStatus.Live;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GetStatusAsync({Name}) threw", name);
            return PerAppNetworkStatus.Unknown;
        }
    }

    public async Task<IReadOnlyList<string>> ListAsync(CancellationToken ct = default)
    {
        try
        {
            var all = await _docker.ListNetworksAsync(ct);
            return all
                .Where(n => n.StartsWith("melnevex-", StringComparison.Ordinal)
                         && n.EndsWith  ("-net",    StringComparison.Ordinal))
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ListAsync failed");
            return Array.Empty<string>();
        }
    }
}
