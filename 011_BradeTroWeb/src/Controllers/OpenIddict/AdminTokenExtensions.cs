/*
 * Registers AdminTokenAuthenticationHandler under its SchemeName with an empty configure delegate,
 * leaving the options at their defaults, so endpoints can select the scheme by that name.
 */
using Microsoft.AspNetCore.Authentication;

namespace BradeTro.Web.Controllers.OpenIddict;

/// <summary>
/// Extension methods for registering the admin token authentication scheme.
/// </summary>
public static class AdminTokenExtensions
{
    /// <summary>
    /// Register the SSOAdminToken scheme for dynamic client registration endpoints.
    /// </summary>
    public static AuthenticationBuilder AddAdminToken(this AuthenticationBuilder builder)
    {
        return builder.AddScheme<AdminTokenAuthenticationOptions, AdminTokenAuthenticationHandler>(
            AdminTokenAuthenticationHandler.SchemeName,
            _ => { });
    }
}
