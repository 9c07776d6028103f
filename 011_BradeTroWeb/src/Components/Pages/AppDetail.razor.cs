/*
 * Sends a visitor who opens an old instance address on to that instance's admin session page, or
 * to the admin apps list when the id is empty; both redirects replace the history entry.
 */
using Microsoft.AspNetCore.Components;

namespace BradeTro.Web.Components.Pages;

/// <summary>
/// Legacy route `/appstore/instance/{InstanceId}` — redirects to the admin SPA.
/// Kept so existing bookmarks don't 404; the per-instance detail page lives
/// under `/admin/apps/sessions/{instanceId}`.
/// </summary>
[Route("/appstore/instance/{InstanceId}")]
public partial class AppDetail : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;

    [Parameter] public string InstanceId { get; set; } = "";

    protected override void OnInitialized()
    {
        if (!string.IsNullOrEmpty(InstanceId))
        {
            // Escaping keeps an id containing slashes or spaces within a single path segment.
            Nav.NavigateTo($"/admin/apps/sessions/{Uri.EscapeDataString(InstanceId)}", replace: true);
            return;
        }
        Nav.NavigateTo("/admin/apps", replace: true);
    }

    public void Dispose()
    {
    }
}
