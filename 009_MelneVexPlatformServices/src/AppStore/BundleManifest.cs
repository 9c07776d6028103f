/*
 * The manifest.json at the head of an app bundle: the bundle format version, when and where it was
 * exported, and one entry per packaged app with the file name, size and SHA-256 of its package.
 */
using System.Text.Json.Serialization;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>Manifest of an app bundle (format version 1).</summary>
public sealed class BundleManifest
{
    [JsonPropertyName("formatVersion")]
    public int FormatVersion { get; set; }

    [JsonPropertyName("exportedAt")]
    public string ExportedAt { get; set; } = "";

    [JsonPropertyName("exportedFromInstance")]
    public string ExportedFromInstance { get; set; } = "";

    [JsonPropertyName("apps")]
    public List<BundleAppEntry> Apps { get; set; } = new();
}

/// <summary>One packaged app of a bundle; the package lives at <c>packages/{Filename}</c>.</summary>
public sealed class BundleAppEntry
{
    [JsonPropertyName("appId")]
    public string AppId { get; set; } = "";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("filename")]
    public string Filename { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; set; }
}
