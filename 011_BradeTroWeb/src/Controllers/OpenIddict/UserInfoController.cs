/*
 * Serves the OpenID Connect userinfo endpoint at /connect/userinfo for both GET and POST. It
 * validates the request with the OpenIddict server scheme and reads the subject claim as a user
 * Guid. It then finds that user through the injected IdentityDbContext and returns a JSON
 * dictionary whose fields depend on the scopes in the token. The subject is always returned, and
 * the profile, email, department and groups scopes each add their own fields.
 */
using System.Security.Claims;
using MelneVex.Identity.Domain.Users;
using MelneVex.Identity.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using OpenIddict.Abstractions;
using OpenIddict.Server.AspNetCore;

namespace BradeTro.Web.Controllers.OpenIddict;

/// <summary>
/// OIDC UserInfo endpoint — standard OpenID Connect compliance.
/// This endpoint is required for third-party OIDC clients that discover the userinfo URL
/// from the well-known configuration document.
/// </summary>
public class UserInfoController : Controller
{
    private readonly IdentityDbContext _dbContext;

    public UserInfoController(IdentityDbContext dbContext) => _dbContext = dbContext;

    /// <summary>
    /// Returns scope-filtered identity data for the authenticated subject.
    /// Only claims whose scope was granted during the authorization flow will be included.
    /// </summary>
    [HttpGet("~/connect/userinfo")]
    [HttpPost("~/connect/userinfo")]
    [Produces("application/json")]
    public async Task<IActionResult> UserInfo()
    {
        // Lets OpenIddict validate the access token; when no principal results, the caller is
        // challenged.
        var result = await HttpContext.AuthenticateAsync(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        if (result?.Principal is null)
        {
            return Challenge(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        var subject = result.Principal.FindFirst(OpenIddictConstants.Claims.Subject)?.Value;
        if (string.IsNullOrEmpty(subject))
        {
            // A valid token with no subject, or a subject that is not a Guid, names no usable
            // account, so these cases get Forbid rather than Challenge.
            return Forbid(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        if (!Guid.TryParse(subject, out var userId))
        {
            return Forbid(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        var users = await _dbContext.Users.AsNoTracking().ToListAsync();
        // Compares the parsed Guid with Id.Value, since the user Id wraps the Guid.
        var user = users.FirstOrDefault(u => u.Id.Value == userId);
        if (user is null)
        {
            return Forbid(OpenIddictServerAspNetCoreDefaults.AuthenticationScheme);
        }

        // The ordinal comparer keeps claim keys case-sensitive, and sub echoes the token's string
        // rather than the stored Id.
        var payload = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            [OpenIddictConstants.Claims.Subject] = subject,
        };

        var scopes = result.Principal.GetScopes();

        if (scopes.Contains(OpenIddictConstants.Scopes.Profile))
        {
            // Trim removes the stray space when one part is missing, e.g. FirstName "Ana" with
            // LastName null gives "Ana ".Trim() = "Ana".
            payload[OpenIddictConstants.Claims.Name] = $"{user.FirstName} {user.LastName}".Trim();
            payload[OpenIddictConstants.Claims.GivenName] = user.FirstName ?? string.Empty;
            payload[OpenIddictConstants.Claims.FamilyName] = user.LastName ?? string.Empty;
        }

        if (scopes.Contains(OpenIddictConstants.Scopes.Email))
        {
            payload[OpenIddictConstants.Claims.Email] = user.Email.Value;
            payload[OpenIddictConstants.Claims.EmailVerified] = user.EmailConfirmed;
        }

        if (scopes.Contains("department"))
        {
            // Only the first department claim is used, and a blank value leaves the key out.
            var odataDepartment = user.Claims.FirstOrDefault(c => c.ClaimType == "department")?.ClaimValue;
            if (!string.IsNullOrWhiteSpace(odataDepartment))
            {
                payload["department"] = odataDepartment;
            }
        }

        if (scopes.Contains("groups"))
        {
            var groupMembership = user.Claims
                .Where(c => c.ClaimType == "group")
                .Select(c => c.ClaimValue)
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .ToList();

            // Groups go out as a JSON array under "group" only if at least one value is not blank,
            // e.g. "ops", " ", "dev" gives ["ops","dev"].
            if (groupMembership.Count > 0)
            {
                payload["group"] = groupMembership;
            }
        }

        return Ok(payload);
    }
}
