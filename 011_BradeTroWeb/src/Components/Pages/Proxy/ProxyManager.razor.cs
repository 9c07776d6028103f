/*
 * Renders an admin-only Blazor page that lists the reverse proxy's active routes and explains the
 * fixed platform routes. On initialization, and whenever the Refresh button is clicked, LoadRoutes
 * replaces the _routes field with the list from ProxyConfigService.GetRoutes. The render tree
 * built from that field shows either a routes table or an empty-state alert. RenderRouteRow
 * produces each table row and labels a route as platform or app through IsPlatformRoute's route-id
 * prefix check. The right-hand panel is static and depends only on localized strings and the icon
 * constants.
 */
using MelneVex.Licensing.Models;
using BradeTro.Web.Services.Gateway;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Proxy;

/// <summary>
/// Only users who meet the AdminOnly authorization policy may open this page. The Route attribute
/// registers the component with the router at /proxy, since the page is a plain class with no
/// markup directives.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/proxy")]
public class ProxyManager : ComponentBase
{
    /// <summary>
    /// These are SVG inner-markup strings passed as they are to MudBlazor icon parameters
    /// (StartIcon and Icon), so editing them directly changes the drawn shapes.
    /// </summary>
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
    private const string AdminRouteIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 13H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1v-6c0-.55-.45-1-1-1zM7 19c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zM20 3H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1zM7 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\"/>";
    private const string SsoRouteIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M11,7L9.6,8.4l2.6,2.6H2v2h10.2l-2.6,2.6L11,17l5-5L11,7z M20,19h-8v2h8c1.1,0,2-0.9,2-2V5c0-1.1-0.9-2-2-2h-8v2h8V19z\"/></g>";
    private const string AppsRouteIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M4 8h4V4H4v4zm6 12h4v-4h-4v4zm-6 0h4v-4H4v4zm0-6h4v-4H4v4zm6 0h4v-4h-4v4zm6-10v4h4V4h-4zm-6 4h4V4h-4v4zm6 6h4v-4h-4v4zm0 6h4v-4h-4v4z\"/>";

    /// <summary>
    /// Dependency injection fills these before OnInitialized runs. The default! initializers only
    /// silence nullable warnings.
    /// </summary>
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private ILogger<ProxyManager> Logger { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ProxyConfigService ProxyConfig { get; set; } = default!;

    /// <summary>
    /// LoadRoutes replaces this list wholesale and never mutates it in place. When it is empty, the
    /// routes panel shows the "No proxy routes configured." alert instead of the table.
    /// </summary>
    private List<ProxyRouteInfo> _routes = [];

    /// <summary>
    /// Builds the page by hand: title, heading, intro, then a two-column grid. Each Open and Add
    /// call carries a sequence number that must stay fixed for its position in code and unique
    /// within a tree. Blazor's diff relies on this to match frames between renders. The numbering
    /// continues into the helper methods, which is why the grid jumps from 20 to 100 around the
    /// routes panel.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, Loc["ProxyTitle"])));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.h3);
        builder.AddComponentParameter(6, "Class", "mb-4");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(8, "Reverse Proxy")));
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\n");

        builder.OpenComponent<MudText>(10);
        builder.AddComponentParameter(11, "Class", "mb-4");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddContent(13, Loc["ProxyIntro"])));
        builder.CloseComponent();
        builder.AddMarkupContent(14, "\n\n");

        // On md screens and wider, the routes panel takes 8 of the 12 columns and the platform
        // panel takes 4. Below md, both use xs 12 and stack full width.
        builder.OpenComponent<MudGrid>(15);
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(17);
            grid.AddComponentParameter(18, "xs", 12);
            grid.AddComponentParameter(19, "md", 8);
            // The method group becomes the fragment and runs each time the grid renders, so it
            // always reads the current _routes.
            grid.AddAttribute(20, "ChildContent", (RenderFragment)RenderRoutesPanel);
            grid.CloseComponent();
            grid.AddMarkupContent(100, "\n\n    ");

            grid.OpenComponent<MudItem>(101);
            grid.AddComponentParameter(102, "xs", 12);
            grid.AddComponentParameter(103, "md", 4);
            grid.AddAttribute(104, "ChildContent", (RenderFragment)RenderPlatformRoutesPanel);
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the header row with the Refresh button, the auto-managed hint, and then either the
    /// table or the empty-state alert, depending on _routes.
    /// </summary>
    private void RenderRoutesPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(21);
        builder.AddComponentParameter(22, "Class", "pa-4");
        builder.AddComponentParameter(23, "Elevation", 2);
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(25);
            paper.AddComponentParameter(26, "Row", true);
            paper.AddComponentParameter(27, "Justify", (Justify?)Justify.SpaceBetween);
            paper.AddComponentParameter(28, "AlignItems", (AlignItems?)AlignItems.Center);
            paper.AddComponentParameter(29, "Class", "mb-3");
            paper.AddAttribute(30, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(31);
                stack.AddComponentParameter(32, "Typo", Typo.h5);
                stack.AddAttribute(33, "ChildContent", (RenderFragment)(text => text.AddContent(34, Loc["ActiveRoutes"])));
                stack.CloseComponent();
                stack.AddMarkupContent(35, "\n                ");

                stack.OpenComponent<MudButton>(36);
                stack.AddComponentParameter(37, "Variant", Variant.Outlined);
                stack.AddComponentParameter(38, "StartIcon", RefreshIcon);
                // Creating the callback with this component as receiver makes Blazor re-render the
                // component after LoadRoutes returns. That is how the table shows the refreshed
                // list without an explicit StateHasChanged call.
                stack.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadRoutes));
                stack.AddAttribute(40, "ChildContent", (RenderFragment)(button => button.AddMarkupContent(41, "\n                    Refresh\n                ")));
                stack.CloseComponent();
            }));
            paper.CloseComponent();
            paper.AddMarkupContent(42, "\n\n            ");

            // This hint is rendered above both the table and the empty-state alert, whatever the
            // route count.
            paper.OpenComponent<MudAlert>(43);
            paper.AddComponentParameter(44, "Severity", Severity.Info);
            paper.AddComponentParameter(45, "Class", "mb-3");
            paper.AddComponentParameter(46, "Variant", Variant.Outlined);
            paper.AddAttribute(47, "ChildContent", (RenderFragment)(alert => alert.AddContent(48, Loc["ProxyAutoManagedHint"])));
            paper.CloseComponent();

            // When there is at least one route, the table is added and the lambda returns early.
            // The alert below is therefore rendered only when _routes is empty.
            if (_routes.Any())
            {
                paper.OpenComponent<MudTable<ProxyRouteInfo>>(49);
                paper.AddComponentParameter(50, "Items", (IEnumerable<ProxyRouteInfo>)_routes);
                paper.AddComponentParameter(51, "Hover", true);
                paper.AddComponentParameter(52, "Elevation", 0);
                paper.AddAttribute(53, "HeaderContent", (RenderFragment)(header =>
                {
                    header.OpenComponent<MudTh>(54);
                    header.AddAttribute(55, "ChildContent", (RenderFragment)(th => th.AddContent(56, "Host")));
                    header.CloseComponent();
                    header.AddMarkupContent(57, "\n                        ");
                    header.OpenComponent<MudTh>(58);
                    header.AddAttribute(59, "ChildContent", (RenderFragment)(th => th.AddContent(60, "Destination")));
                    header.CloseComponent();
                    header.AddMarkupContent(61, "\n                        ");
                    header.OpenComponent<MudTh>(62);
                    header.AddAttribute(63, "ChildContent", (RenderFragment)(th => th.AddContent(64, "Type")));
                    header.CloseComponent();
                }));
                // MudTable calls RenderRouteRow once for each item in Items, passing that route.
                // The row cells must keep the same Host, Destination, Type order as the header
                // cells.
                paper.AddAttribute(65, "RowTemplate", (RenderFragment<ProxyRouteInfo>)RenderRouteRow);
                paper.CloseComponent();
                return;
            }

            paper.OpenComponent<MudAlert>(96);
            paper.AddComponentParameter(97, "Severity", Severity.Info);
            paper.AddAttribute(98, "ChildContent", (RenderFragment)(alert => alert.AddContent(99, "No proxy routes configured.")));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns a fragment that closes over route, so each row renders its own route's values when
    /// MudTable invokes it. Reusing the same sequence numbers for every row is normal, just as for
    /// repeated content in a loop.
    /// </summary>
    private RenderFragment RenderRouteRow(ProxyRouteInfo route) => row =>
    {
        row.OpenComponent<MudTd>(66);
        // DataLabel supplies the caption MudTable shows beside a cell when it stacks cells on
        // narrow screens.
        row.AddComponentParameter(67, "DataLabel", "Host");
        row.AddAttribute(68, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudChip<string>>(69);
            cell.AddComponentParameter(70, "Color", (Color?)Color.Primary);
            cell.AddComponentParameter(71, "Size", (Size?)Size.Small);
            cell.AddAttribute(72, "ChildContent", (RenderFragment)(chip => chip.AddContent(73, route.Host)));
            cell.CloseComponent();
        }));
        row.CloseComponent();
        row.AddMarkupContent(74, "\n                        ");

        row.OpenComponent<MudTd>(75);
        row.AddComponentParameter(76, "DataLabel", "Destination");
        row.AddAttribute(77, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudText>(78);
            cell.AddComponentParameter(79, "Typo", Typo.body2);
            cell.AddAttribute(80, "ChildContent", (RenderFragment)(text => text.AddContent(81, route.Destination)));
            cell.CloseComponent();
        }));
        row.CloseComponent();
        row.AddMarkupContent(82, "\n                        ");

        row.OpenComponent<MudTd>(83);
        row.AddComponentParameter(84, "DataLabel", "Type");
        row.AddAttribute(85, "ChildContent", (RenderFragment)(cell =>
        {
            // Platform routes get an Info chip, and the lambda returns early. Every other route,
            // meaning any id without the platform prefix, gets a Secondary chip and the app label.
            if (IsPlatformRoute(route.RouteId))
            {
                cell.OpenComponent<MudChip<string>>(86);
                cell.AddComponentParameter(87, "Color", (Color?)Color.Info);
                cell.AddComponentParameter(88, "Size", (Size?)Size.Small);
                cell.AddAttribute(89, "ChildContent", (RenderFragment)(chip => chip.AddContent(90, Loc["ProxyRouteTypePlatform"])));
                cell.CloseComponent();
                return;
            }

            cell.OpenComponent<MudChip<string>>(91);
            cell.AddComponentParameter(92, "Color", (Color?)Color.Secondary);
            cell.AddComponentParameter(93, "Size", (Size?)Size.Small);
            cell.AddAttribute(94, "ChildContent", (RenderFragment)(chip => chip.AddContent(95, Loc["ProxyRouteTypeApp"])));
            cell.CloseComponent();
        }));
        row.CloseComponent();
    };

    /// <summary>
    /// Static explanatory panel. Its content depends only on localized strings and the icon
    /// constants, never on _routes, so Refresh leaves it unchanged.
    /// </summary>
    private void RenderPlatformRoutesPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(105);
        builder.AddComponentParameter(106, "Class", "pa-4");
        builder.AddComponentParameter(107, "Elevation", 2);
        builder.AddAttribute(108, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(109);
            paper.AddComponentParameter(110, "Typo", Typo.h5);
            paper.AddComponentParameter(111, "Class", "mb-3");
            paper.AddAttribute(112, "ChildContent", (RenderFragment)(text => text.AddContent(113, Loc["ProxyPlatformRoutesTitle"])));
            paper.CloseComponent();
            paper.AddMarkupContent(114, "\n            ");

            paper.OpenComponent<MudText>(115);
            paper.AddComponentParameter(116, "Typo", Typo.body2);
            paper.AddComponentParameter(117, "Color", Color.Default);
            paper.AddComponentParameter(118, "Class", "mb-2");
            paper.AddAttribute(119, "ChildContent", (RenderFragment)(text => text.AddContent(120, Loc["ProxyPlatformRoutesHelp"])));
            paper.CloseComponent();
            paper.AddMarkupContent(121, "\n            ");

            paper.OpenComponent<MudList<string>>(122);
            paper.AddComponentParameter(123, "Clickable", "false");
            paper.AddAttribute(124, "ChildContent", (RenderFragment)(list =>
            {
                list.OpenComponent<MudListItem<string>>(125);
                list.AddComponentParameter(126, "Icon", AdminRouteIcon);
                list.AddAttribute(127, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudText>(128);
                    item.AddComponentParameter(129, "Typo", Typo.body2);
                    item.AddAttribute(130, "ChildContent", (RenderFragment)(text =>
                    {
                        // "{domain}" is a plain literal, not interpolation, so the page shows the
                        // placeholder text itself rather than a real domain. Because the string is
                        // added as markup, its characters are inserted as HTML.
                        text.AddMarkupContent(131, "admin.{domain} → ");
                        text.AddContent(132, Loc["ProxyRouteAdmin"]);
                    }));
                    item.CloseComponent();
                }));
                list.CloseComponent();
                list.AddMarkupContent(133, "\n                ");

                list.OpenComponent<MudListItem<string>>(134);
                list.AddComponentParameter(135, "Icon", SsoRouteIcon);
                list.AddAttribute(136, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudText>(137);
                    item.AddComponentParameter(138, "Typo", Typo.body2);
                    item.AddAttribute(139, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddMarkupContent(140, "sso.{domain} → ");
                        text.AddContent(141, Loc["ProxyRouteSso"]);
                    }));
                    item.CloseComponent();
                }));
                list.CloseComponent();
                list.AddMarkupContent(142, "\n                ");

                list.OpenComponent<MudListItem<string>>(143);
                list.AddComponentParameter(144, "Icon", AppsRouteIcon);
                list.AddAttribute(145, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudText>(146);
                    item.AddComponentParameter(147, "Typo", Typo.body2);
                    item.AddAttribute(148, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddMarkupContent(149, "apps.{domain} → ");
                        text.AddContent(150, Loc["ProxyRouteApps"]);
                    }));
                    item.CloseComponent();
                }));
                list.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs once per component instance before the first render, so that render already has the
    /// route list. The load is synchronous, so a slow GetRoutes delays the first render.
    /// </summary>
    protected override void OnInitialized()
    {
        LoadRoutes();
    }

    /// <summary>
    /// Shared by initialization and the Refresh button. It only swaps the field; the re-render
    /// comes from the caller, either the first render or the event callback's automatic re-render.
    /// </summary>
    private void LoadRoutes()
    {
        _routes = ProxyConfig.GetRoutes();
    }

    /// <summary>
    /// A route counts as a platform route when its id starts with route-melnevex- in any letter case.
    /// For example, ROUTE-MELNEVEX-sso matches, while route-app-blog, or an id containing the prefix
    /// later in the string, does not.
    /// </summary>
    private static bool IsPlatformRoute(string routeId)
    {
        return routeId.StartsWith("route-melnevex-", StringComparison.OrdinalIgnoreCase);
    }
}
