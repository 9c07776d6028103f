/*
 * Supplies Blazor's authentication state from the current HTTP request's user, falling back to an
 * anonymous principal when there is no HttpContext or the user is not authenticated.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;

namespace BradeTro.Web.Services.Identity;

public class CustomAuthenticationStateProvider : AuthenticationStateProvider
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<CustomAuthenticationStateProvider> _logger;

    public CustomAuthenticationStateProvider(
        IHttpContextAccessor httpContextAccessor,
        ILogger<CustomAuthenticationStateProvider> logger)
    {
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    public override Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext?.User?.Identity?.IsAuthenticated == true)
        {
            _logger.LogInformation("User is authenticated: {Username}", httpContext.User.Identity.Name);
            return Task.FromResult(new AuthenticationState(httpContext.User));
        }

        // A ClaimsIdentity with no authentication type reports IsAuthenticated as false, so Blazor
        // treats the user as signed out.
        var principal = new ClaimsPrincipal(new ClaimsIdentity());
        return Task.FromResult(new AuthenticationState(principal));
    }

    /// <summary>
    /// Raises the base change event with a freshly computed state, so subscribed components re-read
    /// the login state.
    /// </summary>
    public void NotifyAuthenticationStateChanged()
    {
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }
}
