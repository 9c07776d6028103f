/*
 * Describes one entry of a contract's fields list as bound by System.Text.Json. Most settings are
 * null when absent, while name and label default to empty and type defaults to "string".
 */
using System.Text.Json.Serialization;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// A single configuration field declared by a contract app.
/// </summary>
public sealed class ConfigField
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("label")]
    public string Label { get; set; } = "";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "string";

    [JsonPropertyName("required")]
    public bool Required { get; set; }

    /// <summary>
    /// Because the property is object?, System.Text.Json stores a JsonElement here;
    /// ConfigFieldValue.AsString and IsBlank turn it into display text or test it for emptiness.
    /// </summary>
    [JsonPropertyName("defaultValue")]
    public object? DefaultValue { get; set; }

    [JsonPropertyName("minLength")]
    public int? MinLength { get; set; }

    [JsonPropertyName("maxLength")]
    public int? MaxLength { get; set; }

    [JsonPropertyName("pattern")]
    public string? Pattern { get; set; }

    [JsonPropertyName("options")]
    public List<string>? Options { get; set; }

    [JsonPropertyName("helperText")]
    public string? HelperText { get; set; }

    [JsonPropertyName("placeholder")]
    public string? Placeholder { get; set; }

    [JsonPropertyName("injectFrom")]
    public string? InjectFrom { get; set; }

    [JsonPropertyName("advanced")]
    public bool Advanced { get; set; }
}
