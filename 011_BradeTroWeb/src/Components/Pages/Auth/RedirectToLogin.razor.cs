/*
 * Rendered by the router when authorization fails, it always redirects with a full page load. It
 * goes to /setup during first run, to /access-denied for a signed-in user, and otherwise to the
 * login page with the current URL escaped into returnUrl.
 */
using BradeTro.Web.Services.Setup;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;

namespace BradeTro.Web.Components.Pages.Auth;

public partial class RedirectToLogin : ComponentBase
{
    [Inject] private FirstRunService FirstRun { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // First run is checked before authentication, so setup takes priority even for a signed-in
        // user.
        if (FirstRun.IsFirstRun)
        {
            Navigation.NavigateTo("/setup", forceLoad: true);
            return;
        }

        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        if (authState.User.Identity?.IsAuthenticated == true)
        {
            // User is logged in but lacks required role
            Navigation.NavigateTo("/access-denied", forceLoad: true);
        }
        else
        {
            // User not logged in, redirect to login
            Navigation.NavigateTo("/account/login?returnUrl=" + Uri.EscapeDataString(Navigation.Uri), forceLoad: true);
        }
    }
}
