/*
 * Code-behind for the /access-denied page, supplying the localized page title and the Go Back
 * navigation.
 */
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;

namespace BradeTro.Web.Components.Pages.Auth;

[Route("/access-denied")]
public partial class AccessDenied : ComponentBase
{
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Navigates to the root path "/", the same target as the Dashboard link, without a full page
    /// reload.
    /// </summary>
    private void GoBack() => Navigation.NavigateTo("/", forceLoad: false);
}
