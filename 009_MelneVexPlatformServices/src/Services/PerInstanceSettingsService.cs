/*
 * Reads and writes one instance's restart-policy settings as indented JSON in app-settings.json
 * under the instance config directory, which GetPathAsync resolves through IInstancePathResolver
 * and creates on demand. GetAsync never throws and falls back to a default InstanceAppSettings,
 * while SetAsync lets its failures reach the caller.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Operator-facing runtime management of <c>{iid}/config/app-settings.json</c> —
/// the <see cref="InstanceAppSettings"/> schema. Read by MelneVex's UI to render the
/// engine-management cards (restart policy today; more cards land as new fields on
/// the schema). Written by MelneVex's runtime API; entrypoint.sh reads the file at
/// every <c>exec dotnet Host.dll</c> boot to apply the policy to the bash crash-loop
/// wrapper.
///
/// Distinct from:
///  - <c>InstanceEnvFileService</c> (melnevex-owned infra → <c>instance.env</c>)
///  - <c>GeneralSettingsService</c> (platform-wide tenants → <c>platform.json</c>)
///
/// Path: <c>{dataPath}/instances/{iid}/config/app-settings.json</c>. That dir is
/// shared 1:1 with the app via the <c>{iid}/config</c> bind mount,
/// so melnevex (root) and the app (uid 1000) both
/// access the same inode — same lesson as <c>instance.env</c> (was crash-looping
/// the app with EACCES when central-path tempted us; settled back to in-instance).
/// </summary>
public sealed class PerInstanceSettingsService
{
    private readonly IInstancePathResolver _paths;
    private readonly ILogger<PerInstanceSettingsService> _logger;

    public PerInstanceSettingsService(IInstancePathResolver paths, ILogger<PerInstanceSettingsService> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    /// <summary>
    /// A missing file, a JSON literal null, unreadable content or any exception (including
    /// cancellation through ct) all yield a fresh InstanceAppSettings with its defaults; only the
    /// exception case logs a warning.
    /// </summary>
    public async Task<InstanceAppSettings> GetAsync(string instanceId, CancellationToken ct = default)
    {
        try
        {
            var path = await GetPathAsync(instanceId);
            if (!File.Exists(path)) return new InstanceAppSettings();
            var json = await File.ReadAllTextAsync(path, ct);
            return JsonSerializer.Deserialize<InstanceAppSettings>(json, InstanceAppSettings.JsonOptions)
                   ?? new InstanceAppSettings();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[PerInstanceSettings] failed to read settings for {InstanceId}; using defaults", instanceId);
            return new InstanceAppSettings();
        }
    }

    /// <summary>
    /// Unlike GetAsync, I/O, serialization and cancellation errors propagate to the caller instead
    /// of being logged and swallowed.
    /// </summary>
    public async Task SetAsync(string instanceId, InstanceAppSettings settings, CancellationToken ct = default)
    {
        var path = await GetPathAsync(instanceId);
        // Atomic write: write to .tmp, then rename. Prevents the entrypoint.sh
        // reader (which may be mid-boot when the operator saves) from reading a
        // half-written file.
        var tmp = path + ".tmp";
        var json = JsonSerializer.Serialize(settings, InstanceAppSettings.JsonOptions);
        await File.WriteAllTextAsync(tmp, json, ct);
        // The temp file sits in the same directory as the target, so the move replaces
        // app-settings.json with a single rename; overwrite: true is needed because after the
        // first save the file already exists.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Both reads and writes call this, so even a read creates the config directory when it is
    /// absent; CreateDirectory does nothing if it already exists.
    /// </summary>
    private async Task<string> GetPathAsync(string instanceId)
    {
        var configDir = await _paths.GetConfigDirAsync(instanceId);
        Directory.CreateDirectory(configDir);
        return Path.Combine(configDir, "app-settings.json");
    }
}
