using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using MelneVex.Platform.Infrastructure.Persistence;
using MelneVex.Platform.Services.AppStore;
using MelneVex.Platform.Services.Container;
using MelneVex.Platform.Services.Services;

namespace BradeTro.Web.Services.AppLifecycle;

// Pull a Hub's app catalog and download its packages into this install's package store.
// A downloaded archive is staged, hashed and checked against the catalog's sha256
// before it is saved.

public sealed class HubSyncService
{
    private readonly AppPackageStore _packageStore;
    private readonly IDockerRuntimeService _docker;
    private readonly IHttpClientFactory _httpFactory;
    private readonly SystemConfigService _systemConfig;
    private readonly ILogger<HubSyncService> _logger;

    // The vendor registry the connected Hub declared on its last sync.
    public const string VendorRegistryHostSettingKey = "HubVendorRegistryHost";

    // Settings key for the Hub URL.
    public const string StoreUrlSettingKey = "hub.url";

    public HubSyncService(
        AppPackageStore packageStore,
        IDockerRuntimeService docker,
        IHttpClientFactory httpFactory,
        SystemConfigService systemConfig,
        ILogger<HubSyncService> logger)
    {
        _packageStore = packageStore;
        _docker = docker;
        _httpFactory = httpFactory;
        _systemConfig = systemConfig;
        _logger = logger;
    }

    public async Task<HubStoreCatalog> GetCatalogAsync(string storeUrl, CancellationToken ct = default)
    {
        var baseUrl = NormalizeBaseUrl(storeUrl);
        var client = _httpFactory.CreateClient("HubSync");
        try
        {
            client.Timeout = TimeSpan.FromSeconds(30);
            var catalog = await client.GetFromJsonAsync<HubStoreCatalog>($"{baseUrl}/api/apps.json", ct)
                ?? new HubStoreCatalog();
            PersistVendorRegistryHost(catalog.Registry?.Host);
            return catalog;
        }
        finally
        {
            client.Dispose();
        }
    }

    // Remember the registry host the store declares, only when it changed.
    private void PersistVendorRegistryHost(string? host)
    {
        var registryHost = (host ?? "").Trim();
        if (registryHost.Length == 0) return;
        if (string.Equals(_systemConfig.GetAsync(VendorRegistryHostSettingKey), registryHost, StringComparison.Ordinal))
            return;
        _systemConfig.SetAsync(VendorRegistryHostSettingKey, registryHost);
        _logger.LogInformation(
            "[Hub] Store declares vendor registry {RegistryHost}; pulls from it will authenticate as this install",
            registryHost);
    }

    /// <summary>
    /// Download <paramref name="appId"/> at <paramref name="version"/>, stage it to a temporary
    /// file while hashing it, verify the hash and save the package.
    /// </summary>
    /// <param name="expectedSha256">
    /// Optional lowercase SHA256 from the catalog. The downloaded archive's SHA256 is compared
    /// against this value and the download REJECTED on mismatch (the .zip is not saved).
    /// Pass null/"" to skip verification.
    /// </param>
    public async Task<PlatformAppDefinition> DownloadAsync(
        string storeUrl, string appId, string version, string? expectedSha256 = null, CancellationToken ct = default)
    {
        var baseUrl = NormalizeBaseUrl(storeUrl);
        using var client = _httpFactory.CreateClient("HubSync");
        client.Timeout = TimeSpan.FromMinutes(30);
        var downloadUrl = $"{baseUrl}/api/download/{Uri.EscapeDataString(appId)}/{Uri.EscapeDataString(version)}";
        _logger.LogInformation("[Hub] Downloading package {AppId} v{Version} from {Url}",
            appId, version, downloadUrl);

        using var pkgResponse = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        pkgResponse.EnsureSuccessStatusCode();
        await using var pkgStream = await pkgResponse.Content.ReadAsStreamAsync(ct);

        var stagingPath = Path.Combine(_packageStore.RootPath, $".hubsync-{Guid.NewGuid():N}.zip");
        try
        {
            var actualSha = await StageAndHashAsync(pkgStream, stagingPath, ct);
            VerifySha256(actualSha, expectedSha256, appId, version);
            await using var staged = File.OpenRead(stagingPath);
            return await _packageStore.SavePackageFromStreamAsync($"{appId}-{version}.zip", staged, ct);
        }
        finally
        {
            try { File.Delete(stagingPath); } catch { }
        }
    }

    private static async Task<string> StageAndHashAsync(Stream source, string stagingPath, CancellationToken ct)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var fs = File.Create(stagingPath))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                sha.AppendData(buffer, 0, read);
                await fs.WriteAsync(buffer.AsMemory(0, read), ct);
            }
        }
        return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
    }

    private void VerifySha256(string actualSha, string? expectedSha256, string appId, string version)
    {
        var expected = (expectedSha256 ?? "").Trim().ToLowerInvariant();
        if (expected.Length == 0)
        {
            _logger.LogInformation(
                "[Hub] {AppId} v{Version}: catalog declares no sha256 — saved without hash verification",
                appId, version);
            return;
        }
        if (!string.Equals(actualSha, expected, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"SHA256 mismatch for {appId} v{version}: the catalog declares {expected}, " +
                $"but the downloaded archive hashes to {actualSha}. The package was NOT saved — " +
                "re-sync the catalog and if it persists contact the store operator.");
        }
        _logger.LogInformation("[Hub] {AppId} v{Version}: sha256 verified ({Hash})", appId, version, actualSha);
    }

    /// <summary>
    /// Normalize a store URL: no trailing slash, https:// added when no scheme is given.
    /// </summary>
    public static string NormalizeBaseUrl(string storeUrl)
    {
        var s = (storeUrl ?? "").Trim().TrimEnd('/');
        if (s.Length == 0) throw new ArgumentException("Store URL is required.", nameof(storeUrl));
        if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            s = "https://" + s;
        return s;
    }

    // The stored Hub URL setting wins; the AppStore:HubBaseUrl configuration is the fallback.
    public async Task<string?> ResolveStoreUrlAsync(MelneVexDbContext db, IConfiguration configuration)
    {
        try
        {
            var setting = await db.AppSettings.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Key == StoreUrlSettingKey);
            var url = setting?.Value ?? configuration["AppStore:HubBaseUrl"] ?? "";
            return string.IsNullOrWhiteSpace(url) ? null : url;
        }
        catch
        {
            return null;
        }
    }
}
