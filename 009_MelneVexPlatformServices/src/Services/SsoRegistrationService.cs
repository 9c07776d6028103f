/*
 * Creates, checks and deletes OpenIddict clients for apps. Registration builds one confidential
 * application descriptor with a generated client id and secret, fixed endpoint permissions, grant
 * permissions picked from the request, redirect addresses, scope permissions and a PKCE
 * requirement, then hands it to the application manager in one call. Scopes the request names are
 * looked up first and created when missing, so the application only points at scopes that exist.
 * Deletion goes through the separate client management service, while verification asks the
 * application manager directly.
 */
using System.Security.Cryptography;
using MelneVex.Platform.Services.Abstractions;
using MelneVex.Platform.Services.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// In-process OpenIddict-based SSO registration. Manages OpenIddict applications
/// and scopes directly via OpenIddict's managers. No external Identity service needed.
/// </summary>
public class SsoRegistrationService : ISsoRegistrationService
{
    private readonly ILogger<SsoRegistrationService> _logger;
    private readonly IOpenIddictApplicationManager _applicationManager;
    private readonly IOpenIddictScopeManager _scopeManager;
    private readonly SsoOptions _options;
    private readonly IRuntimeSsoConfig _runtimeSsoConfig;
    private readonly MelneVex.Identity.Application.Common.Interfaces.IOpenIddictClientManagementService _clientManagement;

    public SsoRegistrationService(
        ILogger<SsoRegistrationService> logger,
        IOpenIddictApplicationManager applicationManager,
        IOpenIddictScopeManager scopeManager,
        IConfiguration configuration,
        MelneVex.Identity.Application.Common.Interfaces.IOpenIddictClientManagementService clientManagement,
        IRuntimeSsoConfig runtimeSsoConfig)
    {
        _logger = logger;
        _applicationManager = applicationManager;
        _scopeManager = scopeManager;
        _clientManagement = clientManagement;
        _runtimeSsoConfig = runtimeSsoConfig;
        // Options are bound once here, so configuration changes after construction are not seen by
        // this instance.
        _options = new SsoOptions();
        configuration.GetSection("SSO").Bind(_options);
    }

    /// <summary>Static SSO config bound from the "SSO" configuration section.</summary>
    public SsoOptions Options => _options;

    /// <summary>Authority taken from the runtime SSO config.</summary>
    public string Authority => _runtimeSsoConfig.Authority;

    /// <summary>
    /// Any throw before the final CreateAsync, such as an unparsable redirect address, leaves no
    /// application behind, but scopes already created in the loop stay created.
    /// </summary>
    public async Task<DcrRegistrationResponse> RegisterClientAsync(
        DcrRegistrationRequest request, CancellationToken ct = default)
    {
        _logger.LogInformation("[SsoRegistration] Registering client '{Name}' (in-process)",
            request.ClientName);

        // Readable client id (slug + short random suffix), returned to the
        // caller so it can use it in SSO handshakes.
        var clientId = $"{Slugify(request.ClientName)}-sso-{GenerateShortId()}";
        // 32 random bytes encode to a 44-character Base64 string.
        var clientSecret = GenerateStrongSecret();

        // Issue time is taken in Unix seconds before the application is stored and is reported
        // even though creation happens later.
        var nowEpoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        var descriptor = new OpenIddictApplicationDescriptor
        {
            ClientId = clientId,
            ClientSecret = clientSecret,
            ClientType = OpenIddictConstants.ClientTypes.Confidential,
            DisplayName = request.ClientName,
            ConsentType = OpenIddictConstants.ConsentTypes.Explicit,
            Permissions =
            {
                OpenIddictConstants.Permissions.Endpoints.Authorization,
                "ept:logout",
                OpenIddictConstants.Permissions.Endpoints.Token,
                OpenIddictConstants.Permissions.Endpoints.Revocation,
                OpenIddictConstants.Permissions.ResponseTypes.Code,
            },
        };

        // Only these three metadata keys are copied; any other key in the request is ignored. Each
        // value is turned into a JsonElement because that is the type the descriptor's Properties
        // hold.
        if (request.Metadata != null)
        {
            if (request.Metadata.TryGetValue("melnevex_app_id", out var appId))
                descriptor.Properties["melnevex_app_id"] = System.Text.Json.JsonSerializer.SerializeToElement(appId);

            if (request.Metadata.TryGetValue("melnevex_instance_id", out var instanceId))
                descriptor.Properties["melnevex_instance_id"] = System.Text.Json.JsonSerializer.SerializeToElement(instanceId);

            if (request.Metadata.TryGetValue("melnevex_installed_at", out var installedAt))
                descriptor.Properties["melnevex_installed_at"] = System.Text.Json.JsonSerializer.SerializeToElement(installedAt);
        }

        // A null list means authorization code only. Names outside the three cases below are
        // skipped without error, so a request with only unknown grant types gets no grant
        // permission at all.
        var grantTypes = request.GrantTypes ?? ["authorization_code"];
        foreach (var gt in grantTypes)
        {
            switch (gt)
            {
                case "authorization_code":
                    // The authorization code grant always brings the refresh token grant with it.
                    descriptor.Permissions.Add(OpenIddictConstants.Permissions.GrantTypes.AuthorizationCode);
                    descriptor.Permissions.Add(OpenIddictConstants.Permissions.GrantTypes.RefreshToken);
                    break;
                case "client_credentials":
                    descriptor.Permissions.Add(OpenIddictConstants.Permissions.GrantTypes.ClientCredentials);
                    break;
                case "password":
                    descriptor.Permissions.Add(OpenIddictConstants.Permissions.GrantTypes.Password);
                    break;
            }
        }

        if (request.RedirectUris != null)
        {
            // Each entry must be an absolute URI string; the Uri constructor throws on relative or
            // malformed input, which aborts registration.
            foreach (var ru in request.RedirectUris)
                descriptor.RedirectUris.Add(new Uri(ru));
        }

        if (request.PostLogoutRedirectUris != null)
        {
            foreach (var plr in request.PostLogoutRedirectUris)
                descriptor.PostLogoutRedirectUris.Add(new Uri(plr));
        }

        // Ensure scopes exist before the app references them.
        var scopes = (request.Scope ?? "openid profile email roles")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Splitting is on single spaces with empty entries dropped, so "openid  profile" yields
        // two scopes; a null scope string falls back to the four defaults.
        foreach (var scopeName in scopes)
        {
            var existing = await _scopeManager.FindByNameAsync(scopeName, ct);
            if (existing is null)
            {
                await _scopeManager.CreateAsync(new OpenIddictScopeDescriptor
                {
                    Name = scopeName,
                    DisplayName = scopeName,
                }, ct);
            }

            // Each scope becomes a permission formed from OpenIddict's scope prefix plus the name,
            // for example the prefix followed by "email".
            descriptor.Permissions.Add(OpenIddictConstants.Permissions.Prefixes.Scope + scopeName);
        }

        // PKCE requirement — all apps must use PKCE for authorization_code.
        descriptor.Requirements.Add(OpenIddictConstants.Requirements.Features.ProofKeyForCodeExchange);

        try
        {
            await _applicationManager.CreateAsync(descriptor, ct);
            _logger.LogInformation("[SsoRegistration] Client registered: {ClientId}", clientId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SsoRegistration] Failed to register client {ClientName}",
                request.ClientName);
            // Rethrows the original exception after logging, so the caller still sees the failure.
            throw;
        }

        // ClientSecretExpiresAt 0 follows the dynamic client registration convention for a secret
        // that does not expire. This response is the only place the plain secret is returned to
        // the caller.
        return new DcrRegistrationResponse
        {
            ClientId = clientId,
            ClientSecret = clientSecret,
            ClientIdIssuedAt = nowEpoch,
            ClientSecretExpiresAt = 0,
        };
    }

    public async Task<bool> DeleteClientAsync(string clientId, CancellationToken ct = default)
    {
        _logger.LogInformation("[SsoRegistration] Deleting client {ClientId}", clientId);
        try
        {
            var deleted = await _clientManagement.DeleteClientAsync(clientId, ct);
            if (deleted)
                _logger.LogInformation("[SsoRegistration] Client {ClientId} deleted", clientId);
            else
                _logger.LogInformation("[SsoRegistration] Client {ClientId} already deleted (not found)", clientId);
            // True both when the client was removed and when it was not found; false only when the
            // delete call throws.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SsoRegistration] Failed to delete client {ClientId}", clientId);
            return false;
        }
    }

    public async Task<bool> VerifyClientAsync(string clientId, CancellationToken ct = default)
    {
        // Only existence is checked; permissions and secret are not compared.
        var result = await _applicationManager.FindByClientIdAsync(clientId, ct);
        return result is not null;
    }

    private static string GenerateShortId()
    {
        // 4 random bytes give 8 lowercase hex characters.
        var bytes = RandomNumberGenerator.GetBytes(4);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string GenerateStrongSecret()
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Keeps letters, digits, hyphens and underscores after lowercasing and drops everything else,
    /// for example "My App_2!" gives "myapp_2". char.IsLetterOrDigit is Unicode-aware, so non-ASCII
    /// letters are kept. Input with none of these characters yields an empty slug, and the client
    /// id then starts with "-sso-".
    /// </summary>
    private static string Slugify(string input)
    {
        var sb = new System.Text.StringBuilder(input.Length);
        var lower = input.ToLowerInvariant();
        for (var i = 0; i < lower.Length; i++)
        {
            var c = lower[i];
            if (char.IsLetterOrDigit(c))
                sb.Append(c);
            else if (c is '-' or '_')
                sb.Append(c);
        }
        return sb.ToString();
    }
}
