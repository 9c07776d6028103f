/*
 * Registers OAuth clients with OpenIddict on request. RegisterAsync validates the request, builds
 * a confidential-client descriptor with endpoint, grant, scope and PKCE entries, creates any
 * scopes that are missing, and then stores the application and returns the new client id and
 * secret. Validation failures and errors from creating the application come back as a
 * RegisterFailure in the tuple, so callers check which half is set. FindByClientIdAsync and
 * DeleteAsync look an application up by its client id, and the nested records carry the inputs and
 * outputs.
 */
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;
using System.Text.Json;

namespace MelneVex.Platform.Services.Services.OpenIddict;

public class DcrRegistrationService
{
    private readonly IOpenIddictApplicationManager _applicationManager;
    private readonly IOpenIddictScopeManager _scopeManager;
    private readonly ILogger<DcrRegistrationService> _logger;

    public DcrRegistrationService(
        IOpenIddictApplicationManager applicationManager,
        IOpenIddictScopeManager scopeManager,
        ILogger<DcrRegistrationService> logger)
    {
        _applicationManager = applicationManager;
        _scopeManager = scopeManager;
        _logger = logger;
    }

    /// <summary>
    /// Each return sets one half of the tuple: the result on success, or a failure with an error
    /// code and description.
    /// </summary>
    public virtual async Task<(RegisterResult? Result, RegisterFailure? Error)> RegisterAsync(
        RegisterRequest request,
        CancellationToken ct = default)
    {
        if (request is null)
        {
            return (null, new RegisterFailure("invalid_request", "Request body is required"));
        }

        if (string.IsNullOrWhiteSpace(request.ClientName))
        {
            return (null, new RegisterFailure("invalid_client_metadata", "client_name is required"));
        }

        // Both a null and an empty array are rejected here; each entry is parsed later with new
        // Uri.
        if (request.RedirectUris is null || request.RedirectUris.Length == 0)
        {
            return (null, new RegisterFailure("invalid_redirect_uri", "At least one redirect_uri is required"));
        }

        // Generate a unique client_id. Two installs of the same app get distinct
        // client_ids so they don't collide at the OpenIddict level.
        var clientId = $"{Slugify(request.ClientName)}-{GenerateShortId()}";
        // The plain secret exists only in this local and in the returned result, so the caller
        // must keep it from the response.
        var clientSecret = GenerateStrongSecret();
        // Taken before anything is stored, so IssuedAt is slightly earlier than the time the
        // application is created.
        var nowEpoch = DateTimeOffset.UtcNow;

        // Build OpenIddict application descriptor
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
                OpenIddictConstants.Permissions.Endpoints.EndSession,
                OpenIddictConstants.Permissions.Endpoints.Token,
                OpenIddictConstants.Permissions.Endpoints.Revocation,
                OpenIddictConstants.Permissions.ResponseTypes.Code
            }
        };

        // MelneVex metadata is stored against descriptor.Properties.
        if (request.Metadata is not null)
        {
            // Properties holds JsonElement values; a null InstalledAt or InstalledBy is stored as
            // a JSON null element.
            descriptor.Properties["melnevex_app_id"] = JsonSerializer.SerializeToElement(request.Metadata.MelneVexAppId);
            descriptor.Properties["melnevex_installed_at"] = JsonSerializer.SerializeToElement(request.Metadata.MelneVexInstalledAt);
            descriptor.Properties["melnevex_installed_by"] = JsonSerializer.SerializeToElement(request.Metadata.MelneVexInstalledBy);
        }

        // Establish allowed grant types
        var grants = request.GrantTypes ?? new[] { "authorization_code" };
        // The default applies only when GrantTypes is null; an empty array adds no grant
        // permissions, and unknown grant names fall through the switch unmatched.
        foreach (var grant in grants)
        {
            switch (grant)
            {
                // Authorization code also permits refresh tokens, so such clients can renew access
                // without a new login.
                case "authorization_code":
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

        foreach (var redirect in request.RedirectUris)
        {
            descriptor.RedirectUris.Add(new Uri(redirect));
        }

        if (request.PostLogoutRedirectUris is not null)
        {
            foreach (var redirect in request.PostLogoutRedirectUris)
            {
                descriptor.PostLogoutRedirectUris.Add(new Uri(redirect));
            }
        }

        // Default scope set if not provided. Create any scope name we don't already know.
        var requested = (request.Scope ?? "openid profile email roles department groups")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Each name costs one lookup and may create a scope before the application exists, so a
        // scope created here remains even if CreateAsync below fails; for example, "openid api"
        // adds the permissions "scp:openid" and "scp:api".
        foreach (var scopeName in requested)
        {
            if (await _scopeManager.FindByNameAsync(scopeName, ct) is null)
            {
                await _scopeManager.CreateAsync(new OpenIddictScopeDescriptor
                {
                    Name = scopeName,
                    DisplayName = scopeName
                }, ct);
            }
            descriptor.Permissions.Add($"{OpenIddictConstants.Permissions.Prefixes.Scope}{scopeName}");
        }

        // Force PKCE on.
        descriptor.Requirements.Add(OpenIddictConstants.Requirements.Features.ProofKeyForCodeExchange);

        // Any exception from creating the application becomes a server_error whose description is
        // the exception message.
        try
        {
            await _applicationManager.CreateAsync(descriptor, ct);

            _logger.LogInformation(
                "[DCR] Registered client {ClientId} for {ClientName} (AppId={AppId})",
                clientId, request.ClientName, request.Metadata?.MelneVexAppId);

            return (new RegisterResult(clientId, clientSecret, IssuedAt: nowEpoch), null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[DCR] Failed to register client {ClientName}", request.ClientName);
            return (null, new RegisterFailure("server_error", ex.Message));
        }
    }

    /// <summary>
    /// Reads the id back from the stored application by filling an empty descriptor; returns null
    /// when no application has that id.
    /// </summary>
    public async Task<string?> FindByClientIdAsync(string clientId, CancellationToken ct = default)
    {
        var app = await _applicationManager.FindByClientIdAsync(clientId, ct);
        if (app is null) return null;
        var desc = new OpenIddictApplicationDescriptor();
        await _applicationManager.PopulateAsync(desc, app, ct);
        return desc.ClientId;
    }

    /// <summary>
    /// Returns true both after a delete and when the client is already absent; the code shown has
    /// no path that returns false.
    /// </summary>
    public async Task<bool> DeleteAsync(string clientId, CancellationToken ct = default)
    {
        var app = await _applicationManager.FindByClientIdAsync(clientId, ct);
        if (app is null) return true; // Idempotent

        await _applicationManager.DeleteAsync(app, ct);
        _logger.LogInformation("[DCR] Deleted client {ClientId}", clientId);
        return true;
    }

    /// <summary>
    /// Lowercases invariantly and keeps only letters, digits, '-', '_' and '.'; for example, "My
    /// App!" becomes "myapp", giving a client id such as "myapp-" plus eight hex characters.
    /// </summary>
    private static string Slugify(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        var lower = s.ToLowerInvariant();
        foreach (var c in lower)
        {
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (c == '-' || c == '_' || c == '.') sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Four random bytes give eight lowercase hex characters; for example, bytes 0A 1B 2C 3D give
    /// "0a1b2c3d".
    /// </summary>
    private static string GenerateShortId()
    {
        var bytes = new byte[4];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Thirty-two random bytes encode to a 44-character Base64 string ending in one '=' pad.
    /// </summary>
    private static string GenerateStrongSecret()
    {
        var bytes = new byte[32];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Scope is a space-separated list; a null Scope falls back to the default set in
    /// RegisterAsync.
    /// </summary>
    public record RegisterRequest(
        string ClientName,
        string[] RedirectUris,
        string[]? PostLogoutRedirectUris = null,
        string[]? GrantTypes = null,
        string? Scope = null,
        MelneVexMetadata? Metadata = null);

    public record MelneVexMetadata(
        string MelneVexAppId,
        DateTimeOffset? MelneVexInstalledAt,
        string? MelneVexInstalledBy);

    /// <summary>
    /// IssuedAt is the time captured at the start of registration, not the time the store finished.
    /// </summary>
    public record RegisterResult(
        string ClientId,
        string ClientSecret,
        DateTimeOffset IssuedAt);

    /// <summary>
    /// Error holds one of the codes set in RegisterAsync: invalid_request, invalid_client_metadata,
    /// invalid_redirect_uri or server_error.
    /// </summary>
    public record RegisterFailure(
        string Error,
        string ErrorDescription);
}
