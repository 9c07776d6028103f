/*
 * Finds the registry login to use for an image reference. Registry hosts are reduced to a bare
 * lowercase host, and Docker Hub aliases fold to docker.io. Credentials from
 * <DataPath>/config/.image-registry-auth.json and from ImageRegistry:Credentials are merged per
 * host, with configuration winning. If neither has the host and it equals the vendor registry
 * host, a credential is built from the install id and the hub API key. Without DataPath, only the
 * configuration and hub-key sources can resolve.
 */
using MelneVex.Platform.Services.AppStore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelneVex.Platform.Services.Services;

public sealed record ImageRegistryCredential(string Registry, string Username, string Password);

public sealed class ImageRegistryCredentialStore : IImageRegistryCredentialStore
{
    public const string ConfigSectionName = "ImageRegistry";
    public const string VendorHostConfigKey = "ImageRegistry:VendorHost";
    public const string VendorHostSystemConfigKey = "HubVendorRegistryHost";
    public const string HubApiKeySystemConfigKey = "LicenseAuthorityHubApiKey";
    public const string FileName = ".image-registry-auth.json";
    public const string DockerIo = "docker.io";

    /// <summary>
    /// Lets the credential file contain comments and trailing commas.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private readonly ILogger<ImageRegistryCredentialStore> _logger;
    private readonly IConfiguration _configuration;
    private readonly string? _filePath;
    private readonly SystemConfigService? _systemConfig;
    private readonly PlatformInstallIdService? _installId;

    /// <summary>
    /// systemConfig and installId are optional; unless both are given, the hub-key fallback always
    /// returns null.
    /// </summary>
    public ImageRegistryCredentialStore(
        ILogger<ImageRegistryCredentialStore> logger,
        IConfiguration configuration,
        SystemConfigService? systemConfig = null,
        PlatformInstallIdService? installId = null)
    {
        _logger = logger;
        _configuration = configuration;
        _systemConfig = systemConfig;
        _installId = installId;
        var dataPath = configuration["MelneVex:DataPath"];
        if (string.IsNullOrWhiteSpace(dataPath))
        {
            _logger.LogWarning("[ImageRegistryCredentials] MelneVex:DataPath is not configured; only config-key credentials will resolve.");
            return;
        }
        // Only the path is fixed here. The file is read again on every lookup, so edits take
        // effect without a restart.
        _filePath = Path.Combine(dataPath, "config", FileName);
    }

    public static string NormalizeRegistryHost(string? raw)
    {
        var host = (raw ?? "").Trim();
        if (host.Length == 0) return DockerIo;

        var schemeIdx = host.IndexOf("://", StringComparison.Ordinal);
        if (schemeIdx >= 0) host = host[(schemeIdx + 3)..];
        var slash = host.IndexOf('/');
        if (slash >= 0) host = host[..slash];

        host = host.TrimEnd('.').ToLowerInvariant();
        if (host is DockerIo or "index.docker.io" or "registry-1.docker.io") return DockerIo;
        return host;
    }

    public static string RegistryHostFromRef(string? imageRef)
    {
        var (registry, _, _) = ImageMatcher.SplitImageRef(imageRef);
        return NormalizeRegistryHost(registry);
    }

    /// <summary>
    /// Later writes win: a configuration entry replaces a file entry for the same normalized host,
    /// and a later duplicate within one source replaces an earlier one.
    /// </summary>
    public IReadOnlyList<ImageRegistryCredential> List()
    {
        var merged = new Dictionary<string, ImageRegistryCredential>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in LoadFromFile())
            merged[NormalizeRegistryHost(c.Registry)] = c;
        foreach (var c in LoadFromConfig())
            merged[NormalizeRegistryHost(c.Registry)] = c;
        return merged.Values.ToList();
    }

    /// <summary>
    /// A blank reference returns null. Explicit credentials are checked before the hub-key
    /// fallback.
    /// </summary>
    public ImageRegistryCredential? FindForReference(string? imageRef)
    {
        if (string.IsNullOrWhiteSpace(imageRef)) return null;
        var host = RegistryHostFromRef(imageRef);
        var found = List().FirstOrDefault(c =>
            string.Equals(NormalizeRegistryHost(c.Registry), host, StringComparison.OrdinalIgnoreCase));
        if (found is not null) return found;

        return FindHubKeyCredential(host);
    }

    /// <summary>
    /// The vendor host is taken from configuration first, then system config. The API key is looked
    /// up in the reverse order: system config first, then configuration. The credential's username
    /// is the install id and its password is the trimmed key.
    /// </summary>
    private ImageRegistryCredential? FindHubKeyCredential(string host)
    {
        if (_systemConfig is null || _installId is null) return null;

        var vendorHost = _configuration[VendorHostConfigKey];
        if (string.IsNullOrWhiteSpace(vendorHost))
            vendorHost = _systemConfig.GetAsync(VendorHostSystemConfigKey);
        if (string.IsNullOrWhiteSpace(vendorHost)) return null;

        if (!string.Equals(NormalizeRegistryHost(vendorHost), host, StringComparison.OrdinalIgnoreCase))
            return null;

        var apiKey = _systemConfig.GetAsync(HubApiKeySystemConfigKey);
        if (string.IsNullOrWhiteSpace(apiKey))
            apiKey = _configuration["MelneVex:LicenseAuthorityHubApiKey"];
        if (string.IsNullOrWhiteSpace(apiKey)) return null;

        return new ImageRegistryCredential(host, _installId.GetInstallId(), apiKey.Trim());
    }

    /// <summary>
    /// A missing section yields an empty list.
    /// </summary>
    private IReadOnlyList<ImageRegistryCredential> LoadFromConfig()
    {
        var list = _configuration.GetSection("ImageRegistry:Credentials").Get<List<ImageRegistryCredential>>();
        return list ?? new List<ImageRegistryCredential>();
    }

    /// <summary>
    /// Entries with a blank registry are dropped. A read or parse failure is logged and treated as
    /// no file credentials.
    /// </summary>
    private IReadOnlyList<ImageRegistryCredential> LoadFromFile()
    {
        if (_filePath is null || !File.Exists(_filePath)) return Array.Empty<ImageRegistryCredential>();
        try
        {
            var json = File.ReadAllText(_filePath);
            if (string.IsNullOrWhiteSpace(json)) return Array.Empty<ImageRegistryCredential>();
            var model = JsonSerializer.Deserialize<CredentialFileModel>(json, JsonOptions);
            return model?.Credentials
                      ?.Where(c => !string.IsNullOrWhiteSpace(c.Registry))
                      .Select(c => new ImageRegistryCredential(c.Registry, c.Username, c.Password))
                      .ToList()
                   ?? new List<ImageRegistryCredential>();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[ImageRegistryCredentials] failed to read {Path}; ignoring file credentials", _filePath);
            return Array.Empty<ImageRegistryCredential>();
        }
    }

    /// <summary>
    /// Expected file shape: {"credentials":[{"registry":…,"username":…,"password":…}]}. Absent
    /// properties default to empty strings.
    /// </summary>
    private sealed class CredentialFileModel
    {
        [JsonPropertyName("credentials")]
        public List<FileCredential>? Credentials { get; set; }
    }

    private sealed class FileCredential
    {
        [JsonPropertyName("registry")] public string Registry { get; set; } = "";
        [JsonPropertyName("username")] public string Username { get; set; } = "";
        [JsonPropertyName("password")] public string Password { get; set; } = "";
    }
}
