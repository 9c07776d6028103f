/*
 * Hands an app's vault secrets to its containers as files, Docker-secrets style: each secret of
 * the app is decrypted and written to {DataPath}/secrets/{appId}/{key} (owner-only permissions).
 * For a running container the files are also copied to /run/secrets/{key} inside it; for a
 * compose app the folder is what the compose mounts. Cleanup removes the folder.
 */
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>Writes vault secrets to per-app secret files and into containers.</summary>
public sealed class SecretInjectionService : ISecretInjectionService
{
    /// <summary>Where secrets appear inside a container.</summary>
    public const string ContainerSecretsDir = "/run/secrets";
    /// <summary>
    /// This label is passed as the accessor on every vault read made for injection.
    /// </summary>
    private const string AccessedBy = "secret-injection";

    private readonly ISecretsVaultService _vault;
    private readonly IDockerRuntimeService _docker;
    private readonly ILogger<SecretInjectionService> _logger;
    /// <summary>
    /// The root is {DataPath}/secrets, with one folder per app id beneath it.
    /// </summary>
    private readonly string _root;

    public SecretInjectionService(
        ISecretsVaultService vault,
        IDockerRuntimeService docker,
        IConfiguration configuration,
        ILogger<SecretInjectionService> logger)
    {
        _vault = vault;
        _docker = docker;
        _logger = logger;
        // A missing data path fails construction instead of the first injection.
        var dataPath = configuration["MelneVex:DataPath"]
            ?? throw new InvalidOperationException("MelneVex:DataPath is not configured. Contact your IT administrator.");
        _root = Path.Combine(dataPath, "secrets");
    }

    public async Task<SecretInjectionResult> InjectSecretsAsync(string appId, string containerName, CancellationToken ct = default)
    {
        var result = await WriteSecretFilesAsync(appId, ct);
        // The early return happens only when the writes failed and none succeeded. A partial write
        // still goes on to the copy step, and an app with no secrets copies nothing.
        if (!result.Success && result.SecretsInjected == 0) return result;
        // The folder is enumerated rather than the secrets just written, so files left from an
        // earlier run are copied as well.
        foreach (var file in Directory.EnumerateFiles(result.MountPath))
        {
            var target = $"{ContainerSecretsDir}/{Path.GetFileName(file)}";
            if (!await _docker.CopyToContainerAsync(file, containerName, target, ct))
                result.Errors.Add($"copy of {Path.GetFileName(file)} into {containerName} failed");
        }
        // Success is recomputed over write errors and copy errors together.
        result.Success = result.Errors.Count == 0;
        return result;
    }

    public Task<SecretInjectionResult> InjectSecretsForComposeAsync(string appId, string composePath, CancellationToken ct = default)
    {
        // The compose file is only checked to exist, never read. When it is missing, no secret
        // files are written.
        if (!File.Exists(composePath))
        {
            var missing = new SecretInjectionResult { AppId = appId };
            missing.Errors.Add($"compose file not found: {composePath}");
            return Task.FromResult(missing);
        }
        return WriteSecretFilesAsync(appId, ct);
    }

    public Task CleanupSecretsAsync(string appId, CancellationToken ct = default)
    {
        var dir = AppDir(appId);
        if (Directory.Exists(dir))
        {
            // Only the host folder is removed; files already copied into containers stay there.
            Directory.Delete(dir, recursive: true);
            _logger.LogInformation("[SecretInjection] removed secret files of {AppId}", appId);
        }
        return Task.CompletedTask;
    }

    public Task<List<InjectedSecretInfo>> GetInjectedSecretsAsync(string appId, CancellationToken ct = default)
    {
        var dir = AppDir(appId);
        // The list reflects files on disk, not the vault. MountPath is the in-container path even
        // for compose apps, InjectedAt is the file's last write time in UTC, and entries are
        // sorted by key ordinally.
        var list = Directory.Exists(dir)
            ? Directory.EnumerateFiles(dir).Select(f => new InjectedSecretInfo
            {
                AppId = appId,
                Key = Path.GetFileName(f),
                MountPath = $"{ContainerSecretsDir}/{Path.GetFileName(f)}",
                InjectedAt = File.GetLastWriteTimeUtc(f),
                IsActive = true,
            }).OrderBy(i => i.Key, StringComparer.Ordinal).ToList()
            : new List<InjectedSecretInfo>();
        return Task.FromResult(list);
    }

    private async Task<SecretInjectionResult> WriteSecretFilesAsync(string appId, CancellationToken ct)
    {
        var result = new SecretInjectionResult { AppId = appId, MountPath = AppDir(appId) };
        // The vault is listed before the folder is created, so a listing that throws leaves no
        // folder behind.
        var secrets = await _vault.ListSecretsAsync(appId, ct);
        Directory.CreateDirectory(result.MountPath);
        // Outside Windows the folder is limited to its owner (read, write, execute), and each file
        // is then set to owner read and write.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(result.MountPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        foreach (var meta in secrets)
        {
            try
            {
                // Each key is fetched on its own. An entry that comes back null is recorded as not
                // found and skipped.
                var entry = await _vault.GetSecretAsync(appId, meta.Key, AccessedBy, ct);
                if (entry is null)
                {
                    result.Errors.Add($"{meta.Key}: not found");
                    continue;
                }
                var path = Path.Combine(result.MountPath, meta.Key);
                // The decrypted value replaces any existing file of that key; the file mode is set
                // after writing.
                await File.WriteAllTextAsync(path, EncryptionHelper.Decrypt(entry.EncryptedValue), ct);
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                result.SecretsInjected++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failing key is logged and recorded, and the loop continues with the rest.
                _logger.LogWarning(ex, "[SecretInjection] {AppId}/{Key} could not be written", appId, meta.Key);
                result.Errors.Add($"{meta.Key}: {ex.Message}");
            }
        }
        result.Success = result.Errors.Count == 0;
        _logger.LogInformation("[SecretInjection] {AppId}: {Count} secret file(s) in {Dir}", appId, result.SecretsInjected, result.MountPath);
        return result;
    }

    /// <summary>The app's secret folder; an id that could leave the secrets root is refused.</summary>
    private string AppDir(string appId)
    {
        // Ids that are blank, "." or "..", or that contain any character invalid in a file name
        // (directory separators among them) are rejected. This keeps every path one level below
        // the secrets root.
        if (string.IsNullOrWhiteSpace(appId) || appId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || appId is "." or "..")
            throw new ArgumentException($"invalid app id '{appId}'", nameof(appId));
        return Path.Combine(_root, appId);
    }
}
