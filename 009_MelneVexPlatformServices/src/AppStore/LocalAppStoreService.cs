/*
 * Builds the app store catalogue from three sources: a bundled JSON file under the web root, a
 * cached copy of the public catalogue, and the packages listed by AppPackageStore. Both files
 * share one {apps:[...]} format, read through ParseCatalogJson, which tags each manifest with its
 * source. RefreshPublicCatalogAsync is the only writer; it replaces the cached file that later
 * GetCatalogAsync calls read. Read failures never throw; they surface as empty lists, with a
 * logged warning when a file could not be read.
 */
using System.Text.Json;
using MelneVex.Platform.Services.Container;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Central facade over the three locally-served app catalogues:
/// the bundled built-in file, the cached public catalogue and the
/// user's own installed packages.
///
/// <para><b>Surface</b></para>
/// <list type="bullet">
///   <item><c>GetCatalogAsync()</c> — async, returns the three source-tagged
///   lists in one shot.</item>
///   <item><c>RefreshPublicCatalogAsync()</c> — network call; downloads
///   the public-app catalogue file from origin and writes it into the
///   public-cache location.</item>
/// </list>
///
/// <para>The catalogue file paths are exposed as properties so callers
/// can see where each bucket lives.</para>
/// </summary>
public sealed class LocalAppStoreService
{
    private readonly ILogger<LocalAppStoreService> _logger;
    private readonly AppPackageStore _packageStore;
    private readonly HttpClient _http;

    public string PublicCatalogPath { get; }
    public string BuiltInCatalogPath { get; }

    public LocalAppStoreService(
        ILogger<LocalAppStoreService> logger,
        AppPackageStore packageStore,
        IHttpClientFactory httpFactory,
        IWebHostEnvironment env,
        IConfiguration configuration)
    {
        _logger = logger;
        _packageStore = packageStore;
        // One client per service instance, with a 15 second timeout that applies to every refresh
        // download.
        _http = httpFactory.CreateClient("LocalAppStoreService");
        _http.Timeout = TimeSpan.FromSeconds(15);

        // Catalogue paths:
        //   PublicCatalogPath  — appsettings "AppStore:PublicCatalogPath",
        //                        then env var MELNEVEX_STORE_PATH, then a literal default
        //                        (/data/app-store/public.json).
        //   BuiltInCatalogPath — derived from WebRootPath; the bundled
        //                        file lives at wwwroot/melnevex-store.json
        PublicCatalogPath = configuration["AppStore:PublicCatalogPath"]
            ?? Environment.GetEnvironmentVariable("MELNEVEX_STORE_PATH")
            ?? "/data/app-store/public.json";

        // WebRootPath is null when the host has no web root, so the bundled file is then looked
        // for in a wwwroot folder beside the application binaries.
        var builtInRoot = env.WebRootPath
            ?? Path.Combine(AppContext.BaseDirectory, "wwwroot");
        BuiltInCatalogPath = Path.Combine(builtInRoot, "melnevex-store.json");
    }

    /// <summary>
    /// Load all three catalogues in one shot, returning them as
    /// source-tagged lists. Built-in and public keep the order of their
    /// files; MyApps is ordered by name.
    /// </summary>
    public async Task<AppCatalog> GetCatalogAsync(CancellationToken ct = default)
    {
        // The sources load one after another; the built-in read is not given the token, so
        // cancellation only reaches the public read.
        var catalog = new AppCatalog
        {
            BuiltIn = await LoadBuiltInAsync(),
            Public = await LoadPublicAsync(ct),
            MyApps = _packageStore.List()
                .Select(d =>
                {
                    // Source is set on the manifest objects the store returns, as a side effect
                    // that runs while ToList enumerates the query.
                    d.Manifest.Source = AppSource.MyApps;
                    return d.Manifest;
                })
                .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .ToList(),
        };
        return catalog;
    }

    /// <summary>
    /// Read the BUILT-IN store file (wwwroot/melnevex-store.json) as tagged
    /// AppManifest records. Source order is preserved so the UI shows
    /// apps in the file's declared order. Returns an empty list when the
    /// file is missing or unreadable.
    /// </summary>
    private async Task<List<AppManifest>> LoadBuiltInAsync()
    {
        // A missing file returns an empty list without logging. ParseCatalogJson never throws, so
        // the catch below covers only file read errors.
        if (!File.Exists(BuiltInCatalogPath))
        {
            return [];
        }
        try
        {
            var json = await File.ReadAllTextAsync(BuiltInCatalogPath);
            return ParseCatalogJson(json, AppSource.BuiltIn);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read built-in catalog");
            return [];
        }
    }

    /// <summary>
    /// Read the cached public catalogue file as tagged AppManifest records.
    /// Falls back to an empty list when the cache doesn't exist yet or
    /// can't be read.
    /// </summary>
    private async Task<List<AppManifest>> LoadPublicAsync(CancellationToken ct)
    {
        // catch (Exception) also catches OperationCanceledException, so a cancelled read is logged
        // as a warning and returns an empty list instead of propagating.
        if (File.Exists(PublicCatalogPath))
        {
            try
            {
                var json = await File.ReadAllTextAsync(PublicCatalogPath, ct);
                return ParseCatalogJson(json, AppSource.Public);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read public catalog cache");
            }
        }
        return [];
    }

    /// <summary>
    /// Parse an {apps:[...]} JSON envelope into tagged manifests. Tolerant
    /// of the envelope being absent or malformed (returns empty list, no throw).
    /// </summary>
    private static List<AppManifest> ParseCatalogJson(string json, AppSource source)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A root that is not a JSON object makes TryGetProperty throw, which the outer catch
            // turns into an empty list, the same as a missing or non-array apps property.
            if (!doc.RootElement.TryGetProperty("apps", out var appsEl))
            {
                return [];
            }
            if (appsEl.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            var result = new List<AppManifest>();
            foreach (var entry in appsEl.EnumerateArray())
            {
                // One entry that cannot be deserialized throws and empties the whole result, not
                // just that entry; a JSON null entry deserializes to null and is skipped.
                var manifest = JsonSerializer.Deserialize<AppManifest>(entry.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (manifest is not null)
                {
                    manifest.Source = source;
                    result.Add(manifest);
                }
            }
            return result;
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Download the public-app catalogue file from origin and write it
    /// into the public-cache location. The file is only written when the
    /// download parses to at least one app.
    ///
    /// <para>Caller is responsible for cadence.</para>
    ///
    /// <para>Failures (network, file IO) are logged and swallowed —
    /// the existing cached file is preserved so a transient origin
    /// outage doesn't blank the UI.</para>
    /// </summary>
    public async Task<bool> RefreshPublicCatalogAsync(string url, CancellationToken ct = default)
    {
        try
        {
            var dir = Path.GetDirectoryName(PublicCatalogPath);
            if (!string.IsNullOrEmpty(dir))
            {
                // The directory is created before the download, so it exists afterwards even when
                // the download fails.
                Directory.CreateDirectory(dir);
            }

            // A non-success status or the 15 second timeout throws here and lands in the catch,
            // leaving the cached file untouched.
            var json = await _http.GetStringAsync(url, ct);
            var apps = ParseCatalogJson(json, AppSource.Public);
            // Zero parsed apps, which includes any malformed download, returns false without
            // writing, so such a response never replaces the existing cache.
            if (apps.Count == 0)
                return false;
            // The downloaded text is written as received, not re-serialized, so the cache holds
            // exactly what the origin served and is parsed again on each read.
            // The text goes to a sibling temporary file first and then replaces the cache in one
            // move, so readers only ever see a complete file.
            var tmpPath = PublicCatalogPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllTextAsync(tmpPath, json, ct);
                File.Move(tmpPath, PublicCatalogPath, overwrite: true);
            }
            catch
            {
                File.Delete(tmpPath);
                throw;
            }
            _logger.LogInformation("[AppStore] Refreshed public catalog from {Url} ({N} apps)", url, apps.Count);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to refresh public catalog from {Url}", url);
            return false;
        }
    }
}

/// <summary>
/// Three catalogue lists, each tagged with its AppSource. Produced by
/// <see cref="LocalAppStoreService.GetCatalogAsync"/>.
/// </summary>
public sealed class AppCatalog
{
    /// <summary>
    /// Each list starts empty, so consumers can enumerate it without a null check unless a caller
    /// assigns null.
    /// </summary>
    public List<AppManifest> BuiltIn { get; set; } = [];
    public List<AppManifest> Public { get; set; } = [];
    public List<AppManifest> MyApps { get; set; } = [];
}
