/*
 * Defines the JSON shapes of the published store catalog and a helper that picks one string from a
 * culture-keyed map. HubStoreCatalog and HubStoreRegistry bind their properties to the catalog's
 * JSON names through JsonPropertyName attributes. CatalogLocalization.Pick selects a localized
 * value for either the current UI culture or a culture passed in.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace BradeTro.Web.Services.AppLifecycle;

/// <summary>
/// The <c>registry</c> block of the hub's published <c>catalog.json</c>.
/// </summary>
public sealed class HubStoreRegistry
{
    [JsonPropertyName("host")]
    public string Host { get; set; } = "";
}

/// <summary>
/// Matches the hub's published <c>catalog.json</c>.
/// </summary>
public sealed class HubStoreCatalog
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("lastUpdated")]
    public DateTime LastUpdated { get; set; }

    [JsonPropertyName("apps")]
    public List<HubStoreApp> Apps { get; set; } = new();

    [JsonPropertyName("registry")]
    public HubStoreRegistry? Registry { get; set; }
}

/// <summary>
/// Resolves a localized value map to a concrete string: exact culture tag
/// first (e.g. "zh-CN"), then the 2-letter language part (e.g. "zh" matching
/// "zh-CN"), then null.
/// </summary>
public static class CatalogLocalization
{
    /// <summary>
    /// Reads the current UI culture at call time, so the result can differ between threads or
    /// requests.
    /// </summary>
    public static string? Pick(IReadOnlyDictionary<string, string?>? map) => Pick(map, CultureInfo.CurrentUICulture);

    public static string? Pick(IReadOnlyDictionary<string, string?>? map, CultureInfo uiCulture)
    {
        if (map is null || map.Count == 0) return null;
        // For the invariant culture Name is empty, so the exact-match pass is skipped.
        var tag = uiCulture.Name;
        if (!string.IsNullOrEmpty(tag))
        {
            // A matching key whose value is null returns null at once, without falling back to the
            // language pass.
            foreach (var (k, v) in map)
                if (string.Equals(k, tag, StringComparison.OrdinalIgnoreCase)) return v;
        }
        // For example, tag "zh-CN" gives lang "zh", which matches a key "zh" or "zh-TW". The first
        // match in the map's enumeration order wins. An empty tag gives an empty lang, so the
        // method returns null.
        var lang = tag.Split('-')[0];
        if (!string.IsNullOrEmpty(lang))
        {
            foreach (var (k, v) in map)
                if (k.Split('-')[0].Equals(lang, StringComparison.OrdinalIgnoreCase)) return v;
        }
        return null;
    }
}
