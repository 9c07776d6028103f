/*
 * Builds a read-only admin page in code, using a hand-written BuildRenderTree in place of Razor
 * markup. The page shows the OpenID Connect scopes an app can request, an example authorize
 * request and two explanatory notes. OnInitialized runs once before the first render and fills the
 * two fields the render reads: the example URL string and the list of scope rows. BuildRenderTree
 * then lays out a header, an info alert, a table bound to those rows, a panel holding the example
 * URL and a panel on department data. No handler changes state afterwards, so later renders repeat
 * the same layout, with header and note texts looked up through Loc again on each render.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using MudBlazor;

namespace BradeTro.Web.Pages.Identity.SsoReference;

/// <summary>
/// The page is routed at /admin/sso/scopes and carries the AdminOnly authorization policy, so who
/// can open it depends on the requirements that policy names.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/sso/scopes")]
public class ScopesReference : ComponentBase
{
    [Inject] private ILogger<ScopesReference> Logger { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    /// <summary>
    /// Loc is indexed by resource key, and its results are used as plain strings, both as render
    /// content and as record constructor arguments in OnInitialized.
    /// </summary>
    [Inject] private ILocalizationService Loc { get; set; } = default!;

    /// <summary>
    /// Starts as an empty list so the table and the count chip can render without a null check;
    /// OnInitialized replaces it with the seven scope rows before the first render.
    /// </summary>
    private List<ScopeReferenceRow> _scopes = [];
    /// <summary>
    /// Empty until OnInitialized sets it; it is then shown verbatim inside a code element in the
    /// request panel.
    /// </summary>
    private string _exampleAuthorizeUrl = "";

    /// <summary>
    /// Every frame gets a fixed sequence number that identifies its source position for the
    /// renderer's diff, numbered 0 to 174 in one running series across the nested lambdas. When
    /// adding or moving frames, give each a new constant that keeps the order increasing within its
    /// builder, rather than reusing or computing one, or the diff may match frames from different
    /// positions and patch the wrong element.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the document title; its child content joins the localized title and a
        // fixed suffix as two text frames.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Loc["SsoScopesReferenceTitle"]);
            title.AddContent(3, " - MelneVex");
        }));
        builder.CloseComponent();
        // This and the other whitespace markup frames only mirror template formatting and add no
        // visible content.
        builder.AddMarkupContent(4, "\n\n");

        // The window-page div wraps all four sections and is closed by the final CloseElement;
        // every Open call below is paired with a Close in the same builder, and a missing one
        // would leave the render tree unbalanced.
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "window-page");

        // Page header
        builder.OpenComponent<MudStack>(7);
        // Component parameters go through AddComponentParameter, while RenderFragment content such
        // as ChildContent goes through AddAttribute; both are matched by name string, so renaming
        // a parameter on the component is not caught at compile time.
        builder.AddComponentParameter(8, "Row", true);
        builder.AddComponentParameter(9, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(10, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddComponentParameter(11, "Class", "mb-4");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudStack>(13);
            header.AddComponentParameter(14, "Spacing", 0);
            header.AddAttribute(15, "ChildContent", (RenderFragment)(headerStack =>
            {
                headerStack.OpenComponent<MudText>(16);
                headerStack.AddComponentParameter(17, "Typo", Typo.overline);
                headerStack.AddComponentParameter(18, "Color", Color.Default);
                // The breadcrumb line is three text frames: the localized home label, a literal
                // separator and the localized section label.
                headerStack.AddAttribute(19, "ChildContent", (RenderFragment)(crumbs =>
                {
                    crumbs.AddContent(20, Loc["Home"]);
                    crumbs.AddContent(21, " / ");
                    crumbs.AddContent(22, Loc["NavSSOIdentity"]);
                }));
                headerStack.CloseComponent();
                headerStack.AddMarkupContent(23, "\n            ");

                headerStack.OpenComponent<MudStack>(24);
                headerStack.AddComponentParameter(25, "Row", true);
                headerStack.AddComponentParameter(26, "AlignItems", (AlignItems?)AlignItems.Center);
                headerStack.AddComponentParameter(27, "Spacing", 2);
                headerStack.AddAttribute(28, "ChildContent", (RenderFragment)(titleRow =>
                {
                    titleRow.OpenComponent<MudIcon>(29);
                    // MudIcon takes raw SVG markup as its Icon value here rather than a named icon
                    // constant; the other three icons on this page are passed the same way.
                    titleRow.AddComponentParameter(30, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M21,10h-8.35C11.83,7.67,9.61,6,7,6c-3.31,0-6,2.69-6,6s2.69,6,6,6c2.61,0,4.83-1.67,5.65-4H13l2,2l2-2l2,2l4-4.04L21,10z M7,15c-1.65,0-3-1.35-3-3c0-1.65,1.35-3,3-3s3,1.35,3,3C10,13.65,8.65,15,7,15z\"/></g>");
                    titleRow.AddComponentParameter(31, "Color", Color.Warning);
                    titleRow.CloseComponent();
                    titleRow.AddMarkupContent(32, "\n                ");
                    titleRow.OpenComponent<MudText>(33);
                    titleRow.AddComponentParameter(34, "Typo", Typo.h4);
                    titleRow.AddAttribute(35, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(36, Loc["SsoScopesReferenceTitle"]);
                    }));
                    titleRow.CloseComponent();
                }));
                headerStack.CloseComponent();
                headerStack.AddMarkupContent(37, "\n            ");

                headerStack.OpenComponent<MudText>(38);
                headerStack.AddComponentParameter(39, "Typo", Typo.body2);
                headerStack.AddComponentParameter(40, "Color", Color.Default);
                headerStack.AddAttribute(41, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(42, Loc["SsoScopesReferenceSubtitle"]);
                }));
                headerStack.CloseComponent();
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(43, "\n\n    ");

        // Introduction
        builder.OpenComponent<MudAlert>(44);
        builder.AddComponentParameter(45, "Severity", Severity.Info);
        builder.AddComponentParameter(46, "Class", "mb-4");
        builder.AddComponentParameter(47, "Dense", true);
        builder.AddAttribute(48, "ChildContent", (RenderFragment)(alert =>
        {
            // Like all localized text on this page, the intro is added with AddContent, so it is
            // HTML-encoded and any markup inside a resource string shows as literal characters.
            alert.AddContent(49, Loc["SsoScopesReferenceIntro"]);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(50, "\n\n    ");

        // Scope table
        builder.OpenComponent<MudPaper>(51);
        builder.AddComponentParameter(52, "Elevation", 2);
        builder.AddComponentParameter(53, "Class", "mb-4");
        builder.AddAttribute(54, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudToolBar>(55);
            paper.AddComponentParameter(56, "Dense", true);
            paper.AddComponentParameter(57, "DisableGutters", "true");
            paper.AddComponentParameter(58, "Class", "px-4");
            paper.AddAttribute(59, "ChildContent", (RenderFragment)(toolbar =>
            {
                toolbar.OpenComponent<MudIcon>(60);
                toolbar.AddComponentParameter(61, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18 8h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zm3.1-9H8.9V6c0-1.71 1.39-3.1 3.1-3.1 1.71 0 3.1 1.39 3.1 3.1v2z\"/>");
                toolbar.AddComponentParameter(62, "Class", "mr-2");
                toolbar.CloseComponent();
                toolbar.AddMarkupContent(63, "\n            ");
                toolbar.OpenComponent<MudText>(64);
                toolbar.AddComponentParameter(65, "Typo", Typo.subtitle1);
                toolbar.AddAttribute(66, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(67, Loc["SsoScopesListTitle"]);
                }));
                toolbar.CloseComponent();
                toolbar.AddMarkupContent(68, "\n            ");
                toolbar.OpenComponent<MudSpacer>(69);
                toolbar.CloseComponent();
                toolbar.AddMarkupContent(70, "\n            ");
                toolbar.OpenComponent<MudChip<string>>(71);
                toolbar.AddComponentParameter(72, "Color", (Color?)Color.Default);
                toolbar.AddComponentParameter(73, "Size", (Size?)Size.Small);
                toolbar.AddAttribute(74, "ChildContent", (RenderFragment)(chip =>
                {
                    // Shows the number of rows, which is 7 once OnInitialized has run; because the
                    // count is read from _scopes at render time, it always matches what the table
                    // receives.
                    chip.AddContent(75, _scopes.Count);
                }));
                toolbar.CloseComponent();
            }));
            paper.CloseComponent();
            paper.AddMarkupContent(76, "\n        ");
            paper.OpenComponent<MudDivider>(77);
            paper.CloseComponent();
            paper.AddMarkupContent(78, "\n        ");

            // The table binds directly to _scopes in list order; no sorting, filtering or paging
            // parameters are set, so rows appear exactly as OnInitialized arranged them.
            paper.OpenComponent<MudTable<ScopeReferenceRow>>(79);
            paper.AddComponentParameter(80, "Items", (IEnumerable<ScopeReferenceRow>)_scopes);
            paper.AddComponentParameter(81, "Dense", true);
            paper.AddComponentParameter(82, "Hover", true);
            paper.AddComponentParameter(83, "Elevation", 0);
            // HeaderContent defines three column headings whose order must match the three MudTd
            // cells in RowTemplate, or headings would sit over the wrong data.
            paper.AddAttribute(84, "HeaderContent", (RenderFragment)(head =>
            {
                head.OpenComponent<MudTh>(85);
                head.AddAttribute(86, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.AddContent(87, Loc["ScopeName"]);
                }));
                head.CloseComponent();
                head.AddMarkupContent(88, "\n                ");
                head.OpenComponent<MudTh>(89);
                head.AddAttribute(90, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.AddContent(91, Loc["SsoScopesWhatAppGets"]);
                }));
                head.CloseComponent();
                head.AddMarkupContent(92, "\n                ");
                head.OpenComponent<MudTh>(93);
                head.AddAttribute(94, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.AddContent(95, Loc["SsoScopesTypicalUse"]);
                }));
                head.CloseComponent();
            }));
            // RowTemplate is invoked once per item with that row as context and returns the
            // fragment for its cells; for the first row this yields openid in a code element,
            // followed by its two localized texts.
            paper.AddAttribute(96, "RowTemplate", (RenderFragment<ScopeReferenceRow>)(context => row =>
            {
                row.OpenComponent<MudTd>(97);
                row.AddAttribute(98, "ChildContent", (RenderFragment)(cell =>
                {
                    // Only the scope name is wrapped in a code element, marking it as the literal
                    // value an app puts in its request, while the other two cells hold prose.
                    cell.OpenElement(99, "code");
                    cell.AddContent(100, context.Name);
                    cell.CloseElement();
                }));
                row.CloseComponent();
                row.AddMarkupContent(101, "\n                ");
                row.OpenComponent<MudTd>(102);
                row.AddAttribute(103, "ChildContent", (RenderFragment)(cell =>
                {
                    // Provides and TypicalUse were resolved through Loc in OnInitialized, so these
                    // cells show the text as it was at initialization rather than looking it up
                    // again per render.
                    cell.AddContent(104, context.Provides);
                }));
                row.CloseComponent();
                row.AddMarkupContent(105, "\n                ");
                row.OpenComponent<MudTd>(106);
                row.AddAttribute(107, "ChildContent", (RenderFragment)(cell =>
                {
                    cell.AddContent(108, context.TypicalUse);
                }));
                row.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(109, "\n\n    ");

        // How apps request scopes
        builder.OpenComponent<MudPaper>(110);
        builder.AddComponentParameter(111, "Elevation", 2);
        builder.AddComponentParameter(112, "Class", "mb-4 pa-4");
        builder.AddAttribute(113, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(114);
            paper.AddComponentParameter(115, "Row", true);
            paper.AddComponentParameter(116, "AlignItems", (AlignItems?)AlignItems.Center);
            paper.AddComponentParameter(117, "Spacing", 1);
            paper.AddComponentParameter(118, "Class", "mb-2");
            paper.AddAttribute(119, "ChildContent", (RenderFragment)(titleRow =>
            {
                titleRow.OpenComponent<MudIcon>(120);
                titleRow.AddComponentParameter(121, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z\"/>");
                titleRow.AddComponentParameter(122, "Color", Color.Primary);
                titleRow.CloseComponent();
                titleRow.AddMarkupContent(123, "\n            ");
                titleRow.OpenComponent<MudText>(124);
                titleRow.AddComponentParameter(125, "Typo", Typo.subtitle1);
                titleRow.AddAttribute(126, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(127, Loc["SsoScopesHowAppsAsk"]);
                }));
                titleRow.CloseComponent();
            }));
            paper.CloseComponent();
            paper.AddMarkupContent(128, "\n        ");

            paper.OpenComponent<MudText>(129);
            paper.AddComponentParameter(130, "Typo", Typo.body2);
            paper.AddComponentParameter(131, "Color", Color.Default);
            paper.AddComponentParameter(132, "Class", "mb-2");
            paper.AddAttribute(133, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(134, Loc["SsoScopesHowAppsAskDesc"]);
            }));
            paper.CloseComponent();
            paper.AddMarkupContent(135, "\n        ");

            // An outlined inner paper with the theme background color sets the example request
            // apart from the surrounding description text.
            paper.OpenComponent<MudPaper>(136);
            paper.AddComponentParameter(137, "Class", "pa-3");
            paper.AddComponentParameter(138, "Outlined", true);
            paper.AddComponentParameter(139, "Style", "background: var(--mud-palette-background);");
            paper.AddAttribute(140, "ChildContent", (RenderFragment)(example =>
            {
                example.OpenElement(141, "code");
                // The URL's angle-bracket placeholders are text content, so they are HTML-encoded
                // and displayed as typed instead of being parsed as tags.
                example.AddContent(142, _exampleAuthorizeUrl);
                example.CloseElement();
            }));
            paper.CloseComponent();
            paper.AddMarkupContent(143, "\n        ");

            // Rendered as a caption with a top margin, so it reads as a footnote to the example
            // above it.
            paper.OpenComponent<MudText>(144);
            paper.AddComponentParameter(145, "Typo", Typo.caption);
            paper.AddComponentParameter(146, "Color", Color.Default);
            paper.AddComponentParameter(147, "Class", "mt-2");
            paper.AddAttribute(148, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(149, Loc["SsoScopesAutoConfigured"]);
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(150, "\n\n    ");

        // Departments
        builder.OpenComponent<MudPaper>(151);
        // Unlike the three sections before it, this one has no bottom margin class, since it is
        // the last child of the window-page div.
        builder.AddComponentParameter(152, "Elevation", 2);
        builder.AddComponentParameter(153, "Class", "pa-4");
        builder.AddAttribute(154, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(155);
            paper.AddComponentParameter(156, "Row", true);
            paper.AddComponentParameter(157, "AlignItems", (AlignItems?)AlignItems.Center);
            paper.AddComponentParameter(158, "Spacing", 1);
            paper.AddComponentParameter(159, "Class", "mb-2");
            paper.AddAttribute(160, "ChildContent", (RenderFragment)(titleRow =>
            {
                titleRow.OpenComponent<MudIcon>(161);
                titleRow.AddComponentParameter(162, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 21c0 .5.4 1 1 1h4c.6 0 1-.5 1-1v-1H9v1zm3-19C8.1 2 5 5.1 5 9c0 2.4 1.2 4.5 3 5.7V17c0 .5.4 1 1 1h6c.6 0 1-.5 1-1v-2.3c1.8-1.3 3-3.4 3-5.7 0-3.9-3.1-7-7-7z\"/>");
                titleRow.AddComponentParameter(163, "Color", Color.Warning);
                titleRow.CloseComponent();
                titleRow.AddMarkupContent(164, "\n            ");
                titleRow.OpenComponent<MudText>(165);
                titleRow.AddComponentParameter(166, "Typo", Typo.subtitle1);
                titleRow.AddAttribute(167, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(168, Loc["SsoScopesDepartmentsTitle"]);
                }));
                titleRow.CloseComponent();
            }));
            paper.CloseComponent();
            paper.AddMarkupContent(169, "\n        ");

            paper.OpenComponent<MudText>(170);
            paper.AddComponentParameter(171, "Typo", Typo.body2);
            paper.AddComponentParameter(172, "Color", Color.Default);
            paper.AddAttribute(173, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(174, Loc["SsoScopesDepartmentsDesc"]);
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();

        // Closes the window-page div; it must stay the final call so that all four sections remain
        // inside that container.
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once before the first render, so both fields are filled by the time BuildRenderTree
    /// first reads them.
    /// </summary>
    protected override void OnInitialized()
    {
        // The example is an OAuth 2.0 authorization code request: response_type=code, placeholder
        // client and redirect values, and a scope list joined by %20, the URL-encoded space that
        // separates scope names. The scope parameter decodes to openid profile email roles
        // department groups, which is six names; offline_access appears in the table but is not
        // part of this example.
        _exampleAuthorizeUrl = "https://<your-sso-host>" + "/connect/authorize"
            + "?response_type=code&client_id=<app-client-id>"
            + "&redirect_uri=<app-callback>"
            + "&scope=openid%20profile%20email%20roles%20department%20groups";

        // Each row pairs a literal scope name with two localized strings looked up by resource
        // key; the order of this list is the order the table shows.
        _scopes =
        [
            new("openid", Loc["SsoScopeOpenidProvides"], Loc["SsoScopeOpenidUse"]),
            new("profile", Loc["SsoScopeProfileProvides"], Loc["SsoScopeProfileUse"]),
            new("email", Loc["SsoScopeEmailProvides"], Loc["SsoScopeEmailUse"]),
            new("roles", Loc["SsoScopeRolesProvides"], Loc["SsoScopeRolesUse"]),
            new("department", Loc["SsoScopeDepartmentProvides"], Loc["SsoScopeDepartmentUse"]),
            new("groups", Loc["SsoScopeGroupsProvides"], Loc["SsoScopeGroupsUse"]),
            new("offline_access", Loc["SsoScopeOfflineProvides"], Loc["SsoScopeOfflineUse"]),
        ];
    }

    /// <summary>
    /// Positional record whose three properties feed the table's three cells in order; as a private
    /// nested type, it is used only by this page.
    /// </summary>
    private sealed record ScopeReferenceRow(string Name, string Provides, string TypicalUse);
}
