/*
 * Authenticates requests whose bearer token equals the token held by SsoAdminTokenService and, on
 * a match, issues an identity carrying a fixed scope claim. A request with no Authorization header
 * or no Bearer prefix gets NoResult, leaving the decision to other schemes or the challenge. A
 * present but wrong token is a Fail. Challenges write 401 with a Bearer WWW-Authenticate header,
 * and forbids write a bare 403.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Primitives;
using BradeTro.Web.Services.Identity;

namespace BradeTro.Web.Controllers.OpenIddict;

/// <summary>
/// Authentication scheme for admin bearer token access.
/// Validates Authorization: Bearer {admin-token} against the token supplied by SsoAdminTokenService.
/// Used by SSO dynamic client registration endpoints for admin-managed client provisioning.
/// </summary>
public class AdminTokenAuthenticationHandler : AuthenticationHandler<AdminTokenAuthenticationOptions>
{
    /// <summary>
    /// Used both to register the handler and as the authentication type of the issued identity and
    /// ticket.
    /// </summary>
    public const string SchemeName = "SSOAdminToken";

    private readonly SsoAdminTokenService _ssoTokenService;

    public AdminTokenAuthenticationHandler(
        Microsoft.Extensions.Options.IOptionsMonitor<AdminTokenAuthenticationOptions> options,
        Microsoft.Extensions.Logging.ILoggerFactory logger,
        System.Text.Encodings.Web.UrlEncoder encoder,
        SsoAdminTokenService ssoTokenService)
        : base(options, logger, encoder)
    {
        _ssoTokenService = ssoTokenService;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Request.Headers.TryGetValue("Authorization", out var authHeaderValues))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        // Several Authorization values are joined into one comma-separated string before the
        // prefix check.
        var authHeader = authHeaderValues.ToString();
        if (!authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        // Takes everything after the seven-character prefix and trims it, so "Bearer  abc " yields
        // "abc".
        var providedToken = authHeader["Bearer ".Length..].Trim();
        var expectedToken = _ssoTokenService.Token;

        // An unset expected token fails every request and logs an error instead of comparing.
        if (string.IsNullOrEmpty(expectedToken))
        {
            Logger.LogError("SsoAdminTokenService returned an empty token; DCR endpoints will reject all requests");
            return Task.FromResult(AuthenticateResult.Fail("Admin token not configured"));
        }

        if (!CryptographicEquals(providedToken, expectedToken))
        {
            return Task.FromResult(AuthenticateResult.Fail("Invalid admin token"));
        }

        // Token validated — create admin claim principal for downstream authorization
        var claims = new ClaimsIdentity(SchemeName);
        // All three client scopes go into a single space-separated scope claim; the identity gets
        // no name claim.
        claims.AddClaim(new Claim("scope", "sso:client:create sso:client:read sso:client:delete"));
        var principal = new ClaimsPrincipal(claims);
        var ticket = new AuthenticationTicket(principal, SchemeName);

        return Task.FromResult(AuthenticateResult.Success(ticket));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // Overrides the base challenge with only a status and header, leaving the body empty.
        Response.StatusCode = 401;
        Response.Headers["WWW-Authenticate"] = "Bearer";
        return Task.CompletedTask;
    }

    protected override Task HandleForbiddenAsync(AuthenticationProperties properties)
    {
        // Sets only the status code, with no header or body.
        Response.StatusCode = 403;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Constant-time string equality to prevent timing attacks on token comparison.
    /// </summary>
    private static bool CryptographicEquals(string a, string b)
    {
        // A length mismatch returns at once, so only equal-length tokens run the full loop.
        if (a.Length != b.Length) return false;

        int result = 0;
        for (int i = 0; i < a.Length; i++)
        {
            // Equal characters XOR to zero, and any differing position leaves a nonzero bit; for
            // example 'a' ^ 'b' is 3, so the result is false.
            result |= a[i] ^ b[i];
        }
        return result == 0;
    }
}

public class AdminTokenAuthenticationOptions : AuthenticationSchemeOptions
{
    public string AdminToken { get; set; } = string.Empty;
}
