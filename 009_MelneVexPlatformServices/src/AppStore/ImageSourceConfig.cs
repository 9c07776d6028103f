using System.Text.Json.Serialization;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Platform-side hints about where a contract app's container image should
/// come from. Maps to the <c>imageSource</c> JSON block of the contract.
/// Optional on the wire — apps that omit the block entirely fall through to
/// the defaults without any parse error.
/// </summary>
public sealed class ImageSourceConfig
{
    /// <summary>
    /// Hint at the specific image:tag expected to be used.
    /// Empty string or null means no suggestion.
    /// </summary>
    /// <example>
    /// "ghcr.io/your-org/your-app:1.5.0"
    /// </example>
    [JsonPropertyName("suggestedImage")]
    public string? SuggestedImage { get; set; }

    /// <summary>
    /// Hint at the registry hostname portion of a full image
    /// reference (everything before the first slash, no path component).
    /// Empty value means no suggestion.
    /// </summary>
    /// <example>
    /// "host.docker.internal:5000"
    /// </example>
    [JsonPropertyName("registryUrl")]
    public string? RegistryUrl { get; set; }

    /// <summary>
    /// True when the package contains <c>app-image.tar</c> at its root,
    /// i.e. a pre-built image is shipped with the package.
    /// </summary>
    [JsonPropertyName("hasBundledImage")]
    public bool HasBundledImage { get; set; }

    /// <summary>
    /// Which Image Source option should be active by default
    /// on the install page. Valid values: "registry", "upload", "local".
    /// </summary>
    [JsonPropertyName("default")]
    public string Default { get; set; } = "local";
}
