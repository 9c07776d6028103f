/*
 * Runs the browser side of external sign-in. Challenge checks the license, resolves the provider
 * to Google, Microsoft or a DynamicOidc-<name> scheme, and starts the handshake. Callback reads
 * the outcome from the ExternalCookie scheme, finds or auto-provisions the local user by email,
 * links the external login (to an existing account only when the provider marks the email
 * verified or the login is linked already), then issues the main cookie and drops the external
 * one. The provider name travels from Challenge to Callback in the .AuthScheme property, and both
 * methods query the same active IdP list through MediatR. Every failure ends as a redirect to
 * /account/login with an error code instead of an error status.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Application.IdentityProviders.Queries;
using MelneVex.Identity.Application.Users.Commands;
using MelneVex.Identity.Application.Users.Queries.GetUserForAuth;
using MelneVex.Identity.Domain.IdentityProviders;
using MelneVex.Identity.Domain.Users;
using BradeTro.Web.Services.Identity;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Google;
using Microsoft.AspNetCore.Authentication.MicrosoftAccount;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MediatR;
using System.Security.Claims;

namespace BradeTro.Web.Controllers.OpenIddict;

/// <summary>
/// External login endpoints for Google/Microsoft authentication.
/// </summary>
[AllowAnonymous]
[Route("external-login")]
public class ExternalLoginController : Controller
{
    private readonly ISender _sender;
    private readonly ILicenseService _licenseService;
    private readonly DynamicOidcSchemes _dynamicOidcSchemes;
    private readonly IExternalIdpRepository _externalIdps;
    private readonly IUserRepository _users;

    public ExternalLoginController(ISender sender, ILicenseService licenseService, DynamicOidcSchemes dynamicOidcSchemes, IExternalIdpRepository externalIdps, IUserRepository users)
    {
        _sender = sender;
        _licenseService = licenseService;
        _dynamicOidcSchemes = dynamicOidcSchemes;
        _externalIdps = externalIdps;
        _users = users;
    }

    /// <summary>
    /// Initiates external login challenge.
    /// </summary>
    [HttpGet("challenge/{provider}")]
    public async Task<IActionResult> Challenge(string provider, string? returnUrl = null)
    {
        // License gate
        if (!_licenseService.IsSocialLoginEnabled())
        {
            // The license gate runs before any provider lookup, so every provider is blocked when
            // social login is off.
            return Redirect("/account/login?error=social_login_disabled");
        }

        // Map provider to scheme
        var scheme = provider switch
        {
            "Google" => GoogleDefaults.AuthenticationScheme,
            "Microsoft" => MicrosoftAccountDefaults.AuthenticationScheme,
            _ => null
        };

        // Try dynamic OIDC providers if not Google/Microsoft
        if (scheme == null)
        {
            // The Google and Microsoft names above match case-sensitively, while configured IdPs
            // match ignoring case. So "google" falls through to this list, and "acme" finds an IdP
            // named "Acme" and yields the scheme DynamicOidc-Acme.
            var idps = await _sender.Send(new GetActiveExternalIdpsQuery());
            var idp = idps.FirstOrDefault(i => i.Name.Equals(provider, StringComparison.OrdinalIgnoreCase));
            if (idp == null)
            {
                return Redirect("/account/login?error=unsupported_provider");
            }
            // A provider created or edited since the start gets its scheme, or its new options, here.
            await _dynamicOidcSchemes.RegisterActiveAsync(_externalIdps, HttpContext.RequestAborted);
            scheme = $"DynamicOidc-{idp.Name}";
        }

        // The callback URL carries returnUrl in its query string. .AuthScheme stores the provider
        // exactly as the caller wrote it, and Callback later compares it with IdP names. The
        // ReturnUrl item defaults to "/".
        var properties = new AuthenticationProperties
        {
            RedirectUri = Url.Action(nameof(Callback), "ExternalLogin", new { returnUrl }),
            Items = { 
                { ".AuthScheme", provider },
                { "ReturnUrl", returnUrl ?? "/" }
            }
        };

        return Challenge(properties, scheme);
    }

    /// <summary>
    /// Handles callback from external provider.
    /// </summary>
    [HttpGet("callback")]
    public async Task<IActionResult> Callback(string? returnUrl = null)
    {
        // Get external login result
        var authenticateResult = await HttpContext.AuthenticateAsync("ExternalCookie");

        // An unsucceeded result or a missing principal means the external handshake did not
        // complete.
        if (authenticateResult?.Succeeded != true || authenticateResult.Principal == null)
        {
            return Redirect("/account/login?error=external_login_failed");
        }

        // The provider is the name Challenge stored, and it becomes the provider recorded on the
        // user's external login.
        var provider = authenticateResult.Properties?.Items[".AuthScheme"] ?? "unknown";
        var providerKey = authenticateResult.Principal.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
        var email = authenticateResult.Principal.FindFirst(ClaimTypes.Email)?.Value ?? "";
        var name = authenticateResult.Principal.FindFirst(ClaimTypes.Name)?.Value ?? "";
        // When the provider sends no given name, the first name falls back to the full name claim.
        var firstName = authenticateResult.Principal.FindFirst(ClaimTypes.GivenName)?.Value ?? name;
        var lastName = authenticateResult.Principal.FindFirst(ClaimTypes.Surname)?.Value ?? "";

        // Users are found and created by email, so a provider that sends no email cannot sign in.
        if (string.IsNullOrEmpty(email))
        {
            return Redirect("/account/login?error=no_email_from_provider");
        }

        // Check if user exists
        var user = await _sender.Send(new GetUserForAuthQuery(Email.Of(email)));

        // New-user path: registration rules and domain limits are checked before anything is
        // created.
        if (user == null)
        {
            // Determine if we can auto-register on the fly
            var idps = await _sender.Send(new GetActiveExternalIdpsQuery());
            var idp = idps.FirstOrDefault(i => i.Name.Equals(provider, StringComparison.OrdinalIgnoreCase));

            // The IdP's own auto-provision flag is checked first, and the license is only asked
            // when that flag is off. Google and Microsoft have no IdP entry unless one with that
            // name exists, so for them the license alone decides.
            bool isRegistrationAllowed = idp?.AutoProvisionUsers == true || 
                                        await _licenseService.IsSelfRegistrationEnabledAsync(HttpContext.RequestAborted);

            if (!isRegistrationAllowed)
            {
                return Redirect("/account/login?error=registration_disabled");
            }

            // Check if email domain is allowed
            if (idp != null && !string.IsNullOrEmpty(idp.AllowedDomains))
            {
                // IdP domains are separated by semicolons, then trimmed and lowercased. For
                // example, "a.com; B.org" gives [a.com, b.org].
                var allowedDomains = idp.AllowedDomains.Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(d => d.Trim().ToLowerInvariant()).ToList();
                
                // A value such as ";;" yields no entries and therefore no restriction.
                if (allowedDomains.Count > 0)
                {
                    var emailParts = email.Split('@');
                    var emailDomain = emailParts.LastOrDefault()?.ToLowerInvariant() ?? "";
                    
                    if (!allowedDomains.Contains(emailDomain))
                    {
                        return Redirect("/account/login?error=domain_not_allowed");
                    }
                }
            }
            else
            {
                // Fallback to global license restrictions
                var allowedDomains = await _licenseService.GetAllowedRegistrationDomainsAsync(HttpContext.RequestAborted);
                // This applies when there is no IdP or the IdP lists no domains. An empty global
                // list allows every domain. Here the email domain is compared as written, without
                // lowercasing.
                if (allowedDomains.Any())
                {
                    var emailDomain = email.Split('@').LastOrDefault() ?? "";
                    if (!allowedDomains.Contains(emailDomain))
                    {
                        return Redirect("/account/login?error=domain_not_allowed");
                    }
                }
            }

            // Create new user (auto-provisioning)
            var usernameBase = email.Split('@')[0];
            var createCmd = new CreateUserWithExternalLoginCommand(
                Email: email,
                Username: usernameBase, 
                FirstName: firstName,
                LastName: lastName,
                Provider: provider,
                ProviderKey: providerKey);

            await _sender.Send(createCmd);
            // The user is read again after creation to get the sign-in view. If nothing was
            // stored, user stays null and is caught below.
            user = await _sender.Send(new GetUserForAuthQuery(Email.Of(email)));
        }
        else if (!user.IsActive)
        {
            // A deactivated account is refused before any login link is added.
            return Redirect("/account/login?error=account_deactivated");
        }
        else
        {
            // An existing account is taken by email only when the provider marks that email
            // verified; a login linked to it before signs in as it did.
            var linked = !string.IsNullOrEmpty(providerKey)
                && (await _users.GetByExternalLoginAsync(provider, providerKey, HttpContext.RequestAborted))?.Id.Value == user.Id;
            if (!linked && !(bool.TryParse(authenticateResult.Principal.FindFirst("email_verified")?.Value, out var verified) && verified))
            {
                return Redirect("/account/login?error=email_not_verified");
            }

            // Existing user — ensure ExternalLogin record exists
            if (!string.IsNullOrEmpty(providerKey))
            {
                // Sent on every sign-in of an existing user whose provider returned a subject
                // identifier.
                var addCmd = new AddExternalLoginCommand(user.Id, provider, providerKey);
                await _sender.Send(addCmd);
            }
        }

        // Only the creation path can reach this point with a null user.
        if (user == null)
        {
            return Redirect("/account/login?error=user_creation_failed");
        }

        // Sign in with main cookie authentication
        var claims = new List<Claim>
        {
            new("sub", user.Id.ToString()),
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new("name", user.Username),
            new("email", user.Email),
            new("FullName", $"{user.FirstName} {user.LastName}".Trim())
        };

        // One role claim is added per role id, holding the id's string form.
        foreach (var roleId in user.RoleIds)
        {
            claims.Add(new Claim(ClaimTypes.Role, roleId.ToString()));
        }

        var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme, "name", ClaimTypes.Role);
        var principal = new ClaimsPrincipal(identity);

        // A non-persistent session cookie whose ticket expires 8 hours after sign-in.
        await HttpContext.SignInAsync(
            CookieAuthenticationDefaults.AuthenticationScheme,
            principal,
            new AuthenticationProperties
            {
                IsPersistent = false,
                ExpiresUtc = DateTimeOffset.UtcNow.AddHours(8)
            });

        // Sign out of external cookie
        await HttpContext.SignOutAsync("ExternalCookie");

        // Redirect to return URL or home
        var redirectUrl = !string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl) ? returnUrl : "/";
        // Only the returnUrl query value is used here; the ReturnUrl item is not read. Non-local
        // URLs fall back to "/".
        return Redirect(redirectUrl);
    }
}
