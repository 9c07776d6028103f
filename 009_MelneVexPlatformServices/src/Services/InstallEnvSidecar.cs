/*
 * Defines the record of install-time env values and legacy variables for a contract-based
 * instance, and works out where its file lives. The path comes from the storage service's per-app
 * config dir for that instance id, joined with a fixed file name, so every caller looking for one
 * instance's sidecar gets the same path.
 */
using System.Text.Json;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// On-disk record of the env values supplied at install for a contract-based
/// deployment, keyed by instance id.
/// </summary>
internal sealed record InstallEnvSidecar(
    string InstanceId,
    string AppId,
    DateTimeOffset SavedAtUtc,
    IReadOnlyDictionary<string, string> EnvValues,
    IReadOnlyDictionary<string, string> LegacyVariables);

/// <summary>
/// Locates the install-env sidecar under the per-app config dir
/// (<see cref="StorageService.GetAppConfigDirAsync"/>).
/// </summary>
public static class InstallEnvSidecarStore
{
    /// <summary>
    /// Fixed file name under the per-app config dir; keep the literal stable.
    /// </summary>
    public const string FileName = "install-env.json";

    /// <summary>Absolute on-disk path of the sidecar for a given app instance.</summary>
    public static Task<string> SidecarPathAsync(StorageService storage, string instanceId,
        CancellationToken ct = default)
        => ResolveAsync(storage, instanceId, ct);

    /// <summary>
    /// Both the public path method and any other callers share this one join, so the file name and
    /// directory rule stay in one place.
    /// </summary>
    private static async Task<string> ResolveAsync(StorageService storage, string instanceId,
        CancellationToken ct)
    {
        // The config dir is looked up by instance id, not app id, so two instances of the same app
        // get separate sidecar files.
        var configDir = await storage.GetAppConfigDirAsync(instanceId);
        // With a config dir of "cfg" this yields "cfg/install-env.json" on Linux; if the dir came
        // back empty, Path.Combine would return just the bare file name, a relative path.
        return Path.Combine(configDir, FileName);
    }
}
