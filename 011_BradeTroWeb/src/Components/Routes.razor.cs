/*
 * Builds the router over the app assembly. A matched route renders through AuthorizeRouteView with
 * AdminLayout as the default layout, and FocusOnNavigate then moves focus to the page's first h1
 * after each navigation. When authorization fails, RedirectToLogin renders in place of the page
 * and decides where to send the user.
 */
using BradeTro.Web.Components.Layout;
using BradeTro.Web.Components.Pages.Auth;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace BradeTro.Web.Components;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, "AppAssembly", typeof(Program).Assembly);
        builder.AddAttribute(2, "Found", (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)(routeData => found =>
        {
            found.OpenComponent<AuthorizeRouteView>(3);
            found.AddComponentParameter(4, "RouteData", routeData);
            found.AddComponentParameter(5, "DefaultLayout", typeof(AdminLayout));
            // The AuthenticationState context goes unused because RedirectToLogin reads the state
            // itself from the provider.
            found.AddAttribute(6, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => notAuthorized =>
            {
                notAuthorized.OpenComponent<RedirectToLogin>(7);
                notAuthorized.CloseComponent();
            }));
            found.CloseComponent();
            found.AddMarkupContent(8, "\n        ");
            found.OpenComponent<FocusOnNavigate>(9);
            found.AddComponentParameter(10, "RouteData", routeData);
            found.AddComponentParameter(11, "Selector", "h1");
            found.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
