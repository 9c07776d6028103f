/*
 * Plain data classes that System.Text.Json maps to and from manifest JSON through the camelCase
 * names in each JsonPropertyName attribute, with AppManifest nesting one ManifestEntry,
 * ManifestPorts and ManifestRouting. Property initializers act as defaults, because a key missing
 * from the JSON leaves the initialized value in place.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelneVex.Platform.Services.AppStore;

public sealed class AppManifest
{
    [JsonPropertyName("schemaVersion")] public string SchemaVersion { get; set; } = "1.0";
    [JsonPropertyName("appId")] public string AppId { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>
    /// No initializer here, so the dictionary stays null when the key is absent and reading it
    /// needs a null check; the same holds for DescriptionI18n and EnvironmentDefaults.
    /// </summary>
    [JsonPropertyName("nameI18n")] public Dictionary<string, string>? NameI18n { get; set; }
    [JsonPropertyName("version")] public string Version { get; set; } = "0.1.0";
    [JsonPropertyName("publisher")] public string Publisher { get; set; } = "internal";
    [JsonPropertyName("icon")] public string Icon { get; set; } = "icon.svg";
    [JsonPropertyName("category")] public string Category { get; set; } = "Other";
    [JsonPropertyName("tags")] public List<string> Tags { get; set; } = new();
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("descriptionFile")] public string DescriptionFile { get; set; } = "description.md";
    [JsonPropertyName("descriptionI18n")] public Dictionary<string, string>? DescriptionI18n { get; set; }

    [JsonPropertyName("entry")] public ManifestEntry Entry { get; set; } = new();
    [JsonPropertyName("ports")] public ManifestPorts Ports { get; set; } = new();
    [JsonPropertyName("routing")] public ManifestRouting Routing { get; set; } = new();

    [JsonPropertyName("composeTemplate")] public string? ComposeTemplate { get; set; }
    /// <summary>
    /// Without an initializer a missing key gives 0, unlike Ports.Internal, which falls back to
    /// 8080.
    /// </summary>
    [JsonPropertyName("defaultPort")] public int DefaultPort { get; set; }
    [JsonPropertyName("requiresDatabase")] public bool RequiresDatabase { get; set; }
    [JsonPropertyName("environmentDefaults")] public Dictionary<string, string>? EnvironmentDefaults { get; set; }

    /// <summary>
    /// JsonIgnore keeps this out of both reading and writing, so it is null on a freshly
    /// deserialized manifest until code sets it.
    /// </summary>
    [JsonIgnore] public AppSource? Source { get; set; }
}

public sealed class ManifestEntry
{
    /// <summary>
    /// Each default file name applies only when the manifest omits that key.
    /// </summary>
    [JsonPropertyName("compose")] public string Compose { get; set; } = "compose.yaml.template";
    [JsonPropertyName("configSchema")] public string ConfigSchema { get; set; } = "config-schema.json";
    [JsonPropertyName("appSettings")] public string AppSettings { get; set; } = "appsettings.template.json";
    [JsonPropertyName("imageTar")] public string ImageTar { get; set; } = "image.tar";
}

public sealed class ManifestPorts
{
    [JsonPropertyName("internal")] public int Internal { get; set; } = 8080;
    [JsonPropertyName("protocol")] public string Protocol { get; set; } = "http";
}

public sealed class ManifestRouting
{
    /// <summary>
    /// A missing key leaves an empty subdomain.
    /// </summary>
    [JsonPropertyName("subdomain")] public string Subdomain { get; set; } = "";
    [JsonPropertyName("basePath")] public string BasePath { get; set; } = "/";
}
