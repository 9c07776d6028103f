/*
 * Builds an admin page that lists reverse-proxy targets and lets the user add, open or delete
 * them. The render tree is written by hand: BuildRenderTree hands off to RenderContent, which
 * shows one of three states (progress bar, empty panel or table) based on the shared `_loading`
 * flag and `_targets` list. ReloadAsync is the only place those two fields change; it runs on
 * first init, from the Refresh button, after the create dialog closes and after a successful
 * delete. Creating and deleting both go through MudBlazor dialogs, and neither edits `_targets`
 * directly; both rely on a fresh reload instead.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Components.Dialogs;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Proxy;

/// <summary>
/// Reverse-proxy targets — a list of subdomains the proxy forwards to another
/// host and port. Backed by <see cref="ProxyTargetService"/>. Admin-only.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/proxy-targets")]
public class ProxyTargets : ComponentBase
{
    /// <summary>
    /// The framework fills these injected properties before any lifecycle method or render runs, so
    /// the `null!` initialisers only keep the compiler's nullability checks quiet and are never
    /// seen as null here.
    /// </summary>
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    [Inject] private ILogger<ProxyTargets> Logger { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ProxyTargetService Service { get; set; } = null!;

    /// <summary>
    /// Starts true because Blazor renders once while OnInitializedAsync is still awaiting
    /// ListAsync; with false, that first render would briefly show the empty-state panel instead of
    /// the progress bar.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// ReloadAsync replaces this list as a whole rather than changing it in place, and RenderTable
    /// passes this same reference to the table as its Items.
    /// </summary>
    private List<ProxyTarget> _targets = [];

    /// <summary>
    /// The sequence numbers are hard-coded literals so that Blazor's diffing can match frames
    /// between renders. They must stay constant and unique within each builder, so leave existing
    /// numbers as they are when adding frames and pick new, unused ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, Loc["ProxyTargetsTitle"])));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenComponent<MudContainer>(4);
        builder.AddComponentParameter(5, "MaxWidth", MaxWidth.Large);
        builder.AddComponentParameter(6, "Class", "pa-4");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Header and intro alert always render; then `_loading` is checked before the count, so an
    /// empty list during a load shows the bar, not the empty panel.
    /// </summary>
    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(8);
        builder.AddComponentParameter(9, "Row", true);
        builder.AddComponentParameter(10, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(11, "Spacing", 2);
        builder.AddComponentParameter(12, "Class", "mb-4");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)RenderHeader);
        builder.CloseComponent();
        builder.AddMarkupContent(49, "\n\n    ");

        builder.OpenComponent<MudAlert>(50);
        builder.AddComponentParameter(51, "Severity", Severity.Info);
        builder.AddComponentParameter(52, "Class", "mb-3");
        builder.AddComponentParameter(53, "Variant", Variant.Outlined);
        builder.AddAttribute(54, "ChildContent", (RenderFragment)(b => b.AddContent(55, Loc["ProxyTargetsIntro"])));
        builder.CloseComponent();

        // Exactly one branch renders: loading bar, empty panel when the loaded list has zero
        // items, or the table.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(56);
            builder.AddComponentParameter(57, "Indeterminate", true);
            builder.AddComponentParameter(58, "Color", Color.Primary);
            builder.CloseComponent();
        }
        else if (_targets.Count == 0)
        {
            builder.OpenComponent<MudPaper>(59);
            builder.AddComponentParameter(60, "Class", "pa-6");
            builder.AddComponentParameter(61, "Elevation", 0);
            builder.AddComponentParameter(62, "Style", "text-align:center; border:1px dashed #555;");
            builder.AddAttribute(63, "ChildContent", (RenderFragment)RenderEmpty);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudPaper>(90);
            builder.AddComponentParameter(91, "Elevation", 0);
            builder.AddComponentParameter(92, "Style", "border:1px solid #333;");
            builder.AddAttribute(93, "ChildContent", (RenderFragment)RenderTable);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// The header row holds an icon, the title and subtitle block, a spacer that pushes the two
    /// buttons to the right, then New and Refresh.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudIcon>(14);
        builder.AddComponentParameter(15, "Icon", Icons.Material.Filled.Router);
        builder.AddComponentParameter(16, "Color", Color.Primary);
        builder.AddComponentParameter(17, "Size", Size.Large);
        builder.CloseComponent();
        builder.AddMarkupContent(18, "\n        ");

        builder.OpenElement(19, "div");
        builder.OpenComponent<MudText>(20);
        builder.AddComponentParameter(21, "Typo", Typo.h5);
        builder.AddComponentParameter(22, "Style", "font-weight:600;");
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(b => b.AddContent(24, Loc["ProxyTargetsTitle"])));
        builder.CloseComponent();
        builder.AddMarkupContent(25, "\n            ");
        builder.OpenComponent<MudText>(26);
        builder.AddComponentParameter(27, "Typo", Typo.body2);
        builder.AddComponentParameter(28, "Color", Color.Secondary);
        builder.AddAttribute(29, "ChildContent", (RenderFragment)(b => b.AddContent(30, Loc["ProxyTargetsSubtitle"])));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n        ");

        builder.OpenComponent<MudSpacer>(32);
        builder.CloseComponent();
        builder.AddMarkupContent(33, "\n        ");

        builder.OpenComponent<MudButton>(34);
        builder.AddComponentParameter(35, "Variant", Variant.Filled);
        builder.AddComponentParameter(36, "Color", Color.Primary);
        builder.AddComponentParameter(37, "StartIcon", Icons.Material.Filled.Add);
        // Creating the callback with `this` as receiver makes the page re-render when the handler
        // finishes, so the list reloaded by OpenCreateDialog appears without an explicit
        // StateHasChanged.
        builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateDialog));
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(b => b.AddContent(40, Loc["ProxyTargetsNew"])));
        builder.CloseComponent();
        builder.AddMarkupContent(41, "\n        ");

        builder.OpenComponent<MudButton>(42);
        builder.AddComponentParameter(43, "Variant", Variant.Outlined);
        builder.AddComponentParameter(44, "Color", Color.Default);
        builder.AddComponentParameter(45, "StartIcon", Icons.Material.Filled.Refresh);
        // Refresh calls ReloadAsync directly. Because the handler is async, ComponentBase renders
        // once while it awaits, which shows the progress bar, and renders again when it completes.
        builder.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
        builder.AddAttribute(47, "ChildContent", (RenderFragment)(b => b.AddContent(48, Loc["Refresh"])));
        builder.CloseComponent();
    }

    /// <summary>
    /// The empty state repeats the New button with the same handler, so a target can be created
    /// without reaching for the header.
    /// </summary>
    private void RenderEmpty(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudIcon>(64);
        builder.AddComponentParameter(65, "Icon", Icons.Material.Filled.Router);
        builder.AddComponentParameter(66, "Size", Size.Large);
        builder.AddComponentParameter(67, "Color", Color.Default);
        builder.CloseComponent();
        builder.AddMarkupContent(68, "\n            ");

        builder.OpenComponent<MudText>(69);
        builder.AddComponentParameter(70, "Typo", Typo.h6);
        builder.AddComponentParameter(71, "Class", "mt-2");
        builder.AddAttribute(72, "ChildContent", (RenderFragment)(b => b.AddContent(73, Loc["ProxyTargetsEmpty"])));
        builder.CloseComponent();
        builder.AddMarkupContent(74, "\n            ");

        builder.OpenComponent<MudText>(75);
        builder.AddComponentParameter(76, "Typo", Typo.body2);
        builder.AddComponentParameter(77, "Color", Color.Secondary);
        builder.AddComponentParameter(78, "Class", "mt-1");
        builder.AddAttribute(79, "ChildContent", (RenderFragment)(b => b.AddContent(80, Loc["ProxyTargetsEmptyHelp"])));
        builder.CloseComponent();
        builder.AddMarkupContent(81, "\n            ");

        builder.OpenComponent<MudButton>(82);
        builder.AddComponentParameter(83, "Variant", Variant.Filled);
        builder.AddComponentParameter(84, "Color", Color.Primary);
        builder.AddComponentParameter(85, "Class", "mt-3");
        builder.AddComponentParameter(86, "StartIcon", Icons.Material.Filled.Add);
        builder.AddComponentParameter(87, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateDialog));
        builder.AddAttribute(88, "ChildContent", (RenderFragment)(b => b.AddContent(89, Loc["ProxyTargetsNew"])));
        builder.CloseComponent();
    }

    /// <summary>
    /// RowTemplate turns each item into a fragment that calls RenderRow with that item, so every
    /// cell built there closes over its own target.
    /// </summary>
    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTable<ProxyTarget>>(94);
        builder.AddComponentParameter(95, "Items", _targets);
        builder.AddComponentParameter(96, "Hover", true);
        builder.AddComponentParameter(97, "Dense", true);
        builder.AddComponentParameter(98, "Striped", true);
        builder.AddComponentParameter(99, "HeaderContent", (RenderFragment)RenderTableHeader);
        builder.AddComponentParameter(113, "RowTemplate", (RenderFragment<ProxyTarget>)(target => b => RenderRow(b, target)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Four header cells, the last one blank over the action column; the count must match the four
    /// MudTd cells RenderRow emits or columns will misalign.
    /// </summary>
    private void RenderTableHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTh>(100);
        builder.AddAttribute(101, "ChildContent", (RenderFragment)(b => b.AddContent(102, Loc["ProxyTargetsColName"])));
        builder.CloseComponent();
        builder.AddMarkupContent(103, "\n                    ");
        builder.OpenComponent<MudTh>(104);
        builder.AddAttribute(105, "ChildContent", (RenderFragment)(b => b.AddContent(106, Loc["ProxyTargetsColSubdomain"])));
        builder.CloseComponent();
        builder.AddMarkupContent(107, "\n                    ");
        builder.OpenComponent<MudTh>(108);
        builder.AddAttribute(109, "ChildContent", (RenderFragment)(b => b.AddContent(110, Loc["ProxyTargetsColTarget"])));
        builder.CloseComponent();
        builder.AddMarkupContent(111, "\n                    ");
        builder.OpenComponent<MudTh>(112);
        builder.CloseComponent();
    }

    /// <summary>
    /// Cells in order: name with slug underneath as a caption, the Fqdn, host and port, then the
    /// open and delete buttons.
    /// </summary>
    private void RenderRow(RenderTreeBuilder builder, ProxyTarget target)
    {
        builder.OpenComponent<MudTd>(114);
        builder.AddAttribute(115, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudText>(116);
            b.AddComponentParameter(117, "Typo", Typo.body2);
            b.AddAttribute(118, "ChildContent", (RenderFragment)(t => t.AddContent(119, target.Name)));
            b.CloseComponent();
            b.AddMarkupContent(120, "\n                        ");
            b.OpenComponent<MudText>(121);
            b.AddComponentParameter(122, "Typo", Typo.caption);
            b.AddComponentParameter(123, "Color", Color.Secondary);
            b.AddAttribute(124, "ChildContent", (RenderFragment)(t => t.AddContent(125, target.Slug)));
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(126, "\n                    ");

        builder.OpenComponent<MudTd>(127);
        builder.AddAttribute(128, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(129, "code");
            b.AddContent(130, target.Fqdn);
            b.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(131, "\n                    ");

        builder.OpenComponent<MudTd>(132);
        builder.AddAttribute(133, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(134, "code");
            // Host, colon and port go in as three separate content frames inside one code element;
            // host "app01" with port 8080 shows as app01:8080.
            b.AddContent(135, target.TargetHost);
            b.AddContent(136, ":");
            b.AddContent(137, target.TargetPort);
            b.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(138, "\n                    ");

        builder.OpenComponent<MudTd>(139);
        builder.AddAttribute(140, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudIconButton>(141);
            b.AddComponentParameter(142, "Icon", Icons.Material.Filled.OpenInNew);
            // The link is always https plus the Fqdn, whatever the target's own port, and `_blank`
            // opens it in a new tab.
            b.AddComponentParameter(143, "Href", "https://" + target.Fqdn);
            b.AddComponentParameter(144, "Target", "_blank");
            b.AddComponentParameter(145, "Title", Loc["ProxyTargetsOpen"]);
            b.CloseComponent();
            b.AddMarkupContent(146, "\n                        ");
            b.OpenComponent<MudIconButton>(147);
            b.AddComponentParameter(148, "Icon", Icons.Material.Filled.Delete);
            b.AddComponentParameter(149, "Color", Color.Error);
            // The lambda captures this row's target, so each delete button acts on its own entry
            // and not on the last row rendered.
            b.AddComponentParameter(150, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteTarget(target)));
            b.AddComponentParameter(151, "Title", Loc["ProxyTargetsDelete"]);
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Loads the list once when the component is first initialised; later loads come only from the
    /// handlers below.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await ReloadAsync();
    }

    /// <summary>
    /// Sets the loading flag, fetches the full list and always clears the flag in finally. Every
    /// exception is caught here, so callers never see a load failure.
    /// </summary>
    private async Task ReloadAsync()
    {
        _loading = true;
        try
        {
            _targets = await Service.ListAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "ProxyTargets: failed to load targets");
            // Besides logging, the failure is passed to the user error handler with a localized
            // message, a source tag and the exception text.
            ErrorHandler.Report(Loc["ProxyTargetsLoadError"], "ProxyTargets.ReloadAsync", ex.Message, null);
            // Dropping the old rows on failure makes the page show the empty state instead of a
            // stale list that might no longer match the server.
            _targets = [];
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>Opens the "New target" dialog and reloads once it closes.</summary>
    private async Task OpenCreateDialog()
    {
        // The dialog's result is awaited but not inspected, so the list reloads whether the user
        // saved or cancelled.
        var dialog = await DialogService.ShowAsync<ProxyTargetDialog>(Loc["ProxyTargetsNew"],
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        await dialog.Result;
        await ReloadAsync();
    }

    /// <summary>
    /// Asks for confirmation and deletes only if the dialog comes back not cancelled; on success it
    /// shows a snackbar and reloads, on failure it logs and reports.
    /// </summary>
    private async Task DeleteTarget(ProxyTarget target)
    {
        // The message is formatted with the target's name and Fqdn, and ConfirmText supplies the
        // localized word passed to the confirm dialog.
        var parameters = new DialogParameters<BradeTro.Web.Components.Dialogs.ConfirmDialog>
        {
            { x => x.Message, Loc["ProxyTargetsDeleteConfirm", target.Name, target.Fqdn] },
            { x => x.ConfirmText, Loc["ProxyTargetsDeleteConfirmWord"] }
        };
        var dialog = await DialogService.ShowAsync<BradeTro.Web.Components.Dialogs.ConfirmDialog>(Loc["ProxyTargetsDeleteTitle"], parameters);
        var result = await dialog.Result;
        // A null result counts as a cancel through `?? true`, so nothing is deleted unless the
        // dialog explicitly returns a non-cancelled result.
        if (result?.Canceled ?? true) return;

        try
        {
            // Deletes by Id. The snackbar and reload happen only after DeleteAsync returns; if it
            // throws, the list is not reloaded and the row stays visible.
            await Service.DeleteAsync(target.Id);
            Snackbar.Add(Loc["ProxyTargetsDeleted", target.Name], Severity.Success);
            // ReloadAsync handles its own errors, so a load failure here is reported by
            // ReloadAsync itself and never reaches the catch below.
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            // The slug is logged as a structured property so the failing target can be identified
            // in the logs.
            Logger.LogError(ex, "ProxyTargets: failed to delete {Slug}", target.Slug);
            // The report uses its own localized message and the source tag
            // "ProxyTargets.DeleteTarget", keeping it apart from load failures.
            ErrorHandler.Report(Loc["ProxyTargetsDeleteFailed"], "ProxyTargets.DeleteTarget", ex.Message, null);
        }
    }
}
