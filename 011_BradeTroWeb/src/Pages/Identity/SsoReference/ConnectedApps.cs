/*
 * Renders the admin list of single sign-on client apps and loads the rows it shows. On
 * initialization, LoadAsync runs through the injected error handler. It takes every client and its
 * status from the app instance repository, and looks each client id up in OpenIddict to read that
 * client's scope permissions. It builds one ConnectedAppRow per entry into the shared _apps field.
 * BuildRenderTree reads only _apps and chooses between a spinner while it is null, an empty state
 * when it holds no rows, and a table otherwise. The render tree is written by hand with
 * RenderTreeBuilder, so every sequence number is a fixed literal tied to its position in the code.
 */
using MelneVex.Platform.Services.Domain;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using OpenIddict.Abstractions;

namespace BradeTro.Web.Pages.Identity.SsoReference;

/// <summary>
/// The page answers on this route only for users who satisfy the ClientsManage authorization
/// policy; the policy's requirements are set up outside this class.
/// </summary>
[Route("/admin/sso/connected-apps")]
[Authorize(Policy = "ClientsManage")]
public class ConnectedApps : ComponentBase
{
    /// <summary>
    /// SVG path markup passed as the Icon or StartIcon parameter of MudBlazor components. Each
    /// constant is reused wherever that icon appears, so changing one changes every place it is
    /// drawn.
    /// </summary>
    private const string AppsIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M4 8h4V4H4v4zm6 12h4v-4h-4v4zm-6 0h4v-4H4v4zm0-6h4v-4H4v4zm6 0h4v-4h-4v4zm6-10v4h4V4h-4zm-6 4h4V4h-4v4zm6 6h4v-4h-4v4zm0 6h4v-4h-4v4z\"/>";
    private const string AddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";
    private const string EditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
    private const string LightbulbIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 21c0 .5.4 1 1 1h4c.6 0 1-.5 1-1v-1H9v1zm3-19C8.1 2 5 5.1 5 9c0 2.4 1.2 4.5 3 5.7V17c0 .5.4 1 1 1h6c.6 0 1-.5 1-1v-2.3c1.8-1.3 3-3.4 3-5.7 0-3.9-3.1-7-7-7z\"/>";

    /// <summary>
    /// The framework injects these before OnInitializedAsync runs. The null! initializer only
    /// quiets nullable warnings, so none of them can be used from a constructor.
    /// </summary>
    [Inject] private IOpenIddictApplicationManager ApplicationManager { get; set; } = null!;
    /// <summary>
    /// Source of the client list and of every row field except the scopes, which come from the
    /// OpenIddict application manager above.
    /// </summary>
    [Inject] private IAppInstanceRepository AppInstances { get; set; } = null!;
    [Inject] private ILogger<ConnectedApps> Logger { get; set; } = null!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = null!;
    [Inject] private ILocalizationService Loc { get; set; } = null!;

    /// <summary>
    /// Null means the rows are still loading, and the render code shows a spinner for it. LoadAsync
    /// fills a local list first and then assigns a sorted copy of it here, so any
    /// non-null value is the one the table binds to.
    /// </summary>
    private List<ConnectedAppRow>? _apps;

    /// <summary>
    /// One table row, built from a repository entry's fields plus scope names with their permission
    /// prefix removed. LoadAsync always passes a list for Scopes, so it is empty rather than null
    /// when nothing was found.
    /// </summary>
    private sealed record ConnectedAppRow(
        string ClientId,
        string? DisplayName,
        string? FullDomain,
        bool IsDeployed,
        bool IsSelfAuth,
        IReadOnlyList<string> Scopes);

    /// <summary>
    /// Builds the whole page from _apps on every render; it starts no loads and changes no state.
    /// The diff matches frames by sequence number, so each number must stay unique per code
    /// position. A loop body, such as the scope chips, reuses one number on every pass because it
    /// is the same position. When adding frames, give them unused numbers rather than shifting
    /// existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sets the browser tab title to the localized page title followed by a fixed " - MelneVex"
        // suffix.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Loc["ConnectedAppsTitle"]);
            title.AddContent(3, " - MelneVex");
        }));
        builder.CloseComponent();
        // Whitespace-only markup frames like this keep the spacing that inline elements would have
        // in written markup; they carry no content.
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "window-page");

        // Page header
        builder.OpenComponent<MudStack>(7);
        // The header is one row: the breadcrumb and title block on the left and the manual-connect
        // button on the right, pushed apart by SpaceBetween and centred vertically.
        builder.AddComponentParameter(8, "Row", true);
        builder.AddComponentParameter(9, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(10, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddComponentParameter(11, "Class", "mb-4");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudStack>(13);
            header.AddComponentParameter(14, "Spacing", 0);
            header.AddAttribute(15, "ChildContent", (RenderFragment)(titles =>
            {
                titles.OpenComponent<MudText>(16);
                titles.AddComponentParameter(17, "Typo", Typo.overline);
                titles.AddComponentParameter(18, "Color", Color.Default);
                // The breadcrumb is plain text, Home and the SSO identity label joined by a slash,
                // with no links.
                titles.AddAttribute(19, "ChildContent", (RenderFragment)(crumbs =>
                {
                    crumbs.AddContent(20, Loc["Home"]);
                    crumbs.AddContent(21, " / ");
                    crumbs.AddContent(22, Loc["NavSSOIdentity"]);
                }));
                titles.CloseComponent();
                titles.AddMarkupContent(23, "\n            ");

                titles.OpenComponent<MudStack>(24);
                titles.AddComponentParameter(25, "Row", true);
                titles.AddComponentParameter(26, "AlignItems", (AlignItems?)AlignItems.Center);
                titles.AddComponentParameter(27, "Spacing", 2);
                titles.AddAttribute(28, "ChildContent", (RenderFragment)(heading =>
                {
                    heading.OpenComponent<MudIcon>(29);
                    heading.AddComponentParameter(30, "Icon", AppsIcon);
                    heading.AddComponentParameter(31, "Color", Color.Primary);
                    heading.CloseComponent();
                    heading.AddMarkupContent(32, "\n                ");
                    heading.OpenComponent<MudText>(33);
                    heading.AddComponentParameter(34, "Typo", Typo.h4);
                    heading.AddAttribute(35, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(36, Loc["ConnectedAppsTitle"]);
                    }));
                    heading.CloseComponent();
                }));
                titles.CloseComponent();
                titles.AddMarkupContent(37, "\n            ");

                titles.OpenComponent<MudText>(38);
                titles.AddComponentParameter(39, "Typo", Typo.body2);
                titles.AddComponentParameter(40, "Color", Color.Default);
                titles.AddAttribute(41, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(42, Loc["ConnectedAppsSubtitle"]);
                }));
                titles.CloseComponent();
            }));
            header.CloseComponent();
            header.AddMarkupContent(43, "\n        ");

            // This links to the same create route as the empty-state button further down, so both
            // should change together.
            header.OpenComponent<MudButton>(44);
            header.AddComponentParameter(45, "Variant", Variant.Filled);
            header.AddComponentParameter(46, "Color", Color.Primary);
            header.AddComponentParameter(47, "Href", "/task-center/add-client");
            header.AddComponentParameter(48, "StartIcon", AddIcon);
            header.AddAttribute(49, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(50, Loc["ConnectAppManually"]);
            }));
            header.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(51, "\n\n    ");

        // Intro
        builder.OpenComponent<MudAlert>(52);
        // A dense info alert showing one localized introduction string above the list.
        builder.AddComponentParameter(53, "Severity", Severity.Info);
        builder.AddComponentParameter(54, "Class", "mb-4");
        builder.AddComponentParameter(55, "Dense", true);
        builder.AddAttribute(56, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(57, Loc["ConnectedAppsIntro"]);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(58, "\n\n    ");

        // App list
        builder.OpenComponent<MudPaper>(59);
        builder.AddComponentParameter(60, "Elevation", 2);
        builder.AddAttribute(61, "ChildContent", (RenderFragment)(paper =>
        {
            // The toolbar sits above the list: an icon and a title on the left, and the spacer
            // pushes the count chip to the right edge.
            paper.OpenComponent<MudToolBar>(62);
            paper.AddComponentParameter(63, "Dense", true);
            paper.AddComponentParameter(64, "DisableGutters", "true");
            paper.AddComponentParameter(65, "Class", "px-4");
            paper.AddAttribute(66, "ChildContent", (RenderFragment)(toolbar =>
            {
                toolbar.OpenComponent<MudIcon>(67);
                toolbar.AddComponentParameter(68, "Icon", AppsIcon);
                toolbar.AddComponentParameter(69, "Class", "mr-2");
                toolbar.CloseComponent();
                toolbar.AddMarkupContent(70, "\n            ");
                toolbar.OpenComponent<MudText>(71);
                toolbar.AddComponentParameter(72, "Typo", Typo.subtitle1);
                toolbar.AddAttribute(73, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(74, Loc["ConnectedAppsListTitle"]);
                }));
                toolbar.CloseComponent();
                toolbar.AddMarkupContent(75, "\n            ");
                toolbar.OpenComponent<MudSpacer>(76);
                toolbar.CloseComponent();

                // The count chip is drawn only after a load has produced a list. While loading
                // there is no chip, and an empty result shows a count of 0.
                if (_apps != null)
                {
                    toolbar.OpenComponent<MudChip<string>>(77);
                    toolbar.AddComponentParameter(78, "Color", (Color?)Color.Default);
                    toolbar.AddComponentParameter(79, "Size", (Size?)Size.Small);
                    toolbar.AddAttribute(80, "ChildContent", (RenderFragment)(chip =>
                    {
                        chip.AddContent(81, _apps.Count);
                        chip.AddContent(82, " ");
                        chip.AddContent(83, Loc["Apps"]);
                    }));
                    toolbar.CloseComponent();
                }
            }));
            paper.CloseComponent();
            paper.AddMarkupContent(84, "\n        ");
            paper.OpenComponent<MudDivider>(85);
            paper.CloseComponent();
            paper.AddMarkupContent(86, "\n        ");

            paper.OpenElement(87, "div");
            paper.AddAttribute(88, "class", "pa-4");
            // Three mutually exclusive states follow: null gives a centred spinner, an empty list
            // gives an icon with a message and a create button, and any rows give the table.
            if (_apps == null)
            {
                paper.OpenElement(89, "div");
                paper.AddAttribute(90, "style", "display: flex; justify-content: center; padding: 40px;");
                paper.OpenComponent<MudProgressCircular>(91);
                paper.AddComponentParameter(92, "Indeterminate", true);
                paper.CloseComponent();
                paper.CloseElement();
            }
            else if (!_apps.Any())
            {
                // The empty state repeats the header's manual-connect action, so an admin with no
                // apps still has an obvious next step.
                paper.OpenElement(93, "div");
                paper.AddAttribute(94, "style", "text-align: center; padding: 40px 0;");
                paper.OpenComponent<MudIcon>(95);
                paper.AddComponentParameter(96, "Icon", AppsIcon);
                paper.AddComponentParameter(97, "Size", Size.Large);
                paper.AddComponentParameter(98, "Color", Color.Default);
                paper.CloseComponent();
                paper.AddMarkupContent(99, "\n                    ");
                paper.OpenComponent<MudText>(100);
                paper.AddComponentParameter(101, "Typo", Typo.body1);
                paper.AddComponentParameter(102, "Color", Color.Default);
                paper.AddComponentParameter(103, "Class", "mt-3 mb-4");
                paper.AddAttribute(104, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(105, Loc["NoConnectedApps"]);
                }));
                paper.CloseComponent();
                paper.AddMarkupContent(106, "\n                    ");
                paper.OpenComponent<MudButton>(107);
                paper.AddComponentParameter(108, "Variant", Variant.Outlined);
                paper.AddComponentParameter(109, "Color", Color.Primary);
                paper.AddComponentParameter(110, "Href", "/task-center/add-client");
                paper.AddComponentParameter(111, "StartIcon", AddIcon);
                paper.AddAttribute(112, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(113, Loc["ConnectAppManually"]);
                }));
                paper.CloseComponent();
                paper.CloseElement();
            }
            else
            {
                // The table shows the rows in _apps order, which is the order LoadAsync sorted
                // them into; the table itself is given no sort.
                paper.OpenComponent<MudTable<ConnectedAppRow>>(114);
                paper.AddComponentParameter(115, "Items", (IEnumerable<ConnectedAppRow>)_apps);
                paper.AddComponentParameter(116, "Dense", true);
                paper.AddComponentParameter(117, "Hover", true);
                paper.AddComponentParameter(118, "Elevation", 0);
                // There are five header cells, and RowTemplate must emit its MudTd cells in the
                // same order: app, status, access (the domain), scopes, then actions.
                paper.AddAttribute(119, "HeaderContent", (RenderFragment)(head =>
                {
                    head.OpenComponent<MudTh>(120);
                    head.AddAttribute(121, "ChildContent", (RenderFragment)(text => text.AddContent(122, Loc["App"])));
                    head.CloseComponent();
                    head.AddMarkupContent(123, "\n                        ");
                    head.OpenComponent<MudTh>(124);
                    head.AddAttribute(125, "ChildContent", (RenderFragment)(text => text.AddContent(126, Loc["Status"])));
                    head.CloseComponent();
                    head.AddMarkupContent(127, "\n                        ");
                    head.OpenComponent<MudTh>(128);
                    head.AddAttribute(129, "ChildContent", (RenderFragment)(text => text.AddContent(130, Loc["Access"])));
                    head.CloseComponent();
                    head.AddMarkupContent(131, "\n                        ");
                    head.OpenComponent<MudTh>(132);
                    head.AddAttribute(133, "ChildContent", (RenderFragment)(text => text.AddContent(134, Loc["SsoScopesListTitle"])));
                    head.CloseComponent();
                    head.AddMarkupContent(135, "\n                        ");
                    head.OpenComponent<MudTh>(136);
                    head.AddAttribute(137, "ChildContent", (RenderFragment)(text => text.AddContent(138, Loc["Actions"])));
                    head.CloseComponent();
                }));
                // The row template is called once per ConnectedAppRow. Every nested cell lambda
                // captures that row as context, so each cell reads only its own row's values.
                paper.AddAttribute(139, "RowTemplate", (RenderFragment<ConnectedAppRow>)(context => row =>
                {
                    // Name and client id
                    row.OpenComponent<MudTd>(140);
                    row.AddAttribute(141, "ChildContent", (RenderFragment)(cell =>
                    {
                        cell.OpenComponent<MudText>(142);
                        cell.AddComponentParameter(143, "Typo", Typo.body2);
                        cell.AddComponentParameter(144, "Style", "font-weight:500;");
                        cell.AddAttribute(145, "ChildContent", (RenderFragment)(text =>
                        {
                            // DisplayName can be null. In that case this text renders empty and
                            // the client id line below is the only identification.
                            text.AddContent(146, context.DisplayName);
                        }));
                        cell.CloseComponent();
                        cell.AddMarkupContent(147, "\n                            ");
                        cell.OpenComponent<MudText>(148);
                        cell.AddComponentParameter(149, "Typo", Typo.caption);
                        cell.AddComponentParameter(150, "Color", Color.Secondary);
                        cell.AddAttribute(151, "ChildContent", (RenderFragment)(text =>
                        {
                            text.OpenElement(152, "code");
                            text.AddContent(153, context.ClientId);
                            text.CloseElement();
                        }));
                        cell.CloseComponent();
                    }));
                    row.CloseComponent();
                    row.AddMarkupContent(154, "\n                        ");

                    // Status
                    row.OpenComponent<MudTd>(155);
                    row.AddAttribute(156, "ChildContent", (RenderFragment)(cell =>
                    {
                        // Self-auth takes precedence over deployed. A row with IsSelfAuth true and
                        // IsDeployed true gets only the Info-coloured self-auth chip, because each
                        // branch returns after drawing exactly one chip.
                        if (context.IsSelfAuth)
                        {
                            cell.OpenComponent<MudChip<string>>(157);
                            cell.AddComponentParameter(158, "Size", (Size?)Size.Small);
                            cell.AddComponentParameter(159, "Color", (Color?)Color.Info);
                            cell.AddAttribute(160, "ChildContent", (RenderFragment)(text => text.AddContent(161, Loc["SelfAuth"])));
                            cell.CloseComponent();
                            return;
                        }
                        if (context.IsDeployed)
                        {
                            cell.OpenComponent<MudChip<string>>(162);
                            cell.AddComponentParameter(163, "Size", (Size?)Size.Small);
                            cell.AddComponentParameter(164, "Color", (Color?)Color.Success);
                            cell.AddAttribute(165, "ChildContent", (RenderFragment)(text => text.AddContent(166, Loc["StatusDeployed"])));
                            cell.CloseComponent();
                            return;
                        }
                        // Reached only when neither flag is set, so every row shows exactly one
                        // status chip.
                        cell.OpenComponent<MudChip<string>>(167);
                        cell.AddComponentParameter(168, "Size", (Size?)Size.Small);
                        cell.AddComponentParameter(169, "Color", (Color?)Color.Default);
                        cell.AddAttribute(170, "ChildContent", (RenderFragment)(text => text.AddContent(171, Loc["StatusManual"])));
                        cell.CloseComponent();
                    }));
                    row.CloseComponent();
                    row.AddMarkupContent(172, "\n                        ");

                    // Domain
                    row.OpenComponent<MudTd>(173);
                    row.AddAttribute(174, "ChildContent", (RenderFragment)(cell =>
                    {
                        // A domain that is null, empty or only whitespace shows an em dash instead
                        // of an empty code element.
                        if (!string.IsNullOrWhiteSpace(context.FullDomain))
                        {
                            cell.OpenComponent<MudText>(175);
                            cell.AddComponentParameter(176, "Typo", Typo.caption);
                            cell.AddAttribute(177, "ChildContent", (RenderFragment)(text =>
                            {
                                text.OpenElement(178, "code");
                                text.AddContent(179, context.FullDomain);
                                text.CloseElement();
                            }));
                            cell.CloseComponent();
                            return;
                        }
                        cell.OpenComponent<MudText>(180);
                        cell.AddComponentParameter(181, "Typo", Typo.caption);
                        cell.AddComponentParameter(182, "Color", Color.Default);
                        cell.AddAttribute(183, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(184, "—")));
                        cell.CloseComponent();
                    }));
                    row.CloseComponent();
                    row.AddMarkupContent(185, "\n                        ");

                    // Scopes
                    row.OpenComponent<MudTd>(186);
                    row.AddAttribute(187, "ChildContent", (RenderFragment)(cell =>
                    {
                        cell.OpenComponent<MudStack>(188);
                        cell.AddComponentParameter(189, "Row", true);
                        cell.AddComponentParameter(190, "Spacing", 1);
                        cell.AddComponentParameter(191, "Style", "flex-wrap: wrap;");
                        cell.AddAttribute(192, "ChildContent", (RenderFragment)(chips =>
                        {
                            // The scope list is empty, and shown as an em dash, when the client
                            // has no OpenIddict application, has no scope permissions, or its
                            // lookup threw during loading.
                            if (context.Scopes.Any())
                            {
                                // Chips reuse sequence numbers across loop passes and set no key,
                                // so they are matched by position when the list re-renders.
                                foreach (var scope in context.Scopes)
                                {
                                    chips.OpenComponent<MudChip<string>>(193);
                                    chips.AddComponentParameter(194, "Size", (Size?)Size.Small);
                                    chips.AddComponentParameter(195, "Color", (Color?)Color.Default);
                                    chips.AddAttribute(196, "ChildContent", (RenderFragment)(text =>
                                    {
                                        text.OpenElement(197, "code");
                                        text.AddContent(198, scope);
                                        text.CloseElement();
                                    }));
                                    chips.CloseComponent();
                                }
                            }
                            else
                            {
                                chips.OpenComponent<MudText>(199);
                                chips.AddComponentParameter(200, "Typo", Typo.caption);
                                chips.AddComponentParameter(201, "Color", Color.Default);
                                chips.AddAttribute(202, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(203, "—")));
                                chips.CloseComponent();
                            }
                        }));
                        cell.CloseComponent();
                    }));
                    row.CloseComponent();
                    row.AddMarkupContent(204, "\n                        ");

                    // Actions
                    row.OpenComponent<MudTd>(205);
                    // This cell alone sets DataLabel, which MudBlazor shows as the cell label when
                    // the table collapses into a stacked layout on narrow screens.
                    row.AddComponentParameter(206, "DataLabel", Loc["Actions"]);
                    row.AddAttribute(207, "ChildContent", (RenderFragment)(cell =>
                    {
                        cell.OpenComponent<MudStack>(208);
                        cell.AddComponentParameter(209, "Row", true);
                        cell.AddComponentParameter(210, "Spacing", 1);
                        cell.AddAttribute(211, "ChildContent", (RenderFragment)(actions =>
                        {
                            actions.OpenComponent<MudIconButton>(212);
                            actions.AddComponentParameter(213, "Icon", EditIcon);
                            actions.AddComponentParameter(214, "Size", Size.Small);
                            actions.AddComponentParameter(215, "Color", Color.Default);
                            // The client id is escaped so it stays one query value; for example,
                            // "my app/1" becomes "/task-center/who-has-access?clientId=my%20app%2F1".
                            actions.AddComponentParameter(216, "Href", "/task-center/who-has-access?clientId=" + Uri.EscapeDataString(context.ClientId));
                            actions.AddComponentParameter(217, "Title", Loc["EditClient"]);
                            actions.CloseComponent();
                        }));
                        cell.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                paper.CloseComponent();
            }
            paper.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(218, "\n\n    ");

        // Help
        builder.OpenComponent<MudPaper>(219);
        builder.AddComponentParameter(220, "Elevation", 2);
        builder.AddComponentParameter(221, "Class", "mt-4 pa-4");
        builder.AddAttribute(222, "ChildContent", (RenderFragment)(help =>
        {
            help.OpenComponent<MudStack>(223);
            help.AddComponentParameter(224, "Row", true);
            help.AddComponentParameter(225, "AlignItems", (AlignItems?)AlignItems.Center);
            help.AddComponentParameter(226, "Spacing", 1);
            help.AddComponentParameter(227, "Class", "mb-2");
            help.AddAttribute(228, "ChildContent", (RenderFragment)(heading =>
            {
                heading.OpenComponent<MudIcon>(229);
                heading.AddComponentParameter(230, "Icon", LightbulbIcon);
                heading.AddComponentParameter(231, "Color", Color.Warning);
                heading.CloseComponent();
                heading.AddMarkupContent(232, "\n            ");
                heading.OpenComponent<MudText>(233);
                heading.AddComponentParameter(234, "Typo", Typo.subtitle1);
                heading.AddAttribute(235, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(236, Loc["ConnectedAppsHelpTitle"]);
                }));
                heading.CloseComponent();
            }));
            help.CloseComponent();
            help.AddMarkupContent(237, "\n        ");

            help.OpenComponent<MudText>(238);
            help.AddComponentParameter(239, "Typo", Typo.body2);
            help.AddComponentParameter(240, "Color", Color.Default);
            help.AddAttribute(241, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(242, Loc["ConnectedAppsHelpDesc"]);
                text.AddMarkupContent(243, "\n            ");
                text.OpenComponent<MudLink>(244);
                // This targets the scopes reference page, where the scope names shown in the
                // table's chips are described.
                text.AddComponentParameter(245, "Href", "/admin/sso/scopes");
                text.AddComponentParameter(246, "Class", "ms-1");
                text.AddAttribute(247, "ChildContent", (RenderFragment)(link =>
                {
                    link.AddContent(248, Loc["SsoScopesReferenceTitle"]);
                }));
                text.CloseComponent();
            }));
            help.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// This runs once per component instance. The load goes through the error handler with a
    /// localized failure message and a context label built from nameof, so renaming the class or
    /// method keeps the label in step.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await ErrorHandler.RunAsync(LoadAsync, Loc["FailedToLoadClients"], $"{nameof(ConnectedApps)}.{nameof(OnInitializedAsync)}");
        // A failed load leaves _apps null; an empty list then ends the spinner.
        _apps ??= new List<ConnectedAppRow>();
    }

    /// <summary>
    /// Builds rows in the order the repository returns them, then sorts them. Non-self-auth apps
    /// come first (key 0 before 1), and each group is ordered by DisplayName, ordinal and ignoring
    /// case. OrderBy is stable, and a null name sorts before any text. For example, regular "beta",
    /// self-auth "Alpha" and regular "alpha2" end up as alpha2, beta, Alpha.
    /// </summary>
    private async Task LoadAsync()
    {
        // A fresh list is created on each call, so a reload never appends to earlier rows.
        var apps = new List<ConnectedAppRow>();
        // This call is outside the per-entry try, so a failure here leaves LoadAsync and is
        // handled by ErrorHandler.RunAsync instead of producing partial rows with warnings.
        var entries = await AppInstances.ListAllClientsWithStatusAsync();

        foreach (var entry in entries)
        {
            // Defaults to empty so that a missing application or a failed lookup still yields a
            // row, just without scopes.
            var scopes = new List<string>();
            try
            {
                // Entries are looked up one after another, with up to two awaited manager calls
                // each, so load time grows with the number of clients.
                var app = await ApplicationManager.FindByClientIdAsync(entry.ClientId);
                // A repository client with no matching OpenIddict application keeps the empty
                // scope list rather than being skipped.
                if (app is not null)
                {
                    var perms = await ApplicationManager.GetPermissionsAsync(app);
                    // Only permissions starting with the OpenIddict scope prefix "scp:", compared
                    // ordinally and so case-sensitively, become scopes, with the prefix cut off.
                    // For example, "scp:email" gives "email", "ept:token" is ignored, and a bare
                    // "scp:" leaves whitespace-free nothing and is dropped by the next filter.
                    scopes = perms
                        .Where(p => p?.StartsWith("scp:", StringComparison.Ordinal) == true)
                        .Select(p => p!["scp:".Length..])
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .ToList() ?? new List<string>();
                }
            }
            catch (Exception ex)
            {
                // The warning names the client id and keeps going, so one unreadable client does
                // not block the others; its row still appears with empty scopes.
                Logger.LogWarning(ex, "[ConnectedApps] Failed to read scopes for {ClientId}", entry.ClientId);
            }

            // Repository fields are copied into the row unchanged; only Scopes comes from
            // OpenIddict.
            apps.Add(new ConnectedAppRow(
                entry.ClientId,
                entry.DisplayName,
                entry.FullDomain,
                entry.IsDeployed,
                entry.IsSelfAuth,
                scopes));
        }

        // Regular apps before self-auth (platform internal) ones, each group alphabetical
        _apps = apps
            .OrderBy(a => a.IsSelfAuth ? 1 : 0)
            .ThenBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
