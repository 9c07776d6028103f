using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BradeTro.Web.Services.AppLifecycle;

// The hub store API contract, field names verbatim. Every property binds with an explicit
// JsonPropertyName, so the shared HttpClient options cannot change the mapping.

public sealed class HubStoreApp
{
    [JsonPropertyName("id")]          public string Id { get; set; } = "";
    [JsonPropertyName("name")]        public string Name { get; set; } = "";
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("nameI18n")]    public Dictionary<string, string>? NameI18n { get; set; }
    [JsonPropertyName("descriptionI18n")] public Dictionary<string, string>? DescriptionI18n { get; set; }
    [JsonPropertyName("icon")]        public string Icon { get; set; } = "";
    [JsonPropertyName("mirrors")]     public List<string> Mirrors { get; set; } = [];
    [JsonPropertyName("versions")]    public List<HubStoreVersion> Versions { get; set; } = [];
    /// <summary>
    /// The store's newest version, derived from the served rows (isLatest, else newest
    /// createdAt).
    /// </summary>
    [JsonIgnore]
    public string? LatestVersion
        => Versions.FirstOrDefault(v => v.IsLatest)?.Version
           ?? Versions.OrderByDescending(v => v.CreatedAt).FirstOrDefault()?.Version;
}

public sealed class HubStoreVersion
{
    [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; set; }
    [JsonPropertyName("version")]   public string Version { get; set; } = "";
    [JsonPropertyName("changelog")] public string Changelog { get; set; } = "";
    [JsonPropertyName("sha256")]    public string Sha256 { get; set; } = "";
    [JsonPropertyName("fileSize")]  public long FileSize { get; set; }
    [JsonPropertyName("isLatest")]  public bool IsLatest { get; set; }
}
