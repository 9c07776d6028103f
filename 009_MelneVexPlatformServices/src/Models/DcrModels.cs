/*
 * Wire format for OAuth dynamic client registration per RFC 7591, with snake_case keys. The
 * request defaults describe a client using the authorization code flow with a client secret. The
 * response returns the issued id, an optional secret and two timestamps.
 */
using System.Text.Json.Serialization;

namespace MelneVex.Platform.Services.Models;

/// <summary>
/// Minimal RFC 7591 Client Registration Request.
/// </summary>
public class DcrRegistrationRequest
{
    [JsonPropertyName("client_name")]
    public string ClientName { get; set; } = "";

    [JsonPropertyName("redirect_uris")]
    public List<string> RedirectUris { get; set; } = new();

    [JsonPropertyName("post_logout_redirect_uris")]
    public List<string> PostLogoutRedirectUris { get; set; } = new();

    [JsonPropertyName("grant_types")]
    public List<string> GrantTypes { get; set; } = new() { "authorization_code" };

    [JsonPropertyName("response_types")]
    public List<string> ResponseTypes { get; set; } = new() { "code" };

    [JsonPropertyName("scope")]
    public string Scope { get; set; } = "openid profile email roles";

    /// <summary>
    /// client_secret_basic means the client sends its id and secret in an HTTP Basic header at the
    /// token endpoint.
    /// </summary>
    [JsonPropertyName("token_endpoint_auth_method")]
    public string TokenEndpointAuthMethod { get; set; } = "client_secret_basic";

    [JsonPropertyName("metadata")]
    public Dictionary<string, object>? Metadata { get; set; }
}

/// <summary>
/// Minimal RFC 7591 Client Registration Response.
/// </summary>
public class DcrRegistrationResponse
{
    [JsonPropertyName("client_id")]
    public string ClientId { get; set; } = "";

    /// <summary>
    /// Nullable because RFC 7591 lets the server omit a secret.
    /// </summary>
    [JsonPropertyName("client_secret")]
    public string? ClientSecret { get; set; }

    /// <summary>
    /// Seconds since the Unix epoch; 0 if the server omits the field.
    /// </summary>
    [JsonPropertyName("client_id_issued_at")]
    public long ClientIdIssuedAt { get; set; }

    /// <summary>
    /// Per RFC 7591, 0 means the secret does not expire, and an absent field also reads as 0.
    /// </summary>
    [JsonPropertyName("client_secret_expires_at")]
    public long ClientSecretExpiresAt { get; set; }
}
