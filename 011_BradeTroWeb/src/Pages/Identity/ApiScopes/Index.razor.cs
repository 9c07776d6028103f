/*
 * Renders an admin page that lists every scope held by the OpenIddict scope manager and lets an
 * administrator delete one after confirming. On initialization, LoadScopes reads each scope's
 * name, display name, description and resources into ScopeViewModel rows, sorts them by name, then
 * clears the loading flag. BuildRenderTree draws a spinner, an empty-state prompt or a table from
 * that shared state. Each table row links to an edit route and wires its delete button to
 * DeleteScope. DeleteScope asks for confirmation, deletes the stored scope entity, reloads the
 * whole list and reports the outcome in a snackbar.
 */
using MudBlazor;
using OpenIddict.Abstractions;
using MelneVex.Platform.Services.Services;
using MelneVex.Identity.Application.ApiResources;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BradeTro.Web.Pages.Identity.ApiScopes
{
    /// <summary>
    /// The Route attribute makes this hand-built component reachable at /admin/api-scopes. The
    /// Authorize attribute limits it to users who satisfy the "AdminOnly" policy.
    /// </summary>
    [Authorize(Policy = "AdminOnly")]
    [Route("/admin/api-scopes")]
    public class Index : ComponentBase
    {
        #region Injected Services

        /// <summary>
        /// Blazor assigns these [Inject] properties before any lifecycle method runs, so they are
        /// set by the time OnInitializedAsync calls LoadScopes. The "default!" initializer only
        /// silences the nullable warning.
        /// </summary>
        [Inject] private Microsoft.Extensions.Logging.ILogger<Index> Logger { get; set; } = default!;
        [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
        [Inject] private BradeTro.Web.Services.Portal.ILocalizationService Loc { get; set; } = default!;
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private IDialogService DialogService { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private MelneVex.Identity.Application.ApiResources.IApiResourceRepository ApiResourceRepository { get; set; } = default!;
        [Inject] private IOpenIddictScopeManager ScopeManager { get; set; } = default!;
        #endregion
        /// <summary>
        /// State shared by LoadScopes, DeleteScope and the render tree. LoadScopes replaces the
        /// list rather than editing it in place, and the table's Items parameter picks up whichever
        /// list is current at render time.
        /// </summary>
        private List<ScopeViewModel> _scopes = new();
        /// <summary>
        /// Starts true so the first render shows the spinner instead of the empty-state prompt.
        /// That render can happen while LoadScopes is still awaiting.
        /// </summary>
        private bool _isLoading = true;

        /// <summary>
        /// Raw SVG markup passed to the MudBlazor Icon and StartIcon parameters. These strings are
        /// inner SVG content, not icon names, so a replacement must also be valid SVG elements.
        /// </summary>
        private const string AddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";
        private const string KeyIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M21,10h-8.35C11.83,7.67,9.61,6,7,6c-3.31,0-6,2.69-6,6s2.69,6,6,6c2.61,0,4.83-1.67,5.65-4H13l2,2l2-2l2,2l4-4.04L21,10z M7,15c-1.65,0-3-1.35-3-3c0-1.65,1.35-3,3-3s3,1.35,3,3C10,13.65,8.65,15,7,15z\"/></g>";
        private const string EditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
        private const string DeleteIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";
        private const string LightbulbIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 21c0 .5.4 1 1 1h4c.6 0 1-.5 1-1v-1H9v1zm3-19C8.1 2 5 5.1 5 9c0 2.4 1.2 4.5 3 5.7V17c0 .5.4 1 1 1h6c.6 0 1-.5 1-1v-2.3c1.8-1.3 3-3.4 3-5.7 0-3.9-3.1-7-7-7z\"/>";
        private const string BulletIcon = "<path d=\"M24 24H0V0h24v24z\" fill=\"none\"/><circle cx=\"12\" cy=\"12\" r=\"8\"/>";

        /// <summary>
        /// One table row. ScopeObject keeps the entity returned by ScopeManager.ListAsync, so
        /// DeleteScope can hand it straight back to DeleteAsync without looking the scope up again
        /// by name.
        /// </summary>
        private class ScopeViewModel
        {
            /// <summary>
            /// Never null, because LoadScopes maps a null name to the empty string; sorting and the
            /// edit URL therefore never see null.
            /// </summary>
            public string Name { get; set; } = string.Empty;
            public string? DisplayName { get; set; }
            public string? Description { get; set; }
            /// <summary>
            /// Holds only non-empty resource names, since LoadScopes drops blank entries. An empty
            /// list means no linked resources and renders a dash.
            /// </summary>
            public List<string> Resources { get; set; } = new();
            public object? ScopeObject { get; set; }
        }

        /// <summary>
        /// Builds the page by hand with RenderTreeBuilder. The integer in each call is a sequence
        /// number that Blazor's diffing uses to match frames between renders, so each call site
        /// keeps a fixed number. The same number recurring inside a loop, as with the resource
        /// chips, is expected. Reusing a number at two different call sites, or reordering them,
        /// can confuse diffing, so new calls need numbers not yet used in this method.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // The browser title is the localized "ApiScopes" text followed by the fixed suffix " -
            // MelneVex".
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(2, Loc["ApiScopes"]);
                b.AddContent(3, " - MelneVex");
            }));
            builder.CloseComponent();

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "window-page");

            // Page header with breadcrumb, title and create button
            builder.OpenComponent<MudStack>(7);
            builder.AddComponentParameter(8, "Row", true);
            builder.AddComponentParameter(9, "AlignItems", AlignItems.Center);
            builder.AddComponentParameter(10, "Justify", Justify.SpaceBetween);
            builder.AddComponentParameter(11, "Class", "mb-4");
            // Header row with a two-line stack on the left (breadcrumb caption over the h4 title)
            // and the create button on the right. Justify.SpaceBetween pushes the two to opposite
            // ends.
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudStack>(13);
                b.AddComponentParameter(14, "Spacing", 0);
                b.AddAttribute(15, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudText>(16);
                    c.AddComponentParameter(17, "Typo", Typo.caption);
                    c.AddComponentParameter(18, "Color", Color.Default);
                    c.AddAttribute(19, "ChildContent", (RenderFragment)(d =>
                    {
                        d.AddContent(20, Loc["Home"]);
                        d.AddContent(21, " / Admin");
                    }));
                    c.CloseComponent();

                    c.OpenComponent<MudText>(23);
                    c.AddComponentParameter(24, "Typo", Typo.h4);
                    c.AddAttribute(25, "ChildContent", (RenderFragment)(d => d.AddContent(26, Loc["ApiScopes"])));
                    c.CloseComponent();
                }));
                b.CloseComponent();

                b.OpenComponent<MudButton>(28);
                b.AddComponentParameter(29, "Variant", Variant.Filled);
                b.AddComponentParameter(30, "Color", Color.Primary);
                // Setting Href makes the button act as a link, so creating a scope is a navigation
                // to /admin/api-resources/create-scope rather than a handler on this component.
                // The empty-state button uses the same target.
                b.AddComponentParameter(31, "Href", "/admin/api-resources/create-scope");
                b.AddComponentParameter(32, "StartIcon", AddIcon);
                b.AddAttribute(33, "ChildContent", (RenderFragment)(c => c.AddContent(34, Loc["CreateScope"])));
                b.CloseComponent();
            }));
            builder.CloseComponent();

            // Scope list
            builder.OpenComponent<MudPaper>(36);
            builder.AddComponentParameter(37, "Elevation", 2);
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudToolBar>(39);
                b.AddComponentParameter(40, "Dense", true);
                b.AddComponentParameter(41, "DisableGutters", "true");
                b.AddComponentParameter(42, "Class", "px-4");
                b.AddAttribute(43, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudIcon>(44);
                    c.AddComponentParameter(45, "Icon", KeyIcon);
                    c.AddComponentParameter(46, "Class", "mr-2");
                    c.CloseComponent();

                    c.OpenComponent<MudText>(48);
                    c.AddComponentParameter(49, "Typo", Typo.subtitle1);
                    c.AddAttribute(50, "ChildContent", (RenderFragment)(d => d.AddContent(51, Loc["ApiScopes"])));
                    c.CloseComponent();

                    c.OpenComponent<MudSpacer>(53);
                    c.CloseComponent();

                    // The count chip appears only when at least one scope is loaded; three rows,
                    // for example, show "3 scope(s)". During a load _scopes is a fresh empty list,
                    // so the chip stays hidden.
                    if (_scopes.Any())
                    {
                        c.OpenComponent<MudChip<string>>(54);
                        c.AddComponentParameter(55, "Color", Color.Default);
                        c.AddComponentParameter(56, "Size", Size.Small);
                        c.AddAttribute(57, "ChildContent", (RenderFragment)(d =>
                        {
                            d.AddContent(58, _scopes.Count);
                            d.AddContent(59, " scope(s)");
                        }));
                        c.CloseComponent();
                    }
                }));
                b.CloseComponent();

                b.OpenComponent<MudDivider>(61);
                b.CloseComponent();

                b.OpenElement(63, "div");
                b.AddAttribute(64, "class", "pa-4");
                // Three mutually exclusive states in fixed priority: loading, then empty, then
                // table. Loading must be checked first because _scopes is empty during every load,
                // which would otherwise flash the empty-state prompt.
                if (_isLoading)
                {
                    b.OpenElement(65, "div");
                    b.AddAttribute(66, "style", "display: flex; justify-content: center; padding: 40px;");
                    b.OpenComponent<MudProgressCircular>(67);
                    b.AddComponentParameter(68, "Indeterminate", true);
                    b.CloseComponent();
                    b.CloseElement();
                }
                else if (!_scopes.Any())
                {
                    b.OpenElement(69, "div");
                    b.AddAttribute(70, "style", "text-align: center; padding: 40px 0;");

                    b.OpenComponent<MudIcon>(71);
                    b.AddComponentParameter(72, "Icon", KeyIcon);
                    b.AddComponentParameter(73, "Size", Size.Large);
                    b.AddComponentParameter(74, "Color", Color.Default);
                    b.CloseComponent();

                    b.OpenComponent<MudText>(76);
                    b.AddComponentParameter(77, "Typo", Typo.body1);
                    b.AddComponentParameter(78, "Color", Color.Default);
                    b.AddComponentParameter(79, "Class", "mt-3 mb-4");
                    b.AddAttribute(80, "ChildContent", (RenderFragment)(c => c.AddContent(81, Loc["NoScopesConfigured"])));
                    b.CloseComponent();

                    b.OpenComponent<MudButton>(83);
                    b.AddComponentParameter(84, "Variant", Variant.Outlined);
                    b.AddComponentParameter(85, "Color", Color.Primary);
                    b.AddComponentParameter(86, "Href", "/admin/api-resources/create-scope");
                    b.AddComponentParameter(87, "StartIcon", AddIcon);
                    b.AddAttribute(88, "ChildContent", (RenderFragment)(c => c.AddContent(89, Loc["CreateFirstScope"])));
                    b.CloseComponent();

                    b.CloseElement();
                }
                else
                {
                    b.OpenComponent<MudTable<ScopeViewModel>>(90);
                    // The cast matches the parameter's IEnumerable type. The table reads whichever
                    // list _scopes holds at each render, so the list reloaded after a deletion
                    // appears on the next render.
                    b.AddComponentParameter(91, "Items", (IEnumerable<ScopeViewModel>)_scopes);
                    b.AddComponentParameter(92, "Dense", true);
                    b.AddComponentParameter(93, "Hover", true);
                    b.AddComponentParameter(94, "Elevation", 0);
                    b.AddAttribute(95, "HeaderContent", (RenderFragment)(c =>
                    {
                        c.OpenComponent<MudTh>(96);
                        c.AddAttribute(97, "ChildContent", (RenderFragment)(d => d.AddContent(98, Loc["ScopeName"])));
                        c.CloseComponent();

                        c.OpenComponent<MudTh>(100);
                        c.AddAttribute(101, "ChildContent", (RenderFragment)(d => d.AddContent(102, Loc["DisplayName"])));
                        c.CloseComponent();

                        c.OpenComponent<MudTh>(104);
                        c.AddAttribute(105, "ChildContent", (RenderFragment)(d => d.AddContent(106, Loc["ApiResource"])));
                        c.CloseComponent();

                        c.OpenComponent<MudTh>(108);
                        c.AddAttribute(109, "ChildContent", (RenderFragment)(d => d.AddContent(110, Loc["Description"])));
                        c.CloseComponent();

                        c.OpenComponent<MudTh>(112);
                        c.AddAttribute(113, "ChildContent", (RenderFragment)(d => d.AddContent(114, Loc["Actions"])));
                        c.CloseComponent();
                    }));
                    // MudTable invokes this RenderFragment<ScopeViewModel> once per item, passing
                    // that item as context. Every closure below captures that row's context, which
                    // is how each delete button knows which scope it removes.
                    b.AddAttribute(115, "RowTemplate", (RenderFragment<ScopeViewModel>)(context => c =>
                    {
                        c.OpenComponent<MudTd>(116);
                        c.AddAttribute(117, "ChildContent", (RenderFragment)(d =>
                        {
                            // The name sits inside a code element. AddContent encodes it as text,
                            // so markup characters in a scope name are displayed literally.
                            d.OpenElement(118, "code");
                            d.AddContent(119, context.Name);
                            d.CloseElement();
                        }));
                        c.CloseComponent();

                        c.OpenComponent<MudTd>(121);
                        // Only null falls back to the dash; an empty-string display name renders
                        // an empty cell. The description cell below behaves the same way.
                        c.AddAttribute(122, "ChildContent", (RenderFragment)(d => d.AddContent(123, context.DisplayName ?? "—")));
                        c.CloseComponent();

                        c.OpenComponent<MudTd>(125);
                        c.AddAttribute(126, "ChildContent", (RenderFragment)(d =>
                        {
                            // Each linked resource becomes an Info chip, and the flex-wrap style
                            // lets several chips wrap onto new lines when the column is narrow.
                            if (context.Resources.Any())
                            {
                                d.OpenComponent<MudStack>(127);
                                d.AddComponentParameter(128, "Row", true);
                                d.AddComponentParameter(129, "Spacing", 1);
                                d.AddComponentParameter(130, "Style", "flex-wrap: wrap;");
                                d.AddAttribute(131, "ChildContent", (RenderFragment)(e =>
                                {
                                    foreach (var resource in context.Resources)
                                    {
                                        e.OpenComponent<MudChip<string>>(132);
                                        e.AddComponentParameter(133, "Color", Color.Info);
                                        e.AddComponentParameter(134, "Size", Size.Small);
                                        e.AddAttribute(135, "ChildContent", (RenderFragment)(f => f.AddContent(136, resource)));
                                        e.CloseComponent();
                                    }
                                }));
                                d.CloseComponent();
                            }
                            else
                            {
                                d.OpenComponent<MudText>(137);
                                d.AddComponentParameter(138, "Typo", Typo.button);
                                d.AddComponentParameter(139, "Color", Color.Default);
                                // The dash is a constant, so this AddMarkupContent call inserts no
                                // outside data.
                                d.AddAttribute(140, "ChildContent", (RenderFragment)(e => e.AddMarkupContent(141, "—")));
                                d.CloseComponent();
                            }
                        }));
                        c.CloseComponent();

                        c.OpenComponent<MudTd>(143);
                        c.AddAttribute(144, "ChildContent", (RenderFragment)(d => d.AddContent(145, context.Description ?? "—")));
                        c.CloseComponent();

                        c.OpenComponent<MudTd>(147);
                        c.AddAttribute(148, "ChildContent", (RenderFragment)(d =>
                        {
                            d.OpenComponent<MudStack>(149);
                            d.AddComponentParameter(150, "Row", true);
                            d.AddComponentParameter(151, "Spacing", 1);
                            d.AddAttribute(152, "ChildContent", (RenderFragment)(e =>
                            {
                                e.OpenComponent<MudIconButton>(153);
                                e.AddComponentParameter(154, "Icon", EditIcon);
                                e.AddComponentParameter(155, "Size", Size.Small);
                                e.AddComponentParameter(156, "Color", Color.Default);
                                // Uri.EscapeDataString keeps the name a single path segment.
                                // "dms-api.read" passes through unchanged, while a name such as
                                // "a/b" becomes "a%2Fb" instead of adding a route segment. An
                                // empty name yields "/admin/api-scopes//edit".
                                e.AddComponentParameter(157, "Href", "/admin/api-scopes/" + Uri.EscapeDataString(context.Name) + "/edit");
                                e.CloseComponent();

                                e.OpenComponent<MudIconButton>(159);
                                e.AddComponentParameter(160, "Icon", DeleteIcon);
                                e.AddComponentParameter(161, "Size", Size.Small);
                                e.AddComponentParameter(162, "Color", Color.Error);
                                // EventCallback.Factory.Create with this as receiver makes Blazor
                                // re-render the component when the handler's task yields and again
                                // when it completes. That is how the spinner and the reloaded list
                                // appear without an explicit StateHasChanged call.
                                e.AddComponentParameter(163, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteScope(context)));
                                e.CloseComponent();
                            }));
                            d.CloseComponent();
                        }));
                        c.CloseComponent();
                    }));
                    b.CloseComponent();
                }
                b.CloseElement();
            }));
            builder.CloseComponent();

            // Explanation panel
            builder.OpenComponent<MudPaper>(165);
            builder.AddComponentParameter(166, "Elevation", 2);
            builder.AddComponentParameter(167, "Class", "mt-4 pa-4");
            builder.AddAttribute(168, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudStack>(169);
                b.AddComponentParameter(170, "Row", true);
                b.AddComponentParameter(171, "AlignItems", AlignItems.Center);
                b.AddComponentParameter(172, "Spacing", 1);
                b.AddComponentParameter(173, "Class", "mb-2");
                b.AddAttribute(174, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudIcon>(175);
                    c.AddComponentParameter(176, "Icon", LightbulbIcon);
                    c.AddComponentParameter(177, "Color", Color.Warning);
                    c.CloseComponent();

                    c.OpenComponent<MudText>(179);
                    c.AddComponentParameter(180, "Typo", Typo.subtitle1);
                    c.AddAttribute(181, "ChildContent", (RenderFragment)(d => d.AddContent(182, Loc["WhatAreApiScopes"])));
                    c.CloseComponent();
                }));
                b.CloseComponent();

                b.OpenComponent<MudList<string>>(184);
                b.AddComponentParameter(185, "Dense", true);
                b.AddComponentParameter(186, "DisableGutters", "true");
                b.AddComponentParameter(187, "DisablePadding", "true");
                b.AddAttribute(188, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudListItem<string>>(189);
                    c.AddComponentParameter(190, "Icon", BulletIcon);
                    c.AddComponentParameter(191, "IconSize", Size.Small);
                    c.AddAttribute(192, "ChildContent", (RenderFragment)(d =>
                    {
                        // AddMarkupContent inserts these fixed strings as raw HTML, so only
                        // constant markup belongs in these calls, never scope data.
                        d.AddMarkupContent(193, "<strong>Example:</strong> ");
                        d.AddMarkupContent(194, "<code>dms-api.read</code>, ");
                        d.AddMarkupContent(195, "<code>dms-api.write</code>, ");
                        d.AddMarkupContent(196, "<code>dms-api.admin</code>");
                    }));
                    c.CloseComponent();

                    c.OpenComponent<MudListItem<string>>(198);
                    c.AddComponentParameter(199, "Icon", BulletIcon);
                    c.AddComponentParameter(200, "IconSize", Size.Small);
                    c.AddAttribute(201, "ChildContent", (RenderFragment)(d =>
                    {
                        d.AddMarkupContent(202, "<strong>Relationship:</strong> Each scope is linked to an API Resource, which determines the token's ");
                        d.AddMarkupContent(203, "<code>audience</code> claim.\n            ");
                    }));
                    c.CloseComponent();

                    c.OpenComponent<MudListItem<string>>(205);
                    c.AddComponentParameter(206, "Icon", BulletIcon);
                    c.AddComponentParameter(207, "IconSize", Size.Small);
                    c.AddAttribute(208, "ChildContent", (RenderFragment)(d =>
                    {
                        d.AddMarkupContent(209, "<strong>Usage:</strong> Clients request specific scopes when obtaining tokens. The protected API validates both the audience and the granted scopes.\n            ");
                    }));
                    c.CloseComponent();
                }));
                b.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Runs the initial load. Blazor may render before this await finishes, which is why
        /// _isLoading starts true.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await LoadScopes();
        }

        /// <summary>
        /// Rebuilds the entire list from the scope manager each time; DeleteScope calls it after a
        /// deletion rather than removing the row locally. Resetting _isLoading and _scopes first
        /// makes any re-render during the reload show the spinner.
        /// </summary>
        private async Task LoadScopes()
        {
            _isLoading = true;
            _scopes = new List<ScopeViewModel>();

            // ListAsync without count or offset enumerates every stored scope. Each scope then
            // costs four more awaited reads, so load time grows with the number of scopes.
            await foreach (var scope in ScopeManager.ListAsync())
            {
                var name = await ScopeManager.GetNameAsync(scope);
                var displayName = await ScopeManager.GetDisplayNameAsync(scope);
                var description = await ScopeManager.GetDescriptionAsync(scope);
                var resources = await ScopeManager.GetResourcesAsync(scope);

                // Each scope's values are copied into a plain row object, so rendering never calls
                // back into the scope manager.
                _scopes.Add(new ScopeViewModel
                {
                    Name = name?.ToString() ?? string.Empty,
                    DisplayName = displayName?.ToString(),
                    Description = description?.ToString(),
                    Resources = resources.Select(r => r.ToString() ?? string.Empty).Where(r => !string.IsNullOrEmpty(r)).ToList(),
                    ScopeObject = scope
                });
            }

            // OrderBy uses the default culture-sensitive string comparison and is stable, so equal
            // names keep their enumeration order. Rows with an empty name sort first.
            _scopes = _scopes.OrderBy(s => s.Name).ToList();
            // Cleared only after sorting, so the table never renders an unsorted list.
            _isLoading = false;
        }

        private async Task DeleteScope(ScopeViewModel scope)
        {
            // DialogParameters are applied to the dialog component by name, so the keys "Message"
            // and "ConfirmText" must match parameters on ConfirmDialog.
            var parameters = new DialogParameters
            {
                { "Message", "Are you sure you want to delete scope '" + scope.Name + "'?" },
                { "ConfirmText", "Delete" }
            };

            // The title "Delete Scope" and the message text are fixed English strings, unlike the
            // rest of the page, which uses Loc. FullWidth with MaxWidth.Large lets the dialog
            // widen up to the large breakpoint.
            var dialog = await DialogService.ShowAsync<BradeTro.Web.Components.Dialogs.ConfirmDialog>("Delete Scope", parameters, new DialogOptions
            {
                MaxWidth = MaxWidth.Large,
                FullWidth = true
            });
            // Awaiting Result suspends this handler until the dialog is closed.
            var result = await dialog.Result;
            // A null result or a cancel leaves the scope untouched and shows no snackbar.
            if (result is null || result.Canceled)
                return;

            try
            {
                // Passes back the entity captured in ScopeObject at load time. Any exception from
                // DeleteAsync, or from the reload after it, is handled by the catch below.
                await ScopeManager.DeleteAsync(scope.ScopeObject!);
                // The list is reloaded before the success snackbar, so the table already reflects
                // the deletion when the message appears. If the reload throws, the error snackbar
                // is shown even though DeleteAsync already completed.
                await LoadScopes();
                Snackbar.Add($"Scope '{scope.Name}' deleted", Severity.Success);
            }
            catch (Exception ex)
            {
                // Logs the exception with its type name and message as structured values; the user
                // sees only the message text in the error snackbar.
                Logger.LogError(ex, "[ApiScopes.Index] DeleteScope: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
                Snackbar.Add($"Error: {ex.Message}", Severity.Error);
            }
        }
    }
}
