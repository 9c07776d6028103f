/*
 * Handles password sign-in. OnPostAsync looks up the user by email through MediatR and sends two
 * kinds of account to TryLdapLoginAsync: accounts whose source is "Ldap", and unknown emails when
 * LDAP is enabled. Every other account is checked against its stored hash and salt. Both paths
 * then require an active account. From there they either issue a short pending cookie and move to
 * the second-factor page, or sign in with the full cookie carrying identity and role claims. A
 * returnUrl is followed only when it is local or on the LAN domain. OnGet turns error codes from
 * the query string into readable messages.
 */
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Identity.Application.Sessions.Commands;
using MelneVex.Identity.Application.Users.Queries.GetUserForAuth;
using MelneVex.Identity.Domain.Users;
using MelneVex.Platform.Services.Abstractions;
using MediatR;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Security.Claims;

namespace BradeTro.Web.Pages.Razor;

/// <summary>
/// Anonymous access is required because this page is where unauthenticated users are sent.
/// </summary>
[AllowAnonymous]
public class LoginModel : PageModel
{
    private readonly ISender _sender;
    private readonly MelneVex.Identity.Domain.Users.IPasswordHasher _passwordHasher;
    private readonly ILicenseService _licenseService;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly ILdapService _ldapService;

    [BindProperty]
    public string Email { get; set; } = string.Empty;

    [BindProperty]
    public string Password { get; set; } = string.Empty;

    public LoginModel(
        ISender sender,
        MelneVex.Identity.Domain.Users.IPasswordHasher passwordHasher,
        ILicenseService licenseService,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ILdapService ldapService)
    {
        _sender = sender;
        _passwordHasher = passwordHasher;
        _licenseService = licenseService;
        _configuration = configuration;
        _ldapService = ldapService;
    }
    [BindProperty]
    public bool RememberMe { get; set; }

    public string? ReturnUrl { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Social sign-in shows only when the licence allows it and at least one provider has a
    /// non-empty client id configured.
    /// </summary>
    public bool GoogleEnabled => !string.IsNullOrEmpty(_configuration["Authentication:Google:ClientId"]);
    public bool MicrosoftEnabled => !string.IsNullOrEmpty(_configuration["Authentication:Microsoft:ClientId"]);
    public bool ShowSocialLogin => _licenseService.IsSocialLoginEnabled() && (GoogleEnabled || MicrosoftEnabled);

    /// <summary>
    /// This is false when the setting is absent, so self-registration is off unless configured.
    /// </summary>
    public bool SelfRegistrationEnabled => _configuration.GetValue("Features:SelfRegistration:Enabled", false);

    public void OnGet(string? returnUrl = null, string? error = null)
    {
        ReturnUrl = returnUrl;
        // A null or empty code leaves ErrorMessage null, so no alert renders. An unrecognised code
        // gets the generic message.
        if (!string.IsNullOrEmpty(error))
        {
            ErrorMessage = error switch
            {
                "external_login_failed" => "External login failed. Please try again.",
                "no_email_from_provider" => "Could not get email from external provider.",
                "email_not_verified" => "The external provider did not confirm this email. Sign in with your password.",
                "registration_disabled" => "Self-registration is not enabled.",
                "domain_not_allowed" => "Your email domain is not allowed for registration.",
                "account_deactivated" => "Your account has been deactivated.",
                "user_creation_failed" => "Failed to create user account.",
                "oidc_remote_failure" => "Sign-in failed at the identity provider. Please check that the platform's OIDC service is healthy and try again. (Detail: see melnevex-admin journal for the remote-failure entry.)",
                "oidc_auth_failed" => "Sign-in failed while processing the authentication response. Please try again. (Detail: see melnevex-admin journal for the authentication-failed entry.)",
                _ => "An error occurred during login."
            };
        }
    }

    public async Task<IActionResult> OnPostAsync(string? returnUrl = null)
    {
        ReturnUrl = returnUrl;

        // Blank input is rejected before any lookup, so no query or directory call is made.
        if (string.IsNullOrEmpty(Email) || string.IsNullOrEmpty(Password))
        {
            ErrorMessage = "Email and password are required.";
            return Page();
        }

        // Any exception from the lookup, hashing, the directory or sign-in becomes the generic
        // message, and the form is shown again.
        try
        {
            // Get user via MediatR
            var user = await _sender.Send(new GetUserForAuthQuery(MelneVex.Identity.Domain.Users.Email.Of(Email)));

            // 1. If user not found, try LDAP login
            if (user == null)
            {
                // An unknown email gets a directory attempt only when LDAP is enabled. Otherwise
                // it gets the same message as a wrong password.
                if (_ldapService.IsLdapEnabled())
                {
                    return await TryLdapLoginAsync(Email, Password, returnUrl);
                }

                ErrorMessage = "Invalid email or password.";
                return Page();
            }

            // Directory accounts are never checked against a local hash. The match on "Ldap" is
            // exact and case-sensitive.
            if (user.AuthenticationSource == "Ldap")
            {
                return await TryLdapLoginAsync(Email, Password, returnUrl, user);
            }

            // 2. Normal user: password check
            if (string.IsNullOrEmpty(user.PasswordHash) || !_passwordHasher.Verify(Password, user.PasswordHash, user.PasswordSalt))
            {
                // A missing stored hash counts as a failed password, so an account without a local
                // password cannot sign in here.
                ErrorMessage = "Invalid email or password.";
                return Page();
            }

            // The active check runs after the password check, so only someone with the right
            // password sees the deactivated message.
            if (!user.IsActive)
            {
                ErrorMessage = "Account is deactivated.";
                return Page();
            }

            // MFA check
            if (user.TwoFactorEnabled || _licenseService.IsMfaRequired())
            {
                // A second factor is needed when the user enabled it or the licence requires it
                // for everyone. No full session cookie is issued on this path.
                return await RedirectToMfaAsync(user, returnUrl);
            }

            // RememberMe only decides whether the cookie outlives the browser; the 8-hour expiry
            // applies either way.
            await SignInUserAsync(user, RememberMe);

            // A local returnUrl, or one on the LAN domain (the portal page that sent the browser
            // to the SSO host's sign-in), is followed. Any other returnUrl falls back to the root.
            if (!string.IsNullOrEmpty(returnUrl) && Program.IsPlatformReturnUrl(returnUrl, HttpContext.RequestServices.GetRequiredService<ILanDomainProvider>().CurrentDomain))
            {
                return Redirect(returnUrl);
            }

            return Redirect("/");
        }
        catch (Exception ex)
        {
            ErrorMessage = "An error occurred. Please try again.";
            Console.WriteLine($"Login error: {ex.Message}");
            return Page();
        }
    }

    private async Task<IActionResult> TryLdapLoginAsync(string email, string password, string? returnUrl, MelneVex.Identity.Application.Users.DTOs.UserAuthDto? existingUser = null)
    {
        var username = email.Contains('@') ? email.Split('@')[0] : email;
        var ldapResult = await _ldapService.AuthenticateAsync(username, password);

        if (!ldapResult.Success)
        {
            ErrorMessage = "Invalid email or password.";
            return Page();
        }

        // If existingUser is null, look the user up again
        if (existingUser == null && ldapResult.User != null)
        {
            // The local record is fetched only when the directory returned a user. A caller that
            // already passed existingUser skips this lookup.
            existingUser = await _sender.Send(new GetUserForAuthQuery(MelneVex.Identity.Domain.Users.Email.Of(email)));
        }

        // A directory success with no local record still fails, because this method never creates
        // accounts.
        if (existingUser == null)
        {
            ErrorMessage = "Invalid email or password.";
            return Page();
        }

        // From here the steps match OnPostAsync: active check, second factor, then cookie and
        // redirect.
        if (!existingUser.IsActive)
        {
            ErrorMessage = "Account is deactivated.";
            return Page();
        }

        // MFA check
        if (existingUser.TwoFactorEnabled || _licenseService.IsMfaRequired())
        {
            return await RedirectToMfaAsync(existingUser, returnUrl);
        }

        await SignInUserAsync(existingUser, RememberMe);

        if (!string.IsNullOrEmpty(returnUrl) && Program.IsPlatformReturnUrl(returnUrl, HttpContext.RequestServices.GetRequiredService<ILanDomainProvider>().CurrentDomain))
        {
            return Redirect(returnUrl);
        }

        return Redirect("/");
    }

    private async Task<IActionResult> RedirectToMfaAsync(MelneVex.Identity.Application.Users.DTOs.UserAuthDto user, string? returnUrl)
    {
        // Minimal pending sign-in cookie so LoginMfa knows who to verify.
        var claims = new List<Claim>
        {
            new("sub", user.Id.ToString()),
            new("name", user.Username),
            new("email", user.Email),
            new("mfa_pending", "true")
        };

        // The identity is issued under the "SSO.MfaPending" scheme rather than the cookie default.
        // The pending session lasts at most 15 minutes and ends when the browser closes.
        var identity = new ClaimsIdentity(claims, "SSO.MfaPending");
        var principal = new ClaimsPrincipal(identity);

        // The returnUrl travels in the pending session's properties, where the second-factor page
        // (/account/login-2fa) reads it, so it survives that step.
        await HttpContext.SignInAsync("SSO.MfaPending", principal, new AuthenticationProperties
        {
            IsPersistent = false,
            ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(15),
            Items = { ["ReturnUrl"] = returnUrl }
        });

        return Redirect("/account/login-2fa");
    }

    private async Task SignInUserAsync(MelneVex.Identity.Application.Users.DTOs.UserAuthDto user, bool isPersistent)
    {
        // FullName is trimmed so a missing first or last name leaves no stray space. For example,
        // "" and "Smith" give "Smith".
        var claims = new List<Claim>
        {
            new("sub", user.Id.ToString()),
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new("name", user.Username),
            new("email", user.Email),
            new("FullName", $"{user.FirstName} {user.LastName}".Trim())
        };

        // Add role claims
        foreach (var roleId in user.RoleIds)
        {
            // Role claims hold role ids rather than names, so role checks elsewhere must compare
            // against ids.
            claims.Add(new Claim(ClaimTypes.Role, roleId.ToString()));
        }

        // "name" is the name claim type, so User.Identity.Name is the username.
        var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme, "name", ClaimTypes.Role);
        var principal = new ClaimsPrincipal(identity);

        // Session expires after 8 hours
        var expiresUtc = DateTimeOffset.UtcNow.AddHours(8);

        // The expiry is fixed at 8 hours from now, even for a persistent cookie.
        await HttpContext.SignInAsync(
            CookieAuthenticationDefaults.AuthenticationScheme,
            principal,
            new AuthenticationProperties
            {
                IsPersistent = isPersistent,
                ExpiresUtc = expiresUtc
            });

        // The sign-in is recorded under the request's session id, which the sessions page compares
        // with its own; a stored value keeps that id for the following requests.
        HttpContext.Session.SetString("sub", user.Id.ToString());
        await _sender.Send(new TrackSessionCommand(user.Id, HttpContext.Session.Id,
            HttpContext.Connection.RemoteIpAddress?.ToString() ?? "", Request.Headers.UserAgent.ToString()));
    }
}
