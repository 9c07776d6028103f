/*
 * Forwards the old infrastructure address to its new page, and replace: true keeps Back from
 * returning here.
 */
using Microsoft.AspNetCore.Components;

namespace BradeTro.Web.Components.Pages.Infra;

[Route("/infra")]
public partial class Index : ComponentBase, IDisposable
{
    [Inject] NavigationManager Nav { get; set; } = default!;

    protected override void OnInitialized() =>
        Nav.NavigateTo("/native/infrastructure", forceLoad: false, replace: true);

    public void Dispose() { }
}
