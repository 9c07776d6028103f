/*
 * Blazor page that redirects to /admin/apps on initialization, using client-side navigation
 * without a full page reload.
 */
using System;
using Microsoft.AspNetCore.Components;

namespace BradeTro.Web.Components.Pages.Deploy;

[Route("/apps/instances")]
public partial class AppInstances : ComponentBase, IDisposable
{
    [Inject]
    private NavigationManager Nav { get; set; }

    protected override void OnInitialized()
    {
        // Replacing the entry rather than pushing one keeps Back from landing here and redirecting
        // again.
        Nav.NavigateTo("/admin/apps", forceLoad: false, replace: true);
    }

    public void Dispose()
    {
    }
}
