/*
 * Renders an admin list of API resources as a Blazor component written directly against
 * RenderTreeBuilder, with a header of create links, a table or empty state, and a static help
 * panel. On initialization LoadResources sends a MediatR list query and stores the result in
 * _resources, toggling _isLoading so BuildContent shows a spinner until data arrives. Each table
 * row has an edit link and a delete button. DeleteResource asks for confirmation in a dialog,
 * sends a delete command, reloads the whole list and reports the outcome in a snackbar. The route
 * and an admin-only authorization policy are declared as attributes on the class.
 */
using MelneVex.Identity.Application.ApiResources.Commands;
using MelneVex.Identity.Application.ApiResources.Queries;
using MelneVex.Identity.Domain.ApiResources;
using BradeTro.Web.Components.Dialogs;
using BradeTro.Web.Services.Portal;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using MelneVex.Platform.Services.Services;

namespace BradeTro.Web.Pages.Identity.ApiResources;

/// <summary>
/// Admin page for managing API Resources.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/api-resources")]
public class Index : ComponentBase
{
    #region Icons

    /// <summary>
    /// Icon constants hold inline SVG markup, which MudBlazor icon parameters accept as a string in
    /// place of a named icon; AddIcon is shared by all three create buttons.
    /// </summary>
    private const string AddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>";
    private const string ServerIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 13H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1v-6c0-.55-.45-1-1-1zM7 19c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zM20 3H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1h16c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1zM7 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z\"/>";
    private const string EditIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
    private const string DeleteIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>";
    private const string LightbulbIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 21c0 .5.4 1 1 1h4c.6 0 1-.5 1-1v-1H9v1zm3-19C8.1 2 5 5.1 5 9c0 2.4 1.2 4.5 3 5.7V17c0 .5.4 1 1 1h6c.6 0 1-.5 1-1v-2.3c1.8-1.3 3-3.4 3-5.7 0-3.9-3.1-7-7-7z\"/>";
    private const string BulletIcon = "<path d=\"M24 24H0V0h24v24z\" fill=\"none\"/><circle cx=\"12\" cy=\"12\" r=\"8\"/>";

    #endregion

    #region Dependency Injection

    /// <summary>
    /// Injected properties are filled in by the framework before OnInitializedAsync runs, so
    /// default! only silences nullability warnings and none of them is null when used.
    /// </summary>
    [Inject] private ILogger<Index> Logger { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// ISender is MediatR's dispatch interface: each Send goes to the single handler registered for
    /// that request type.
    /// </summary>
    [Inject] private ISender Sender { get; set; } = default!;

    #endregion

    #region Fields

    /// <summary>
    /// Starts as an empty list rather than null so BuildContent can call Any() before the first
    /// load finishes; LoadResources replaces the reference instead of mutating it.
    /// </summary>
    private List<ApiResource> _resources = new();
    /// <summary>
    /// Starts true so the first render, which happens while OnInitializedAsync is still awaiting,
    /// shows the spinner instead of the empty-state message.
    /// </summary>
    private bool _isLoading = true;

    #endregion

    #region Lifecycle

    protected override async Task OnInitializedAsync()
    {
        // After this awaited load completes, ComponentBase re-renders, switching BuildContent from
        // the spinner to the table or empty state.
        await LoadResources();
    }

    #endregion

    #region Rendering

    /// <summary>
    /// Sequence numbers are literal constants that must stay fixed for each source position,
    /// because the renderer diffs frames by them; the gaps between blocks leave room for
    /// sub-builders such as BuildHeader (13–46) and BuildContent (52–139), so new elements should
    /// get unused numbers rather than shifting existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // Two AddContent calls form the browser title: the localized page name followed by a fixed
        // suffix.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(2, Loc["ApiResources"]);
            b.AddContent(3, " - MelneVex");
        }));
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "window-page");

        builder.OpenComponent<MudStack>(7);
        builder.AddComponentParameter(8, "Row", true);
        builder.AddComponentParameter(9, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(10, "Justify", (Justify?)Justify.SpaceBetween);
        builder.AddComponentParameter(11, "Class", "mb-4");
        // The BuildHeader method group matches the RenderFragment signature, so it can be cast and
        // passed directly as the stack's child content; the same pattern is used for BuildContent
        // and BuildHelp.
        builder.AddAttribute(12, "ChildContent", (RenderFragment)BuildHeader);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(48);
        builder.AddComponentParameter(49, "Elevation", 2);
        builder.AddComponentParameter(50, "Class", "pa-4");
        builder.AddAttribute(51, "ChildContent", (RenderFragment)BuildContent);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(141);
        builder.AddComponentParameter(142, "Elevation", 2);
        builder.AddComponentParameter(143, "Class", "mt-4 pa-4");
        builder.AddAttribute(144, "ChildContent", (RenderFragment)BuildHelp);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(13);
        builder.AddComponentParameter(14, "Spacing", 0);
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudText>(16);
            b.AddComponentParameter(17, "Typo", Typo.overline);
            b.AddComponentParameter(18, "Color", Color.Default);
            b.AddAttribute(19, "ChildContent", (RenderFragment)(t =>
            {
                t.AddContent(20, Loc["Home"]);
                t.AddContent(21, " / Admin");
            }));
            b.CloseComponent();

            b.OpenComponent<MudText>(23);
            b.AddComponentParameter(24, "Typo", Typo.h4);
            b.AddAttribute(25, "ChildContent", (RenderFragment)(t => t.AddContent(26, Loc["ApiResources"])));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        // Both create buttons use Href, so MudButton renders them as links and navigation happens
        // without a click handler in this class.
        builder.OpenComponent<MudStack>(28);
        builder.AddComponentParameter(29, "Row", true);
        builder.AddComponentParameter(30, "Spacing", 2);
        builder.AddAttribute(31, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(32);
            b.AddComponentParameter(33, "Variant", Variant.Outlined);
            b.AddComponentParameter(34, "Color", Color.Primary);
            b.AddComponentParameter(35, "Href", "/admin/api-resources/create-scope");
            b.AddComponentParameter(36, "StartIcon", AddIcon);
            b.AddAttribute(37, "ChildContent", (RenderFragment)(t => t.AddContent(38, Loc["CreateScope"])));
            b.CloseComponent();

            b.OpenComponent<MudButton>(40);
            b.AddComponentParameter(41, "Variant", Variant.Filled);
            b.AddComponentParameter(42, "Color", Color.Primary);
            b.AddComponentParameter(43, "Href", "/admin/api-resources/create");
            b.AddComponentParameter(44, "StartIcon", AddIcon);
            b.AddAttribute(45, "ChildContent", (RenderFragment)(t => t.AddContent(46, Loc["CreateApiResource"])));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildContent(RenderTreeBuilder builder)
    {
        // Loading is checked first, so the empty-state message never flashes while the query is
        // still running.
        if (_isLoading)
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "style", "display: flex; justify-content: center; padding: 40px;");
            builder.OpenComponent<MudProgressCircular>(54);
            builder.AddComponentParameter(55, "Indeterminate", true);
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        // An empty result shows an icon, a message and a create link instead of an empty table.
        if (!_resources.Any())
        {
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "style", "text-align: center; padding: 40px 0;");

            builder.OpenComponent<MudIcon>(58);
            builder.AddComponentParameter(59, "Icon", ServerIcon);
            builder.AddComponentParameter(60, "Size", Size.Large);
            builder.AddComponentParameter(61, "Color", Color.Default);
            builder.CloseComponent();

            builder.OpenComponent<MudText>(63);
            builder.AddComponentParameter(64, "Typo", Typo.body1);
            builder.AddComponentParameter(65, "Color", Color.Default);
            builder.AddComponentParameter(66, "Class", "mt-3 mb-4");
            builder.AddAttribute(67, "ChildContent", (RenderFragment)(t => t.AddContent(68, Loc["NoApiResourcesConfigured"])));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(70);
            builder.AddComponentParameter(71, "Variant", Variant.Filled);
            builder.AddComponentParameter(72, "Color", Color.Primary);
            builder.AddComponentParameter(73, "Href", "/admin/api-resources/create");
            builder.AddComponentParameter(74, "StartIcon", AddIcon);
            builder.AddAttribute(75, "ChildContent", (RenderFragment)(t => t.AddContent(76, Loc["CreateFirstApiResource"])));
            builder.CloseComponent();

            builder.CloseElement();
            return;
        }

        // MudTable receives the list as Items and calls RowTemplate once per item, passing the
        // item as context.
        builder.OpenComponent<MudTable<ApiResource>>(77);
        builder.AddComponentParameter(78, "Items", (IEnumerable<ApiResource>)_resources);
        builder.AddComponentParameter(79, "Dense", true);
        builder.AddComponentParameter(80, "Hover", true);
        builder.AddComponentParameter(81, "Elevation", 0);
        builder.AddAttribute(82, "HeaderContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudTh>(83);
            b.AddAttribute(84, "ChildContent", (RenderFragment)(t => t.AddContent(85, Loc["Name"])));
            b.CloseComponent();
            b.OpenComponent<MudTh>(87);
            b.AddAttribute(88, "ChildContent", (RenderFragment)(t => t.AddContent(89, Loc["DisplayName"])));
            b.CloseComponent();
            b.OpenComponent<MudTh>(91);
            b.AddAttribute(92, "ChildContent", (RenderFragment)(t => t.AddContent(93, Loc["Description"])));
            b.CloseComponent();
            b.OpenComponent<MudTh>(95);
            b.AddAttribute(96, "ChildContent", (RenderFragment)(t => t.AddContent(97, Loc["CreatedAt"])));
            b.CloseComponent();
            b.OpenComponent<MudTh>(99);
            b.AddAttribute(100, "ChildContent", (RenderFragment)(t => t.AddContent(101, Loc["Actions"])));
            b.CloseComponent();
        }));
        // The outer lambda takes the row's ApiResource and returns a fragment that delegates to
        // BuildRow, so each row's fragment closes over its own resource.
        builder.AddAttribute(102, "RowTemplate", (RenderFragment<ApiResource>)(context => b => BuildRow(b, context)));
        builder.CloseComponent();
    }

    private void BuildRow(RenderTreeBuilder builder, ApiResource context)
    {
        builder.OpenComponent<MudTd>(103);
        builder.AddAttribute(104, "ChildContent", (RenderFragment)(t =>
        {
            t.OpenElement(105, "code");
            // AddContent HTML-encodes the name, so any markup characters in it appear as text
            // inside the code element.
            t.AddContent(106, context.Name);
            t.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(108);
        // Only null falls back to the dash; an empty DisplayName or Description renders an empty
        // cell, because ?? does not test for empty strings.
        builder.AddAttribute(109, "ChildContent", (RenderFragment)(t => t.AddContent(110, context.DisplayName ?? "—")));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(112);
        builder.AddAttribute(113, "ChildContent", (RenderFragment)(t => t.AddContent(114, context.Description ?? "—")));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(116);
        builder.AddAttribute(117, "ChildContent", (RenderFragment)(t =>
        {
            t.OpenComponent<MudText>(118);
            t.AddComponentParameter(119, "Typo", Typo.caption);
            // Formats as four-digit year, two-digit month and two-digit day with no time part; no
            // time-zone conversion is applied here, so the value shows as stored on the entity.
            t.AddAttribute(120, "ChildContent", (RenderFragment)(d => d.AddContent(121, context.CreatedAt.ToString("yyyy-MM-dd"))));
            t.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(123);
        builder.AddAttribute(124, "ChildContent", (RenderFragment)(t =>
        {
            t.OpenComponent<MudStack>(125);
            t.AddComponentParameter(126, "Row", true);
            t.AddComponentParameter(127, "Spacing", 1);
            t.AddAttribute(128, "ChildContent", (RenderFragment)(s =>
            {
                s.OpenComponent<MudIconButton>(129);
                s.AddComponentParameter(130, "Icon", EditIcon);
                s.AddComponentParameter(131, "Size", Size.Small);
                s.AddComponentParameter(132, "Color", Color.Default);
                // The resource Id is interpolated into the edit route, so the edit page must
                // accept the same Id format in its URL.
                s.AddComponentParameter(133, "Href", $"/admin/api-resources/{context.Id}/edit");
                s.CloseComponent();

                s.OpenComponent<MudIconButton>(135);
                s.AddComponentParameter(136, "Icon", DeleteIcon);
                s.AddComponentParameter(137, "Size", Size.Small);
                s.AddComponentParameter(138, "Color", Color.Error);
                // Passing this as the receiver makes the component re-render when the returned
                // task completes, which is how the reloaded list appears; the lambda captures the
                // row's resource, so each button deletes only its own row.
                s.AddComponentParameter(139, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteResource(context)));
                s.CloseComponent();
            }));
            t.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildHelp(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(145);
        builder.AddComponentParameter(146, "Row", true);
        builder.AddComponentParameter(147, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(148, "Spacing", 1);
        builder.AddComponentParameter(149, "Class", "mb-2");
        builder.AddAttribute(150, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudIcon>(151);
            b.AddComponentParameter(152, "Icon", LightbulbIcon);
            b.AddComponentParameter(153, "Color", Color.Warning);
            b.CloseComponent();

            b.OpenComponent<MudText>(155);
            b.AddComponentParameter(156, "Typo", Typo.subtitle1);
            b.AddAttribute(157, "ChildContent", (RenderFragment)(t => t.AddContent(158, Loc["WhatIsApiResource"])));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudList<string>>(160);
        builder.AddComponentParameter(161, "Dense", true);
        // Both flags are passed here as strings rather than booleans.
        builder.AddComponentParameter(162, "DisableGutters", "true");
        builder.AddComponentParameter(163, "DisablePadding", "true");
        builder.AddAttribute(164, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudListItem<string>>(165);
            b.AddComponentParameter(166, "Icon", BulletIcon);
            b.AddComponentParameter(167, "IconSize", Size.Small);
            b.AddAttribute(168, "ChildContent", (RenderFragment)(t =>
            {
                // AddMarkupContent inserts the string as raw HTML without encoding, which is why
                // the strong and code tags render as formatting; only constant strings are passed
                // this way.
                t.AddMarkupContent(169, "<strong>Example:</strong> ");
                t.AddMarkupContent(170, "<code>dms-api</code>, ");
                t.AddMarkupContent(171, "<code>pss-api</code>, ");
                t.AddMarkupContent(172, "<code>mes-api</code>");
            }));
            b.CloseComponent();

            b.OpenComponent<MudListItem<string>>(174);
            b.AddComponentParameter(175, "Icon", BulletIcon);
            b.AddComponentParameter(176, "IconSize", Size.Small);
            b.AddAttribute(177, "ChildContent", (RenderFragment)(t =>
            {
                t.AddMarkupContent(178, "<strong>Purpose:</strong> When a client requests a token, the token's ");
                t.AddMarkupContent(179, "<code>audience</code> claim will include the API resource name.\n            ");
            }));
            b.CloseComponent();

            b.OpenComponent<MudListItem<string>>(181);
            b.AddComponentParameter(182, "Icon", BulletIcon);
            b.AddComponentParameter(183, "IconSize", Size.Small);
            b.AddAttribute(184, "ChildContent", (RenderFragment)(t =>
            {
                t.AddMarkupContent(185, "<strong>Usage:</strong> Create scopes (like ");
                t.AddMarkupContent(186, "<code>dms-api.read</code>) and link them to this resource.\n            ");
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    #endregion

    #region Methods

    /// <summary>
    /// Sets the loading flag, fetches the full list through the query handler and materializes it
    /// into a List so the table holds a stable snapshot; exceptions from Send propagate to the
    /// caller, which is OnInitializedAsync on first load and DeleteResource's try block after a
    /// delete.
    /// </summary>
    private async Task LoadResources()
    {
        _isLoading = true;
        var result = await Sender.Send(new ListApiResourcesQuery());
        _resources = result.ToList();
        _isLoading = false;
    }

    /// <summary>
    /// Runs only after the user confirms. Both the delete command and the reload sit in one try
    /// block, so the success snackbar is shown only when both finish.
    /// </summary>
    private async Task DeleteResource(ApiResource resource)
    {
        // Keys must match the ConfirmDialog parameter names exactly, since DialogParameters are
        // assigned to the dialog's parameters by name.
        var parameters = new DialogParameters
        {
            ["Message"] = $"Are you sure you want to delete API Resource '{resource.Name}'?",
            ["ConfirmText"] = "Delete"
        };
        var dialogRef = await DialogService.ShowAsync<ConfirmDialog>("Delete API Resource", parameters, new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        // Awaiting Result waits until the dialog is closed, whether it is confirmed or dismissed.
        var result = await dialogRef.Result;
        // A null result and a canceled result both end here without sending anything; only a
        // non-canceled result reaches the delete.
        if (result == null || result.Canceled) return;
        try
        {
            await Sender.Send(new DeleteApiResourceCommand(resource.Id));
            // Reloads the whole list rather than removing the row locally, so the table shows what
            // the store now holds.
            await LoadResources();
            Snackbar.Add($"Resource '{resource.Name}' deleted", Severity.Success);
        }
        catch (Exception ex)
        {
            // Uses a structured message template with the exception type and message as named
            // values, and passes the exception itself so the stack trace is logged too.
            Logger.LogError(ex, "[ApiResources.Index] DeleteResource: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            // Any exception type lands here and its raw message is shown to the user, including
            // one thrown by the reload after a delete that already succeeded.
            Snackbar.Add($"Error: {ex.Message}", Severity.Error);
        }
    }

    #endregion
}
