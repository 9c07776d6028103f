/*
 * Builds every per-instance host path from the storage root returned by SystemConfigService, so
 * all instance directories sit under one configured root. The data, compose and config getters
 * extend GetInstanceRootAsync, and each call reads the root again. Secrets go into a separate tree
 * beside "apps". Only path strings are returned, and nothing here creates directories.
 */
using System.Threading.Tasks;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Centralised resolver for all instance-scoped filesystem paths.
///
/// Layout produced under the configured storage root:
///   {root}/apps/{instanceId}/data
///   {root}/apps/{instanceId}/compose
///   {root}/apps/{instanceId}/config
///   {root}/secrets/melnevex/{instanceId}
/// </summary>
public sealed class InstancePathResolver : IInstancePathResolver
{
    private readonly SystemConfigService _configService;

    public InstancePathResolver(SystemConfigService configService)
    {
        _configService = configService;
    }

    /// <inheritdoc />
    public async Task<string> GetInstanceRootAsync(string instanceId)
    {
        // An empty id would make Path.Combine yield {root}/apps itself, so that every instance
        // would share one path.
        if (string.IsNullOrWhiteSpace(instanceId))
            throw new ArgumentException("instanceId is required", nameof(instanceId));
        string text = await _configService.GetDefaultStorageRoot();
        string root = text;
        // For example, root /srv/store and id abc give /srv/store/apps/abc.
        return Path.Combine(root, "apps", instanceId);
    }

    /// <inheritdoc />
    public async Task<string> GetDataDirAsync(string instanceId)
    {
        // The id is checked inside GetInstanceRootAsync, so a blank id throws here as well.
        string text = await GetInstanceRootAsync(instanceId);
        string value = text;
        return Path.Combine(value, "data");
    }

    /// <inheritdoc />
    public async Task<string> GetComposeDirAsync(string instanceId)
    {
        string text = await GetInstanceRootAsync(instanceId);
        string value = text;
        return Path.Combine(value, "compose");
    }

    /// <inheritdoc />
    public async Task<string> GetConfigDirAsync(string instanceId)
    {
        string text = await GetInstanceRootAsync(instanceId);
        string value = text;
        return Path.Combine(value, "config");
    }

    /// <inheritdoc />
    public async Task<string> GetSecretsHostPathAsync(string instanceId)
    {
        // This method doesn't go through GetInstanceRootAsync, so it checks the id itself.
        if (string.IsNullOrWhiteSpace(instanceId))
            throw new ArgumentException("instanceId is required", nameof(instanceId));
        string text = await _configService.GetDefaultStorageRoot();
        string root = text;
        // For example, root /srv/store and id abc give /srv/store/secrets/melnevex/abc, outside
        // that instance's apps directory.
        return Path.Combine(root, "secrets", "melnevex", instanceId);
    }
}
