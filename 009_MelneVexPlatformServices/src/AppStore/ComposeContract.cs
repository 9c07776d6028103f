/*
 * Defines the JSON shape of compose.contract.json: the app's image, its compose and env file
 * names, the required and secret env variable names, and an optional SSO block listing roles.
 * JsonPropertyName pins every wire key, so the keys don't depend on any serializer naming policy.
 */
using System.Text.Json.Serialization;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Shared wire shape of <c>compose.contract.json</c> — the declaration of what a
/// multi-container compose app needs from the platform.
/// </summary>
public sealed class ComposeContract
{
    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; set; } = "1.0";

    [JsonPropertyName("appId")]
    public string AppId { get; set; } = "";

    [JsonPropertyName("image")]
    public string Image { get; set; } = "";

    [JsonPropertyName("composeFile")]
    public string ComposeFile { get; set; } = "compose.yaml";

    [JsonPropertyName("envFile")]
    public string EnvFile { get; set; } = ".env";

    [JsonPropertyName("env")]
    public ComposeContractEnv Env { get; set; } = new();

    /// <summary>
    /// Nullable, so a contract with no sso key deserializes to null here rather than to an empty
    /// role list.
    /// </summary>
    [JsonPropertyName("sso")]
    public ComposeContractSso? Sso { get; set; }
}

public sealed class ComposeContractSso
{
    [JsonPropertyName("roles")]
    public List<ComposeContractRole> Roles { get; set; } = new();
}

public sealed class ComposeContractRole
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; set; }
}

public sealed class ComposeContractEnv
{
    [JsonPropertyName("required")]
    public List<string> Required { get; set; } = new();

    [JsonPropertyName("secrets")]
    public List<string> Secrets { get; set; } = new();
}
