/*
 * Serves client registration over HTTP to callers authenticated by the SSOAdminToken scheme. POST
 * turns the JSON body into a DcrRegistrationService request and maps its result or failure to a
 * 201 or an error response. GET and DELETE work on stored OpenIddict applications: reads populate
 * an application descriptor and turn its melnevex_* string properties and gt:/scp: permissions back
 * into the registration response shape, and deletes are handed to the registration service.
 * DcrRegisterRequest and DcrMetadataRequest are the models bound from the request body.
 */
using MelneVex.Platform.Services.Services.OpenIddict;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OpenIddict.Abstractions;
using System.Security.Claims;
using System.Text.Json.Serialization;

namespace BradeTro.Web.Controllers.OpenIddict;

/// <summary>
/// RFC 7591 Dynamic Client Registration endpoint.
/// MelneVexClient POSTs here on install to provision its OAuth client.
/// </summary>
[ApiController]
[Route("connect/register")]
[Authorize(AuthenticationSchemes = "SSOAdminToken")]
public class DynamicClientRegistrationController : ControllerBase
{
    private readonly DcrRegistrationService _dcr;
    private readonly IOpenIddictApplicationManager _applicationManager;
    private readonly ILogger<DynamicClientRegistrationController> _logger;

    public DynamicClientRegistrationController(
        DcrRegistrationService dcr,
        IOpenIddictApplicationManager applicationManager,
        ILogger<DynamicClientRegistrationController> logger)
    {
        _dcr = dcr;
        _applicationManager = applicationManager;
        _logger = logger;
    }

    [HttpPost]
    [Consumes("application/json")]
    [Produces("application/json")]
    public async Task<IActionResult> Register(
        [FromBody] DcrRegisterRequest? request,
        CancellationToken ct)
    {
        // A missing or unbindable body arrives as null and is rejected with invalid_request before
        // the service is called.
        if (request == null)
            return BadRequest(new { error = "invalid_request", error_description = "Request body is required" });

        // A null client name and null redirect URIs become empty values, so the service always
        // gets non-null values for these two. Post-logout URIs, grant types and scope pass through
        // as null. Metadata is only built when the body contains it.
        var dcrRequest = new DcrRegistrationService.RegisterRequest(
            request.ClientName ?? string.Empty,
            request.RedirectUris ?? Array.Empty<string>(),
            request.PostLogoutRedirectUris,
            request.GrantTypes,
            request.Scope,
            request.Metadata == null ? null : new DcrRegistrationService.MelneVexMetadata(
                request.Metadata.MelneVexAppId,
                request.Metadata.MelneVexInstalledAt,
                request.Metadata.MelneVexInstalledBy));

        // Exactly one side of the tuple is expected to be set; the success path below dereferences
        // result whenever failure is null.
        var (result, failure) = await _dcr.RegisterAsync(dcrRequest, ct);

        if (failure != null)
        {
            // The three known client-side error codes become 400. Any other code becomes 500 with
            // the same error/error_description body.
            return failure.Error switch
            {
                "invalid_request"         => BadRequest(new { error = failure.Error, error_description = failure.ErrorDescription }),
                "invalid_client_metadata" => BadRequest(new { error = failure.Error, error_description = failure.ErrorDescription }),
                "invalid_redirect_uri"    => BadRequest(new { error = failure.Error, error_description = failure.ErrorDescription }),
                _                         => StatusCode(500, new { error = failure.Error, error_description = failure.ErrorDescription }),
            };
        }

        // issued_at is sent as Unix seconds, for example 1970-01-01T00:00:10Z becomes 10. The
        // metadata block echoes the request rather than the stored application, so every field is
        // null when the request had no metadata.
        return StatusCode(201, new
        {
            client_id          = result!.ClientId,
            client_secret      = result.ClientSecret,
            client_id_issued_at = result.IssuedAt.ToUnixTimeSeconds(),
            client_secret_expires_at = 0,  // 0 = does not expire
            metadata = new
            {
                melnevex_app_id       = request.Metadata?.MelneVexAppId,
                melnevex_installed_at = request.Metadata?.MelneVexInstalledAt,
                melnevex_installed_by = request.Metadata?.MelneVexInstalledBy,
            },
        });
    }

    /// <summary>
    /// Looks up the client by its client id and returns 404 with not_found when it is unknown. The
    /// descriptor is built with includeSecret set to false.
    /// </summary>
    [HttpGet("{clientId}")]
    [Produces("application/json")]
    public async Task<IActionResult> GetClient(string clientId, CancellationToken ct)
    {
        var application = await _applicationManager.FindByClientIdAsync(clientId, ct);
        if (application == null)
            return NotFound(new { error = "not_found" });

        return Ok(await BuildClientDescriptorAsync(application, false, ct));
    }

    /// <summary>
    /// The query key is literally "metadata.melnevex_app_id". When it is missing or empty, every
    /// application is returned. Otherwise the match ignores case, and applications without a string
    /// melnevex_app_id property never match. created_at is set to the current UTC time at the moment
    /// the list is built.
    /// </summary>
    [HttpGet("")]
    [Produces("application/json")]
    public async Task<IActionResult> ListClients(
        [FromQuery(Name = "metadata.melnevex_app_id")] string? appId,
        CancellationToken ct)
    {
        var clients = new List<object>();

        // Every stored application is enumerated and populated before the filter is applied, so
        // the work grows with the total number of applications, not with the number of matches.
        await foreach (var app in _applicationManager.ListAsync(cancellationToken: ct))
        {
            var descriptor = new OpenIddictApplicationDescriptor();
            await _applicationManager.PopulateAsync(descriptor, app, ct);

            var displayName = descriptor.DisplayName ?? string.Empty;
            var clientId = descriptor.ClientId ?? string.Empty;

            // Extract metadata from properties
            string? extractedAppId = null;
            // Only JSON string values are read. A number or any other kind leaves the extracted id
            // null.
            if (descriptor.Properties.TryGetValue("melnevex_app_id", out var appIdProp) &&
                appIdProp.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                extractedAppId = appIdProp.GetString();
            }

            if (!string.IsNullOrEmpty(appId) &&
                !string.Equals(extractedAppId, appId, StringComparison.OrdinalIgnoreCase))
                continue;

            clients.Add(new
            {
                client_id   = clientId,
                client_name = displayName,
                metadata    = new
                {
                    melnevex_app_id = extractedAppId
                },
                created_at = DateTimeOffset.UtcNow
            });
        }

        return Ok(new { clients });
    }

    /// <summary>
    /// A true result from the service gives 204 and a false one gives 500. No 404 is distinguished
    /// here.
    /// </summary>
    [HttpDelete("{clientId}")]
    public async Task<IActionResult> DeleteClient(string clientId, CancellationToken ct)
    {
        var success = await _dcr.DeleteAsync(clientId, ct);
        return success ? NoContent() : StatusCode(500);
    }

    /// <summary>
    /// Metadata holds only the keys whose stored property is a JSON string, so absent keys are left
    /// out instead of being set to null. Redirect URIs are turned back into strings in the order
    /// the descriptor holds them.
    /// </summary>
    private async Task<object> BuildClientDescriptorAsync(object application, bool includeSecret, CancellationToken ct)
    {
        var descriptor = new OpenIddictApplicationDescriptor();
        await _applicationManager.PopulateAsync(descriptor, application, ct);

        var metadata = new Dictionary<string, object?>();
        foreach (var key in new[] { "melnevex_app_id", "melnevex_installed_at", "melnevex_installed_by" })
        {
            if (descriptor.Properties.TryGetValue(key, out var prop) &&
                prop.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                metadata[key] = prop.GetString();
            }
        }

        return new
        {
            client_id      = descriptor.ClientId,
            client_name    = descriptor.DisplayName,
            redirect_uris  = descriptor.RedirectUris.Select(u => u.ToString()).ToArray(),
            post_logout_redirect_uris = descriptor.PostLogoutRedirectUris.Select(u => u.ToString()).ToArray(),
            grant_types    = ExtractGrantTypes(descriptor),
            scope          = ExtractScopes(descriptor),
            metadata       = metadata,
        };
    }

    /// <summary>
    /// Only these four gt: permissions are mapped back, always in this fixed order. For example,
    /// gt:refresh_token plus gt:authorization_code yields ["authorization_code", "refresh_token"].
    /// </summary>
    private static string[] ExtractGrantTypes(OpenIddictApplicationDescriptor d)
    {
        var types = new List<string>();
        if (d.Permissions.Contains("gt:authorization_code")) types.Add("authorization_code");
        if (d.Permissions.Contains("gt:client_credentials")) types.Add("client_credentials");
        if (d.Permissions.Contains("gt:password"))           types.Add("password");
        if (d.Permissions.Contains("gt:refresh_token"))      types.Add("refresh_token");
        return types.ToArray();
    }

    /// <summary>
    /// Strips the "scp:" prefix and joins with single spaces. For example, scp:openid and
    /// scp:groups give "openid groups". With no scope permissions the result is an empty string.
    /// </summary>
    private static string ExtractScopes(OpenIddictApplicationDescriptor d)
    {
        return string.Join(' ', d.Permissions
            .Where(p => p.StartsWith("scp:", StringComparison.Ordinal))
            .Select(p => p[4..]));
    }
}

/// <summary>
/// Body model for POST, under the RFC 7591 field names that the responses use. Every property is
/// nullable, so fields missing from the JSON bind as null and are defaulted in Register.
/// </summary>
public class DcrRegisterRequest
{
    [JsonPropertyName("client_name")] public string? ClientName { get; set; }
    [JsonPropertyName("redirect_uris")] public string[]? RedirectUris { get; set; }
    [JsonPropertyName("post_logout_redirect_uris")] public string[]? PostLogoutRedirectUris { get; set; }
    [JsonPropertyName("grant_types")] public string[]? GrantTypes { get; set; }
    public string? Scope { get; set; }
    public DcrMetadataRequest? Metadata { get; set; }
}

/// <summary>
/// Install metadata sent by the registering app. MelneVexInstalledAt binds as a DateTimeOffset and is
/// echoed back in the response as given.
/// </summary>
public class DcrMetadataRequest
{
    [JsonPropertyName("melnevex_app_id")] public string? MelneVexAppId { get; set; }
    [JsonPropertyName("melnevex_installed_at")] public DateTimeOffset? MelneVexInstalledAt { get; set; }
    [JsonPropertyName("melnevex_installed_by")] public string? MelneVexInstalledBy { get; set; }
}
