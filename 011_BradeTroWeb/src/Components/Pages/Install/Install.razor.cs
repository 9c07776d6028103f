/*
 * Forwards an install link to the instance's sessions page, or to the apps list when the id is
 * empty.
 */
using Microsoft.AspNetCore.Components;

namespace BradeTro.Web.Components.Pages.Install;

[Route("/apps/install/{InstanceId}")]
public partial class Install : ComponentBase, IDisposable
{
    [Parameter] public string InstanceId { get; set; } = "";
    [Inject] NavigationManager Nav { get; set; } = default!;

    protected override void OnInitialized()
    {
        if (!string.IsNullOrEmpty(InstanceId))
        {
            // Escaping keeps the id as one path segment: "a/b" becomes "a%2Fb".
            Nav.NavigateTo($"/admin/apps/sessions/{Uri.EscapeDataString(InstanceId)}", forceLoad: false, replace: true);
            return;
        }
        Nav.NavigateTo("/admin/apps", forceLoad: false, replace: true);
    }

    public void Dispose() { }
}
