/*
 * Keeps each installed app's SSO client record as an indented JSON file in a secrets folder under
 * the configured data path. Files are named after the record's instance id, or its app id when no
 * instance id is set. The constructor creates the folder and restricts it with chmod on Linux and
 * macOS, and each save restricts its file the same way. Saves and deletes share one in-process
 * lock while loads and listing read without it. Unreadable files give null or are skipped instead
 * of throwing.
 */
using System.Text.Json;
using MelneVex.Platform.Services.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Persists SSO credentials per installed app INSTANCE in MelneVex's data
/// directory, so that stopping and starting an app does not require
/// registering a new client.
///
/// Storage: {DataPath}/secrets/sso/{instance_id}.json, one per instance.
///
/// Retrieval is keyed by INSTANCE id, not the platform app_id, because
/// multiple installs of the same catalog app each need their own client.
///
/// Permissions: on Linux/macOS the directory is chmod 700 and each file
/// chmod 600 after write.
/// </summary>
public class SsoSecretStore
{
    private readonly ILogger<SsoSecretStore> _logger;
    private readonly string _secretsDir;
    /// <summary>
    /// Guards only within this object; another instance or process writing the same folder is not
    /// coordinated by it.
    /// </summary>
    private readonly object _fileLock = new();

    public SsoSecretStore(
        ILogger<SsoSecretStore> logger,
        IConfiguration configuration)
    {
        _logger = logger;
        var dataPath = configuration["MelneVex:DataPath"]
            ?? throw new InvalidOperationException("MelneVex:DataPath is not configured. Contact your IT administrator.");
        _secretsDir = Path.Combine(dataPath, "secrets", "sso");
        try
        {
            Directory.CreateDirectory(_secretsDir);
            if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
            {
                // chmod runs as an external process; Process.Start can return null, hence the null
                // check, and any failure is only logged as a warning.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("chmod") { ArgumentList = { "700", _secretsDir } })?.WaitForExit();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[SsoSecretStore] Failed to set permissions on {Dir}", _secretsDir);
        }
        _logger.LogInformation("[SsoSecretStore] Initialized at {Dir}", _secretsDir);
    }

    /// <summary>
    /// Resolve the path for an instance's secrets file. Keys are instance ids,
    /// falling back to the app id when a record has no instance id.
    /// </summary>
    private string GetPath(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("key is required", nameof(key));
        // Removes "..", "/" and "\" from the key, for example "../a/b" becomes "ab" and the file
        // is "ab.json".
        var safe = key.Replace("..", "").Replace("/", "").Replace("\\", "");
        return Path.Combine(_secretsDir, $"{safe}.json");
    }

    public async Task SaveAsync(StoredSsoClient record, CancellationToken ct = default)
    {
        // Load and delete take the key as given, so callers must pass the same value chosen here.
        var key = !string.IsNullOrWhiteSpace(record.InstanceId) ? record.InstanceId : record.AppId;
        var path = GetPath(key);
        await Task.Run(() =>
        {
            lock (_fileLock)
            {
                var json = JsonSerializer.Serialize(record, JsonOptions);
                // An existing file for the same key is overwritten.
                File.WriteAllText(path, json);
                if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
                {
                    // A failing chmod is swallowed, so the save still counts as done.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("chmod") { ArgumentList = { "600", path } })?.WaitForExit(); }
                    catch { /* best-effort */ }
                }
            }
        }, ct);
        _logger.LogInformation("[SsoSecretStore] Saved credentials for instance {Key} (app={AppId}, client_id={ClientId})",
            key, record.AppId, record.ClientId);
    }

    public async Task<StoredSsoClient?> LoadAsync(string instanceId, CancellationToken ct = default)
    {
        var path = GetPath(instanceId);
        // A missing file returns null without starting the background read.
        if (!File.Exists(path)) return null;
        return await Task.Run(() =>
        {
            try
            {
                var json = File.ReadAllText(path);
                var record = JsonSerializer.Deserialize<StoredSsoClient>(json);
                // Back-compat: if InstanceId missing on an old record, seed from AppId
                if (record is not null && string.IsNullOrWhiteSpace(record.InstanceId))
                    record.InstanceId = record.AppId;
                return record;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[SsoSecretStore] Failed to load credentials for {InstanceId}", instanceId);
                return null;
            }
        }, ct);
    }

    public async Task<bool> DeleteAsync(string instanceId, CancellationToken ct = default)
    {
        var path = GetPath(instanceId);
        var deleted = await Task.Run(() =>
        {
            lock (_fileLock)
            {
                // Existence check and delete run under the write lock; an absent file gives false
                // rather than an error.
                if (!File.Exists(path)) return false;
                File.Delete(path);
                _logger.LogInformation("[SsoSecretStore] Deleted credentials for instance {InstanceId}", instanceId);
                return true;
            }
        }, ct);
        return deleted;
    }

    public async Task<List<StoredSsoClient>> ListAsync(CancellationToken ct = default)
    {
        var result = await Task.Run(() =>
        {
            var list = new List<StoredSsoClient>();
            // Unlike LoadAsync, records here are returned as stored, without filling a missing
            // InstanceId.
            if (!Directory.Exists(_secretsDir)) return list;
            foreach (var file in Directory.EnumerateFiles(_secretsDir, "*.json"))
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var record = JsonSerializer.Deserialize<StoredSsoClient>(json);
                    if (record is not null) list.Add(record);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[SsoSecretStore] Skipping unreadable file {File}", file);
                }
            }
            return list;
        }, ct);
        return result;
    }

    /// <summary>
    /// Used only when writing; reads use default options, which still match the property names
    /// written.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
