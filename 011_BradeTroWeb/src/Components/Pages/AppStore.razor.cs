/*
 * Redirects the old app store address to the admin apps list as soon as the component initializes.
 */
using Microsoft.AspNetCore.Components;

namespace BradeTro.Web.Components.Pages;

/// <summary>
/// Legacy route `/appstore` — subsumed by the SPA's Apps tab.
/// Redirects so bookmarks keep working.
/// </summary>
[Route("/appstore")]
public partial class AppStore : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;

    protected override void OnInitialized()
    {
        // Replacing the history entry means Back skips this address.
        Nav.NavigateTo("/admin/apps", replace: true);
    }

    public void Dispose()
    {
    }
}
