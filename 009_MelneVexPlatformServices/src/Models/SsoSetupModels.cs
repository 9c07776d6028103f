/*
 * JSON shapes for registering an app as an OAuth client with the auth provider and for keeping the
 * result locally. A request names the app and subdomain. The response returns the issued client
 * id, secret and endpoints. StoredSsoClient keeps those fields plus the owning instance and a
 * verification time. All keys are fixed camelCase through JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace MelneVex.Platform.Services.Models;

/// <summary>
/// Request body sent to the auth provider to register an OAuth client.
/// </summary>
public class SsoClientRegistrationRequest
{
    [JsonPropertyName("appId")]
    public string AppId { get; set; } = "";

    [JsonPropertyName("subdomain")]
    public string Subdomain { get; set; } = "";

    /// <summary>Base domain for building app URL (e.g. "mylan.test" → "https://myapp.mylan.test").</summary>
    [JsonPropertyName("baseDomain")]
    public string? BaseDomain { get; set; }

    /// <summary>
    /// Scopes and grant types are lists here and null when unset, while the response and the stored
    /// record hold scopes as a single string.
    /// </summary>
    [JsonPropertyName("scopes")]
    public List<string>? Scopes { get; set; }

    [JsonPropertyName("grantTypes")]
    public List<string>? GrantTypes { get; set; }

    [JsonPropertyName("clientAuthMethod")]
    public string? ClientAuthMethod { get; set; }

    /// <summary>
    /// Metadata values are strings only, unlike the object-valued Metadata in
    /// DcrRegistrationRequest.
    /// </summary>
    [JsonPropertyName("metadata")]
    public Dictionary<string, string>? Metadata { get; set; }
}

/// <summary>
/// Response returned by the auth provider after successfully creating / updating an OAuth client.
/// </summary>
public class SsoClientRegistrationResponse
{
    [JsonPropertyName("appId")]
    public string AppId { get; set; } = "";

    [JsonPropertyName("clientId")]
    public string ClientId { get; set; } = "";

    [JsonPropertyName("clientSecret")]
    public string ClientSecret { get; set; } = "";

    [JsonPropertyName("authority")]
    public string Authority { get; set; } = "";

    [JsonPropertyName("redirectUri")]
    public string RedirectUri { get; set; } = "";

    [JsonPropertyName("postLogoutRedirectUri")]
    public string PostLogoutRedirectUri { get; set; } = "";

    [JsonPropertyName("scopes")]
    public string Scopes { get; set; } = "";

    /// <summary>
    /// With no initializer, a response without createdAt leaves DateTime.MinValue. StoredSsoClient
    /// instead defaults to the UTC time at construction.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Locally-stored SSO client record.
/// </summary>
public class StoredSsoClient
{
    [JsonPropertyName("appId")]
    public string AppId { get; set; } = "";

    /// <summary>
    /// InstanceId is not in the response, so it stays empty unless set separately.
    /// </summary>
    [JsonPropertyName("instanceId")]
    public string InstanceId { get; set; } = "";

    [JsonPropertyName("clientId")]
    public string ClientId { get; set; } = "";

    [JsonPropertyName("clientSecret")]
    public string ClientSecret { get; set; } = "";

    [JsonPropertyName("authority")]
    public string Authority { get; set; } = "";

    [JsonPropertyName("redirectUri")]
    public string RedirectUri { get; set; } = "";

    [JsonPropertyName("postLogoutRedirectUri")]
    public string PostLogoutRedirectUri { get; set; } = "";

    [JsonPropertyName("scopes")]
    public string Scopes { get; set; } = "";

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Null until a verification time is recorded.
    /// </summary>
    [JsonPropertyName("lastVerifiedAt")]
    public DateTime? LastVerifiedAt { get; set; }
}
