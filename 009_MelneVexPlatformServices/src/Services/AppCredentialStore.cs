/*
 * Reads and writes one JSON credentials file per app, at apps/{appId}/credentials.json under the
 * storage root that SystemConfigService reports. Each method asks for that root again on every
 * call, so no path is cached. Files use camelCase keys and are replaced in full on save. Loading
 * returns null instead of throwing for missing or unreadable files, and LoadAllAsync builds on
 * LoadAsync by treating every folder under apps as an app id.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Storage for service credentials. Credentials are saved to
/// {DefaultStorageRoot}/apps/{appId}/credentials.json.
/// This file is the source of truth for all service credentials.
/// </summary>
public class ServiceCredential
{
    public string ServiceId { get; set; } = "";
    public string ServiceName { get; set; } = "";
    public Dictionary<string, string> Credentials { get; set; } = new();
    public Dictionary<string, string> EnvVars { get; set; } = new();
}

public class AppCredentials
{
    public string AppId { get; set; } = "";
    public string Domain { get; set; } = "";
    /// <summary>
    /// CreatedAt defaults to the time the object is constructed; when loading, a value present in
    /// the file replaces it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public List<ServiceCredential> Services { get; set; } = new();
}

public sealed record AppCredentialInfo(
    string AppSlug,
    string ResourceName,
    string? LastProbeAt,
    string? LastProbeResult,
    bool ServerResourceExists);

/// <summary>
/// Service credential store. Persists credentials to the platform filesystem.
/// </summary>
public class AppCredentialStore
{
    private readonly ILogger<AppCredentialStore> _logger;
    private readonly SystemConfigService _configService;
    /// <summary>
    /// camelCase naming gives keys such as appId and services on disk. Reading uses the same
    /// options, so keys written in another casing would not bind.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public AppCredentialStore(ILogger<AppCredentialStore> logger, SystemConfigService configService)
    {
        _logger = logger;
        _configService = configService;
    }

    private async Task<string> GetCredentialPath(string appId)
    {
        var dataDir = await _configService.GetDefaultStorageRoot();
        return Path.Combine(dataDir, "apps", appId, "credentials.json");
    }

    public async Task SaveAsync(AppCredentials credentials)
    {
        var path = await GetCredentialPath(credentials.AppId);
        var dir = Path.GetDirectoryName(path)!;
        // Creates the per-app folder on first save; WriteAllTextAsync then replaces any existing
        // file completely.
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        var json = JsonSerializer.Serialize(credentials, _jsonOpts);
        await File.WriteAllTextAsync(path, json);
        _logger.LogInformation("Saved credentials for app {AppId} ({Count} services)", credentials.AppId, credentials.Services.Count);
    }

    public async Task<AppCredentials?> LoadAsync(string appId)
    {
        var path = await GetCredentialPath(appId);
        if (!File.Exists(path)) return null;

        try
        {
            var json = await File.ReadAllTextAsync(path);
            // Read and parse errors are logged and reported as null, the same result as a missing
            // file, so callers cannot tell the two cases apart.
            return JsonSerializer.Deserialize<AppCredentials>(json, _jsonOpts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load credentials for app {AppId}", appId);
            return null;
        }
    }

    public async Task<List<AppCredentials>> LoadAllAsync()
    {
        var dataDir = await _configService.GetDefaultStorageRoot();
        var appsDir = Path.Combine(dataDir, "apps");
        if (!Directory.Exists(appsDir)) return new List<AppCredentials>();

        var result = new List<AppCredentials>();
        foreach (var dir in Directory.GetDirectories(appsDir))
        {
            // Each folder name is taken as an app id. Folders without a credentials file, or with
            // an unreadable one, are skipped, and a missing apps folder gives an empty list.
            var appId = Path.GetFileName(dir);
            var creds = await LoadAsync(appId);
            if (creds != null) result.Add(creds);
        }
        return result;
    }

    public async Task DeleteAsync(string appId)
    {
        var path = await GetCredentialPath(appId);
        if (File.Exists(path))
        {
            // Only the file is removed; the app folder and anything else in it stay. A missing
            // file is a silent no-op.
            File.Delete(path);
            _logger.LogInformation("Deleted credentials for app {AppId}", appId);
        }
    }
}
