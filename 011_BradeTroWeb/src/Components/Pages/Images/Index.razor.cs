/*
 * Renders the admin image page by hand through a RenderTreeBuilder and drives the Docker runtime
 * service from its event handlers. BuildRenderTree draws a banner, an alert, a header, two tabs
 * and two dialogs, all from component fields. Handlers change those fields and usually end in
 * RefreshAll, which pings the daemon, relists images as one row per tag and recounts untagged
 * images. Pulls compare the image ID before and after the pull to report an update and retag the
 * old ID for rollback. Every pull outcome is written to ImageSourceStore, whose entries feed the
 * recent-pulls chips and the per-image sources dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelneVex.Platform.Services.Container;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services;
using BradeTro.Web.Services.Identity;
using MudBlazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BradeTro.Web.Components.Pages.Images;

/// <summary>
/// Only users who meet the AdminOnly policy reach this component; it is routed at /admin/images and
/// builds its markup in code instead of a .razor template.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/images")]
public class Index : ComponentBase
{
    [Inject] private IDockerRuntimeService Docker { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = null!;
    [Inject] private BradeTro.Web.Services.Portal.ILocalizationService Loc { get; set; } = null!;
    [Inject] private ToastService ToastService { get; set; } = null!;
    [Inject] private NavigationManager NavManager { get; set; } = null!;
    [Inject] private Microsoft.Extensions.Logging.ILogger<Index> Logger { get; set; } = null!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = null!;
    /// <summary>
    /// Store of known pull references per canonical image key. It feeds both the recent-pulls chip
    /// row and the sources dialog, and receives a success or failure record after every pull made
    /// from this page.
    /// </summary>
    [Inject] private ImageSourceStore ImageSources { get; set; } = null!;

    private List<LocalImageRow> _localImages = new();
    private int _unusedImageCount;
    /// <summary>
    /// True while a refresh or prune runs; it disables the header buttons and, while the list is
    /// still empty, replaces the table with a progress bar.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Two-way bound to the pull text field; it is cleared only after a successful pull, so a
    /// failed reference stays in the box for correction.
    /// </summary>
    private string _pullReference = "";
    /// <summary>
    /// Tri-state daemon status: null until the first ping finishes, false when the ping did not
    /// succeed, true when it did. The red alert appears only on an explicit false.
    /// </summary>
    private bool? _dockerReady;
    /// <summary>
    /// Set for the whole of a pull so the Pull button is disabled and the spinner is shown.
    /// </summary>
    private bool _pulling;

    private readonly DialogOptions _inspectDialogOptions = new() { FullWidth = true, MaxWidth = MaxWidth.ExtraLarge };
    private readonly DialogOptions _sourcesDialogOptions = new() { FullWidth = true, MaxWidth = MaxWidth.ExtraLarge };
    /// <summary>
    /// Index of the selected tab: 0 is Local and 1 is Upload. Both the tab strip and
    /// HandleTarballLoaded write it.
    /// </summary>
    private int _activeTab;
    private bool _inspectDialogVisible;
    /// <summary>
    /// Null while an inspect call is running; the dialog draws a progress bar until it is set.
    /// </summary>
    private InspectResult? _inspectResult;
    private bool _sourcesDialogVisible;
    /// <summary>
    /// Row the sources dialog was opened for. While it is null the dialog body renders nothing.
    /// </summary>
    private LocalImageRow? _sourcesDialogRow;
    /// <summary>
    /// Canonical key under which every add, remove and rename in the dialog is stored. It is
    /// computed once when the dialog opens.
    /// </summary>
    private string _sourcesDialogCanonicalRef = "";
    /// <summary>
    /// Sources for the current canonical key, already sorted by LoadOrderedSources; reloaded after
    /// every change.
    /// </summary>
    private List<ImageSourceRecord> _sourcesDialogSources = new();
    private string _sourcesDialogAddRef = "";
    /// <summary>
    /// Reference being edited; a non-null value makes the edit row appear above the list.
    /// </summary>
    private string? _sourcesDialogEditingRef;
    private string _sourcesDialogEditNewRef = "";
    private List<ImageSourceRecord> _recentPulls = new();
    /// <summary>
    /// Absolute same-origin URL from the returnUrl query value, or null when it was absent or
    /// rejected. A non-null value makes the banner with the back button appear.
    /// </summary>
    private string? _returnUrl;

    /// <summary>
    /// Builds the whole page. Each section is wrapped in its own region so its helper can number
    /// sequences from zero without clashing with its neighbours; the regions are drawn in page
    /// order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b =>
        {
            // The title is the localized page name followed by a fixed product suffix.
            b.AddContent(2, Loc["ImagesPageTitle"]);
            b.AddContent(3, " - MelneVex");
        }));
        builder.CloseComponent();

        builder.OpenRegion(10);
        RenderReturnBanner(builder);
        builder.CloseRegion();

        builder.OpenRegion(20);
        RenderDockerAlert(builder);
        builder.CloseRegion();

        builder.OpenRegion(30);
        RenderHeader(builder);
        builder.CloseRegion();

        builder.OpenRegion(40);
        RenderTabs(builder);
        builder.CloseRegion();

        builder.OpenRegion(50);
        RenderInspectDialog(builder);
        builder.CloseRegion();

        builder.OpenRegion(60);
        RenderSourcesDialog(builder);
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync()
    {
        // Honour an optional ?returnUrl=<path> deep link. When present, we
        // show an extra "Back to install" affordance so the operator can
        // return to whatever page redirected them here.
        try
        {
            // Any failure to parse the current URI or its query is caught below, leaving
            // _returnUrl null so the banner is simply not shown.
            var uri = new Uri(NavManager.Uri);
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
            // Passing the raw value through ToLocalUrl means only a URL on this app's own scheme
            // and host is kept.
            _returnUrl = ToLocalUrl(query["returnUrl"]);
        }
        catch
        {
            // ignore — return URL is optional
        }

        // The image list is loaded before the recent pulls; both must be filled before the first
        // full render shows them.
        await RefreshAll();
        RefreshRecentPulls();
    }

    /// <summary>
    /// Draws the info banner with a back button. It is drawn only when a return URL survived
    /// validation.
    /// </summary>
    private void RenderReturnBanner(RenderTreeBuilder builder)
    {
        if (string.IsNullOrEmpty(_returnUrl)) return;

        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Severity", Severity.Info);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddComponentParameter(3, "Variant", Variant.Filled);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(b1 =>
        {
            b1.OpenComponent<MudStack>(5);
            b1.AddComponentParameter(6, "Row", true);
            b1.AddComponentParameter(7, "AlignItems", AlignItems.Center);
            b1.AddComponentParameter(8, "Justify", Justify.SpaceBetween);
            b1.AddComponentParameter(9, "Wrap", Wrap.Wrap);
            b1.AddAttribute(10, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<MudStack>(11);
                b2.AddComponentParameter(12, "Row", true);
                b2.AddComponentParameter(13, "AlignItems", AlignItems.Center);
                b2.AddComponentParameter(14, "Spacing", 2);
                b2.AddAttribute(15, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenComponent<MudIcon>(16);
                    b3.AddComponentParameter(17, "Icon", Icons.Material.Filled.History);
                    b3.CloseComponent();
                    AddText(b3, 18, Typo.body2, "Upload the missing tarball(s) on the Upload tab, then return to your install.");
                }));
                b2.CloseComponent();

                b2.OpenComponent<MudButton>(30);
                b2.AddComponentParameter(31, "Variant", Variant.Filled);
                b2.AddComponentParameter(32, "Color", Color.Primary);
                b2.AddComponentParameter(33, "Size", Size.Small);
                b2.AddComponentParameter(34, "StartIcon", Icons.Material.Filled.ArrowBack);
                // The button calls ReturnToInstall, which validates the stored URL again before
                // navigating.
                b2.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReturnToInstall));
                b2.AddAttribute(36, "ChildContent", (RenderFragment)(b3 => b3.AddContent(37, "Back to install")));
                b2.CloseComponent();
            }));
            b1.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the error alert only when the last ping explicitly failed. Null means no ping has
    /// finished yet, so nothing is drawn during the first load.
    /// </summary>
    private void RenderDockerAlert(RenderTreeBuilder builder)
    {
        if (_dockerReady != false) return;

        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Severity", Severity.Error);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddComponentParameter(3, "Icon", Icons.Material.Filled.Error);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(b1 =>
        {
            b1.OpenComponent<MudStack>(6);
            b1.AddComponentParameter(7, "Row", true);
            b1.AddComponentParameter(8, "AlignItems", AlignItems.Center);
            b1.AddComponentParameter(9, "Justify", Justify.SpaceBetween);
            b1.AddComponentParameter(10, "Spacing", 2);
            b1.AddComponentParameter(11, "Wrap", Wrap.Wrap);
            b1.AddAttribute(12, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<MudText>(13);
                b2.AddAttribute(14, "ChildContent", (RenderFragment)(b3 =>
                {
                    // Fixed markup with no user input: a bold heading and the shell command that
                    // enables and starts the Docker service.
                    b3.AddMarkupContent(15, "<b>Docker daemon is not reachable.</b>\n                Fix: ");
                    b3.AddMarkupContent(16, "<code>sudo systemctl enable --now docker</code>");
                }));
                b2.CloseComponent();

                b2.OpenComponent<MudButton>(20);
                b2.AddComponentParameter(21, "Variant", Variant.Outlined);
                b2.AddComponentParameter(22, "Color", Color.Error);
                b2.AddComponentParameter(23, "Size", Size.Small);
                b2.AddComponentParameter(24, "StartIcon", Icons.Material.Filled.Refresh);
                // Retries the whole ping and list cycle; if the daemon is now up, this alert
                // disappears on the next render.
                b2.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAll));
                b2.AddAttribute(26, "ChildContent", (RenderFragment)(b3 => b3.AddContent(27, Loc["Refresh"])));
                b2.CloseComponent();
            }));
            b1.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the title block on the left and, on the right, the daemon status chip, the optional
    /// prune button and the refresh button.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(3, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(4, "Class", "mb-4");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(b1 =>
        {
            b1.OpenComponent<MudStack>(6);
            b1.AddComponentParameter(7, "Spacing", 0);
            b1.AddAttribute(8, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<MudText>(9);
                b2.AddComponentParameter(10, "Typo", Typo.h4);
                b2.AddAttribute(11, "ChildContent", (RenderFragment)(b3 => b3.AddContent(12, Loc["ImagesPageTitle"])));
                b2.CloseComponent();

                b2.OpenComponent<MudText>(13);
                b2.AddComponentParameter(14, "Typo", Typo.body2);
                b2.AddComponentParameter(15, "Color", Color.Default);
                b2.AddAttribute(16, "ChildContent", (RenderFragment)(b3 => b3.AddContent(17, Loc["ImagesPageSubtitle"])));
                b2.CloseComponent();
            }));
            b1.CloseComponent();

            b1.OpenComponent<MudStack>(20);
            b1.AddComponentParameter(21, "Row", true);
            b1.AddComponentParameter(22, "Spacing", 2);
            b1.AddAttribute(23, "ChildContent", (RenderFragment)(b2 =>
            {
                // Null is read as false, so the chip says "Docker Not Found" until the first ping
                // completes.
                var ready = _dockerReady.GetValueOrDefault();

                b2.OpenComponent<MudChip<string>>(24);
                b2.AddComponentParameter(25, "Color", ready ? Color.Success : Color.Error);
                b2.AddComponentParameter(26, "Size", Size.Small);
                b2.AddAttribute(27, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenComponent<MudIcon>(28);
                    b3.AddComponentParameter(29, "Icon", ready ? Icons.Material.Filled.CheckCircle : Icons.Material.Filled.Error);
                    b3.AddComponentParameter(30, "Size", Size.Small);
                    b3.AddComponentParameter(31, "Class", "mr-1");
                    b3.CloseComponent();
                    b3.AddContent(32, ready ? "Docker Ready" : "Docker Not Found");
                }));
                b2.CloseComponent();

                // The prune button appears only when RefreshAll counted at least one untagged
                // image.
                if (_unusedImageCount > 0)
                {
                    b2.OpenComponent<MudTooltip>(40);
                    b2.AddComponentParameter(41, "Text", "Remove all <none>:<none> images in one click. Equivalent to 'docker image prune'.");
                    b2.AddAttribute(42, "ChildContent", (RenderFragment)(b3 =>
                    {
                        b3.OpenComponent<MudButton>(43);
                        b3.AddComponentParameter(44, "Variant", Variant.Outlined);
                        b3.AddComponentParameter(45, "Color", Color.Warning);
                        b3.AddComponentParameter(46, "StartIcon", Icons.Material.Filled.CleaningServices);
                        b3.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteUnusedAsync));
                        // Disabled during refresh or prune so a second prune cannot start while
                        // one is running.
                        b3.AddComponentParameter(48, "Disabled", _loading);
                        b3.AddAttribute(49, "ChildContent", (RenderFragment)(b4 =>
                        {
                            b4.AddContent(50, "Delete unused (");
                            b4.AddContent(51, _unusedImageCount);
                            b4.AddContent(52, ")");
                        }));
                        b3.CloseComponent();
                    }));
                    b2.CloseComponent();
                }

                b2.OpenComponent<MudButton>(60);
                b2.AddComponentParameter(61, "Variant", Variant.Outlined);
                b2.AddComponentParameter(62, "Color", Color.Primary);
                b2.AddComponentParameter(63, "StartIcon", Icons.Material.Filled.Refresh);
                b2.AddComponentParameter(64, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAll));
                b2.AddComponentParameter(65, "Disabled", _loading);
                b2.AddAttribute(66, "ChildContent", (RenderFragment)(b3 => b3.AddContent(67, Loc["Refresh"])));
                b2.CloseComponent();
            }));
            b1.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Two panels sharing one tab strip. ActivePanelIndex is bound both ways to _activeTab so code
    /// can switch tabs, as HandleTarballLoaded does after an upload.
    /// </summary>
    private void RenderTabs(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTabs>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddComponentParameter(2, "Rounded", true);
        builder.AddComponentParameter(3, "ApplyEffectsToContainer", true);
        builder.AddComponentParameter(4, "Class", "mb-4");
        builder.AddComponentParameter(5, "ActivePanelIndex", _activeTab);
        builder.AddComponentParameter(6, "ActivePanelIndexChanged", EventCallback.Factory.Create<int>(this, value => _activeTab = value));
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(b1 =>
        {
            b1.OpenComponent<MudTabPanel>(8);
            b1.AddComponentParameter(9, "Text", "Local");
            b1.AddComponentParameter(10, "Icon", Icons.Material.Filled.PhotoLibrary);
            b1.AddAttribute(11, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenRegion(12);
                RenderLocalTab(b2);
                b2.CloseRegion();
            }));
            b1.CloseComponent();

            b1.OpenComponent<MudTabPanel>(20);
            b1.AddComponentParameter(21, "Text", "Upload");
            b1.AddComponentParameter(22, "Icon", Icons.Material.Filled.CloudUpload);
            b1.AddAttribute(23, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenRegion(24);
                RenderUploadTab(b2);
                b2.CloseRegion();
            }));
            b1.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the pull box, the chip row of recent pulls when there are any, and a card holding the
    /// image table with its count in the header.
    /// </summary>
    private void RenderLocalTab(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddComponentParameter(2, "Class", "mb-4");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b1 =>
        {
            b1.OpenComponent<MudCardContent>(4);
            b1.AddAttribute(5, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<MudStack>(6);
                b2.AddComponentParameter(7, "Row", true);
                b2.AddComponentParameter(8, "AlignItems", AlignItems.Center);
                b2.AddComponentParameter(9, "Spacing", 2);
                b2.AddComponentParameter(10, "Wrap", Wrap.Wrap);
                b2.AddAttribute(11, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenComponent<MudTextField<string>>(12);
                    b3.AddComponentParameter(13, "Value", _pullReference);
                    // Every edit writes straight into _pullReference, which the Disabled check on
                    // the Pull button reads on the next render.
                    b3.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _pullReference = v));
                    b3.AddComponentParameter(15, "Placeholder", "registry.example.com/org/app:tag");
                    b3.AddComponentParameter(16, "Label", "Pull image");
                    b3.AddComponentParameter(17, "Variant", Variant.Outlined);
                    b3.AddComponentParameter(18, "Size", "Size.Small");
                    b3.AddComponentParameter(19, "Style", "min-width: 320px; flex: 1;");
                    // Enter in the field starts a pull through OnPullKeyUp, the same path the
                    // button uses.
                    b3.AddComponentParameter(20, "OnKeyUp", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnPullKeyUp));
                    b3.CloseComponent();

                    b3.OpenComponent<MudButton>(21);
                    b3.AddComponentParameter(22, "Variant", Variant.Filled);
                    b3.AddComponentParameter(23, "Color", Color.Primary);
                    b3.AddComponentParameter(24, "StartIcon", Icons.Material.Filled.Download);
                    // A whitespace-only reference keeps the button disabled, and PullImageAsync
                    // itself also returns early on an empty reference.
                    b3.AddComponentParameter(25, "Disabled", _pulling || string.IsNullOrWhiteSpace(_pullReference));
                    b3.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PullImageAsync));
                    b3.AddAttribute(27, "ChildContent", (RenderFragment)(b4 => b4.AddContent(28, "Pull")));
                    b3.CloseComponent();

                    if (_pulling)
                    {
                        b3.OpenComponent<MudProgressCircular>(29);
                        b3.AddComponentParameter(30, "Size", Size.Small);
                        b3.AddComponentParameter(31, "Indeterminate", true);
                        b3.CloseComponent();
                    }
                }));
                b2.CloseComponent();
            }));
            b1.CloseComponent();
        }));
        builder.CloseComponent();

        // The chip row is omitted entirely when the store returned no recent entries.
        if (_recentPulls.Count > 0)
        {
            builder.OpenComponent<MudStack>(40);
            builder.AddComponentParameter(41, "Row", true);
            builder.AddComponentParameter(42, "AlignItems", AlignItems.Center);
            builder.AddComponentParameter(43, "Spacing", 1);
            builder.AddComponentParameter(44, "Wrap", Wrap.Wrap);
            builder.AddComponentParameter(45, "Class", "mb-3");
            builder.AddAttribute(46, "ChildContent", (RenderFragment)(b1 =>
            {
                b1.OpenComponent<MudText>(47);
                b1.AddComponentParameter(48, "Typo", Typo.caption);
                b1.AddComponentParameter(49, "Color", Color.Secondary);
                b1.AddAttribute(50, "ChildContent", (RenderFragment)(b2 => b2.AddContent(51, "Recent pulls:")));
                b1.CloseComponent();

                // The chips keep the store's order; a failed source is coloured as an error, and
                // clicking any chip pulls that exact reference again through PullSourceAsync.
                foreach (var src in _recentPulls)
                {
                    b1.OpenComponent<MudChip<string>>(52);
                    b1.AddComponentParameter(53, "Size", Size.Small);
                    b1.AddComponentParameter(54, "Color", src.State == ImageSourceState.Failed ? Color.Error : Color.Default);
                    b1.AddComponentParameter(55, "Variant", Variant.Outlined);
                    b1.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PullSourceAsync(src.Ref)));
                    b1.AddAttribute(57, "ChildContent", (RenderFragment)(b2 => b2.AddContent(58, src.Ref)));
                    b1.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudCard>(60);
        builder.AddComponentParameter(61, "Elevation", 2);
        builder.AddAttribute(62, "ChildContent", (RenderFragment)(b1 =>
        {
            b1.OpenComponent<MudCardHeader>(63);
            b1.AddAttribute(64, "CardHeaderAvatar", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<MudAvatar>(65);
                b2.AddComponentParameter(66, "Color", Color.Info);
                b2.AddComponentParameter(67, "Variant", Variant.Outlined);
                b2.AddAttribute(68, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenComponent<MudIcon>(69);
                    b3.AddComponentParameter(70, "Icon", Icons.Material.Filled.PhotoLibrary);
                    b3.CloseComponent();
                }));
                b2.CloseComponent();
            }));
            b1.AddAttribute(71, "CardHeaderContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<MudText>(72);
                b2.AddComponentParameter(73, "Typo", Typo.h6);
                // The header count is the number of rows, not of images, so one image with three
                // tags counts as three.
                b2.AddAttribute(74, "ChildContent", (RenderFragment)(b3 => b3.AddContent(75, Loc.Format("LocalImagesCount", _localImages.Count))));
                b2.CloseComponent();
            }));
            b1.CloseComponent();

            b1.OpenComponent<MudCardContent>(76);
            b1.AddAttribute(77, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenRegion(78);
                RenderImageTable(b2);
                b2.CloseRegion();
            }));
            b1.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows a progress bar on the first load, an info alert when the list is empty, and otherwise
    /// a paged table with four actions per row.
    /// </summary>
    private void RenderImageTable(RenderTreeBuilder builder)
    {
        // The progress bar is shown only when no rows exist yet; during a later refresh the old
        // rows stay visible instead of flickering away.
        if (_loading && _localImages.Count == 0)
        {
            builder.OpenComponent<MudProgressLinear>(0);
            builder.AddComponentParameter(1, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        if (!_localImages.Any())
        {
            builder.OpenComponent<MudAlert>(2);
            builder.AddComponentParameter(3, "Severity", Severity.Info);
            builder.AddComponentParameter(4, "Dense", true);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(b1 =>
            {
                b1.AddContent(6, "No local images. ");
                b1.AddContent(7, Loc["ImagesNoPullHelp"]);
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudTable<LocalImageRow>>(10);
        builder.AddComponentParameter(11, "Items", _localImages);
        builder.AddComponentParameter(12, "Hover", true);
        builder.AddComponentParameter(13, "Dense", true);
        builder.AddComponentParameter(14, "Striped", true);
        builder.AddComponentParameter(15, "RowsPerPage", 15);
        builder.AddAttribute(16, "HeaderContent", (RenderFragment)(h =>
        {
            AddTh(h, 0, "Repository");
            AddTh(h, 10, "Tag");
            AddTh(h, 20, "Image ID");
            AddTh(h, 30, "Size");
            AddTh(h, 40, "Created");
            AddTh(h, 50, "Actions", "width: 180px;");
        }));
        // Each row's cells are drawn with sequences spaced ten apart because AddCodeTd uses up to
        // five numbers above its start.
        builder.AddAttribute(17, "RowTemplate", (RenderFragment<LocalImageRow>)(row => r =>
        {
            AddCodeTd(r, 0, "Repository", row.Repository, "font-size: 12px;");
            AddCodeTd(r, 10, "Tag", row.Tag, "font-size: 12px;");
            // IDs longer than 12 characters are cut to their first 12 for display; the full ID is
            // still used by the actions through FullRef.
            AddCodeTd(r, 20, "Image ID", row.ImageId.Length > 12 ? row.ImageId.Substring(0, 12) : row.ImageId, "font-size: 11px;");

            r.OpenComponent<MudTd>(30);
            r.AddComponentParameter(31, "DataLabel", "Size");
            r.AddAttribute(32, "ChildContent", (RenderFragment)(c => c.AddContent(33, FormatSize(row.SizeBytes))));
            r.CloseComponent();

            r.OpenComponent<MudTd>(40);
            r.AddComponentParameter(41, "DataLabel", "Created");
            // Rows whose creation time could not be parsed carry DateTime.MinValue and print as
            // 0001-01-01 00:00.
            r.AddAttribute(42, "ChildContent", (RenderFragment)(c => c.AddContent(43, row.Created.ToString("yyyy-MM-dd HH:mm"))));
            r.CloseComponent();

            r.OpenComponent<MudTd>(50);
            r.AddAttribute(51, "ChildContent", (RenderFragment)(c =>
            {
                c.OpenComponent<MudStack>(52);
                c.AddComponentParameter(53, "Row", true);
                c.AddComponentParameter(54, "Spacing", 1);
                c.AddAttribute(55, "ChildContent", (RenderFragment)(s =>
                {
                    // Each action receives FullRef, which is the tag for tagged rows and the raw
                    // image ID for untagged ones, so inspect, copy and remove all work on untagged
                    // images too.
                    AddIconAction(s, 0, "Inspect image", Icons.Material.Filled.Info, Color.Default,
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => InspectImageAsync(row.FullRef)));
                    // The copied text is the CLI pull command for this row, which PullImageAsync
                    // accepts back because it strips that prefix.
                    AddIconAction(s, 10, "Copy pull command", Icons.Material.Filled.ContentCopy, Color.Default,
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyToClipboardAsync("docker pull " + row.FullRef)));
                    AddIconAction(s, 20, "Pull sources (registry URLs)", Icons.Material.Filled.CloudDownload, Color.Primary,
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenSourcesDialog(row)));
                    AddIconAction(s, 30, "Remove image", Icons.Material.Filled.Delete, Color.Error,
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveImageAsync(row.FullRef)));
                }));
                c.CloseComponent();
            }));
            r.CloseComponent();
        }));
        builder.AddAttribute(18, "PagerContent", (RenderFragment)(p =>
        {
            p.OpenComponent<MudTablePager>(0);
            // Page-size choices offered below the table; the table starts at 15 rows per page.
            p.AddComponentParameter(1, "PageSizeOptions", new[] { 10, 25, 50, 100 });
            p.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Hosts the shared tarball upload component. Its only link back to this page is the OnLoaded
    /// callback, which refreshes the image list.
    /// </summary>
    private void RenderUploadTab(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(b1 =>
        {
            b1.OpenComponent<MudCardHeader>(3);
            b1.AddAttribute(4, "CardHeaderAvatar", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<MudAvatar>(5);
                b2.AddComponentParameter(6, "Color", Color.Primary);
                b2.AddComponentParameter(7, "Variant", Variant.Outlined);
                b2.AddAttribute(8, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenComponent<MudIcon>(9);
                    b3.AddComponentParameter(10, "Icon", Icons.Material.Filled.CloudUpload);
                    b3.CloseComponent();
                }));
                b2.CloseComponent();
            }));
            b1.AddAttribute(11, "CardHeaderContent", (RenderFragment)(b2 =>
            {
                AddText(b2, 12, Typo.h6, "Upload tarball from this PC");
                AddText(b2, 20, Typo.caption, "Use this when pulling from a registry is not possible (offline LAN, firewall, private registry).");
            }));
            b1.CloseComponent();

            b1.OpenComponent<MudCardContent>(30);
            b1.AddAttribute(31, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<BradeTro.Web.Components.Shared.ImageTarballUpload>(32);
                b2.AddComponentParameter(33, "UploadLabel", "Choose tarball");
                // Enables the component's digest field, whose outcome is reported back through the
                // DigestMismatch and ComputedSha256Hex fields of the load result.
                b2.AddComponentParameter(34, "ShowDigestField", true);
                b2.AddComponentParameter(35, "OnLoaded",
                    EventCallback.Factory.Create<BradeTro.Web.Components.Shared.ImageTarballLoadResult>(this, HandleTarballLoaded));
                b2.CloseComponent();
            }));
            b1.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The inspect dialog has three states: hidden, open with a progress bar while _inspectResult
    /// is null, and open with the details once it is set.
    /// </summary>
    private void RenderInspectDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Options", _inspectDialogOptions);
        builder.AddComponentParameter(2, "Visible", _inspectDialogVisible);
        builder.AddComponentParameter(3, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _inspectDialogVisible = value));
        builder.AddAttribute(4, "TitleContent", (RenderFragment)(b1 => AddText(b1, 0, Typo.h6, "Image inspect")));
        builder.AddAttribute(5, "DialogContent", (RenderFragment)(b1 =>
        {
            if (_inspectResult is null)
            {
                b1.OpenComponent<MudProgressLinear>(0);
                b1.AddComponentParameter(1, "Indeterminate", true);
                b1.CloseComponent();
                return;
            }

            b1.OpenComponent<MudStack>(2);
            b1.AddComponentParameter(3, "Spacing", 2);
            b1.AddAttribute(4, "ChildContent", (RenderFragment)(b2 =>
            {
                // The null check above guarantees a result here, since both fragments are built in
                // the same render pass.
                var inspect = _inspectResult!.Inspect;

                AddText(b2, 0, Typo.subtitle2, "Reference");
                b2.OpenElement(10, "code");
                b2.AddContent(11, _inspectResult!.Reference);
                b2.CloseElement();

                AddText(b2, 20, Typo.subtitle2, "Image ID");
                b2.OpenElement(30, "code");
                b2.AddAttribute(31, "style", "word-break: break-all;");
                b2.AddContent(32, inspect.Id);
                b2.CloseElement();

                AddText(b2, 40, Typo.subtitle2, "Tags");
                // An image with no repository tags shows an italic placeholder instead of an empty
                // section.
                if (inspect.RepoTags.Count == 0)
                {
                    b2.OpenComponent<MudText>(50);
                    b2.AddComponentParameter(51, "Typo", Typo.body2);
                    b2.AddAttribute(52, "ChildContent", (RenderFragment)(b3 => b3.AddMarkupContent(53, "<i>(no tags)</i>")));
                    b2.CloseComponent();
                }
                else
                {
                    foreach (var tag in inspect.RepoTags)
                    {
                        b2.OpenElement(54, "code");
                        b2.AddContent(55, tag);
                        b2.CloseElement();
                    }
                }

                AddText(b2, 60, Typo.subtitle2, "Size");
                AddText(b2, 70, Typo.body2, FormatSize(inspect.SizeBytes));

                AddText(b2, 80, Typo.subtitle2, "Created");
                AddText(b2, 90, Typo.body2, inspect.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss zzz"));

                AddText(b2, 100, Typo.subtitle2, "Architecture / OS");
                b2.OpenComponent<MudText>(110);
                b2.AddComponentParameter(111, "Typo", Typo.body2);
                b2.AddAttribute(112, "ChildContent", (RenderFragment)(b3 =>
                {
                    // A missing architecture or operating system is shown as "?".
                    b3.AddContent(113, inspect.Architecture ?? "?");
                    b3.AddContent(114, " / ");
                    b3.AddContent(115, inspect.OperatingSystem ?? "?");
                }));
                b2.CloseComponent();

                // The labels section is left out when the image has no labels.
                if (inspect.Labels.Count > 0)
                {
                    AddText(b2, 120, Typo.subtitle2, "Labels");
                    b2.OpenComponent<MudPaper>(130);
                    b2.AddComponentParameter(131, "Class", "pa-2");
                    b2.AddComponentParameter(132, "Elevation", 0);
                    b2.AddComponentParameter(133, "Style", "background: var(--mud-palette-background-grey); font-family: monospace; font-size: 12px;");
                    b2.AddAttribute(134, "ChildContent", (RenderFragment)(b3 =>
                    {
                        foreach (var (key, value) in inspect.Labels)
                        {
                            b3.OpenElement(135, "div");
                            b3.AddContent(136, key);
                            b3.AddContent(137, " = ");
                            b3.AddContent(138, value);
                            b3.CloseElement();
                        }
                    }));
                    b2.CloseComponent();
                }
            }));
            b1.CloseComponent();
        }));
        builder.AddAttribute(6, "DialogActions", (RenderFragment)(b1 =>
        {
            b1.OpenComponent<MudButton>(0);
            // Closing only hides the dialog; the last result stays in the field until the next
            // inspect replaces it with null.
            b1.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _inspectDialogVisible = false; }));
            b1.AddAttribute(2, "ChildContent", (RenderFragment)(b2 => b2.AddContent(3, "Close")));
            b1.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the sources dialog: an optional edit row, the ordered source list with per-source
    /// actions, and an add row at the bottom. Every action works on _sourcesDialogCanonicalRef.
    /// </summary>
    private void RenderSourcesDialog(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Options", _sourcesDialogOptions);
        builder.AddComponentParameter(2, "Visible", _sourcesDialogVisible);
        builder.AddComponentParameter(3, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _sourcesDialogVisible = value));
        builder.AddAttribute(4, "DialogContent", (RenderFragment)(b1 =>
        {
            if (_sourcesDialogRow is null) return;

            b1.OpenComponent<MudText>(0);
            b1.AddComponentParameter(1, "Typo", Typo.subtitle2);
            b1.AddComponentParameter(2, "Class", "mb-1");
            b1.AddAttribute(3, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.AddMarkupContent(4, "Pull sources — ");
                b2.AddContent(5, _sourcesDialogCanonicalRef);
            }));
            b1.CloseComponent();

            b1.OpenComponent<MudText>(10);
            b1.AddComponentParameter(11, "Typo", Typo.caption);
            b1.AddComponentParameter(12, "Color", Color.Secondary);
            b1.AddComponentParameter(13, "Class", "mb-3");
            b1.AddAttribute(14, "ChildContent", (RenderFragment)(b2 => b2.AddContent(15,
                "The same image can live in several registries. Sources that worked are shown " +
                "first and reused automatically; failed ones are marked and never tried first " +
                "(you can still retry or remove them).")));
            b1.CloseComponent();

            // The edit row replaces nothing in the list; it sits above it and holds a copy of the
            // reference being changed.
            if (_sourcesDialogEditingRef != null)
            {
                b1.OpenComponent<MudStack>(20);
                b1.AddComponentParameter(21, "Row", true);
                b1.AddComponentParameter(22, "Spacing", 2);
                b1.AddComponentParameter(23, "Class", "mb-3");
                b1.AddComponentParameter(24, "AlignItems", AlignItems.Center);
                b1.AddAttribute(25, "ChildContent", (RenderFragment)(b2 =>
                {
                    b2.OpenComponent<MudTextField<string>>(26);
                    b2.AddComponentParameter(27, "Label", "Edit source URL");
                    b2.AddComponentParameter(28, "Variant", Variant.Outlined);
                    b2.AddComponentParameter(29, "Size", "Size.Small");
                    b2.AddComponentParameter(30, "Style", "flex:1;");
                    b2.AddComponentParameter(31, "Value", _sourcesDialogEditNewRef);
                    b2.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _sourcesDialogEditNewRef = v));
                    b2.AddComponentParameter(47, "Immediate", true);
                    b2.CloseComponent();

                    b2.OpenComponent<MudButton>(33);
                    b2.AddComponentParameter(34, "Variant", Variant.Filled);
                    b2.AddComponentParameter(35, "Color", Color.Primary);
                    b2.AddComponentParameter(36, "Size", Size.Small);
                    // Save stays disabled while the edited text is blank; SaveSourceEditAsync
                    // checks the same thing again after trimming.
                    b2.AddComponentParameter(37, "Disabled", string.IsNullOrWhiteSpace(_sourcesDialogEditNewRef));
                    b2.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSourceEditAsync));
                    b2.AddAttribute(39, "ChildContent", (RenderFragment)(b3 => b3.AddContent(40, "Save")));
                    b2.CloseComponent();

                    b2.OpenComponent<MudButton>(41);
                    b2.AddComponentParameter(42, "Variant", Variant.Outlined);
                    b2.AddComponentParameter(43, "Size", Size.Small);
                    b2.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSourceEdit));
                    b2.AddAttribute(45, "ChildContent", (RenderFragment)(b3 => b3.AddContent(46, "Cancel")));
                    b2.CloseComponent();
                }));
                b1.CloseComponent();
            }

            if (_sourcesDialogSources.Count == 0)
            {
                b1.OpenComponent<MudText>(50);
                b1.AddComponentParameter(51, "Typo", Typo.body2);
                b1.AddComponentParameter(52, "Color", Color.Secondary);
                b1.AddAttribute(53, "ChildContent", (RenderFragment)(b2 => b2.AddContent(54,
                    "No sources recorded yet — pull it below (it will be remembered) or add a source URL manually.")));
                b1.CloseComponent();
            }
            else
            {
                b1.OpenComponent<MudStack>(55);
                b1.AddComponentParameter(56, "Spacing", 1);
                b1.AddAttribute(57, "ChildContent", (RenderFragment)(b2 =>
                {
                    // Sequences restart at zero for every source; Blazor matches the repeated
                    // sequences by position within the loop.
                    foreach (var src in _sourcesDialogSources)
                    {
                        b2.OpenComponent<MudPaper>(0);
                        b2.AddComponentParameter(1, "Outlined", true);
                        b2.AddComponentParameter(2, "Elevation", 0);
                        b2.AddComponentParameter(3, "Class", "pa-2");
                        b2.AddComponentParameter(4, "Style", "display:flex; align-items:center; gap:8px;");
                        b2.AddAttribute(5, "ChildContent", (RenderFragment)(b3 =>
                        {
                            b3.OpenComponent<MudChip<string>>(0);
                            b3.AddComponentParameter(1, "Size", Size.Small);
                            // Success is shown green, Failed red and any other state in the
                            // default colour.
                            b3.AddComponentParameter(2, "Color", src.State == ImageSourceState.Success ? Color.Success
                                : src.State == ImageSourceState.Failed ? Color.Error : Color.Default);
                            b3.AddComponentParameter(3, "Variant", Variant.Outlined);
                            b3.AddAttribute(4, "ChildContent", (RenderFragment)(b4 => b4.AddContent(5, src.State)));
                            b3.CloseComponent();

                            // The tooltip shows the last error when there is one, otherwise the
                            // last-used time, and otherwise "never tried".
                            var tooltip = src.LastError
                                ?? (src.LastUsedAt.HasValue
                                    ? "last used " + src.LastUsedAt.Value.ToString("yyyy-MM-dd HH:mm")
                                    : "never tried");
                            b3.OpenComponent<MudTooltip>(10);
                            b3.AddComponentParameter(11, "Text", tooltip);
                            b3.AddAttribute(12, "ChildContent", (RenderFragment)(b4 =>
                            {
                                b4.OpenElement(13, "code");
                                b4.AddAttribute(14, "style", "font-size:11px; flex:1; overflow:hidden; text-overflow:ellipsis; white-space:nowrap;");
                                b4.AddContent(15, src.Ref);
                                b4.CloseElement();
                            }));
                            b3.CloseComponent();

                            // Pulling here goes through PullSourceAsync, which records the outcome
                            // and reloads this list, so the source's state and position update in
                            // place.
                            AddIconAction(b3, 20, "Pull from this source", Icons.Material.Filled.Download, Color.Primary,
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => PullSourceAsync(src.Ref)));
                            AddIconAction(b3, 30, "Copy reference", Icons.Material.Filled.ContentCopy, null,
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyToClipboardAsync(src.Ref)));
                            AddIconAction(b3, 40, "Edit this source URL", Icons.Material.Filled.Edit, null,
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginSourceEdit(src.Ref)));
                            AddIconAction(b3, 50, "Remove this source", Icons.Material.Filled.Delete, Color.Error,
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveSourceAsync(src.Ref)));
                        }));
                        b2.CloseComponent();
                    }
                }));
                b1.CloseComponent();
            }

            b1.OpenComponent<MudStack>(60);
            b1.AddComponentParameter(61, "Row", true);
            b1.AddComponentParameter(62, "Spacing", 2);
            b1.AddComponentParameter(63, "Class", "mt-3");
            b1.AddComponentParameter(64, "AlignItems", AlignItems.Center);
            b1.AddAttribute(65, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<MudTextField<string>>(66);
                b2.AddComponentParameter(67, "Label", "Add source URL (e.g. ghcr.io/acme/...)");
                b2.AddComponentParameter(68, "Variant", Variant.Outlined);
                b2.AddComponentParameter(69, "Size", "Size.Small");
                // The placeholder shows the canonical key as a hint of the expected reference
                // format.
                b2.AddComponentParameter(70, "Placeholder", _sourcesDialogCanonicalRef);
                b2.AddComponentParameter(71, "Style", "flex:1;");
                b2.AddComponentParameter(72, "Value", _sourcesDialogAddRef);
                b2.AddComponentParameter(73, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _sourcesDialogAddRef = v));
                b2.AddComponentParameter(83, "Immediate", true);
                b2.CloseComponent();

                b2.OpenComponent<MudButton>(74);
                b2.AddComponentParameter(75, "Variant", Variant.Filled);
                b2.AddComponentParameter(76, "Color", Color.Primary);
                b2.AddComponentParameter(77, "Size", Size.Small);
                b2.AddComponentParameter(78, "StartIcon", Icons.Material.Filled.Add);
                b2.AddComponentParameter(79, "Disabled", string.IsNullOrWhiteSpace(_sourcesDialogAddRef));
                b2.AddComponentParameter(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSourceAsync));
                b2.AddAttribute(81, "ChildContent", (RenderFragment)(b3 => b3.AddContent(82, "Add")));
                b2.CloseComponent();
            }));
            b1.CloseComponent();
        }));
        builder.AddAttribute(5, "DialogActions", (RenderFragment)(b1 =>
        {
            b1.OpenComponent<MudButton>(0);
            b1.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _sourcesDialogVisible = false; }));
            b1.AddAttribute(2, "ChildContent", (RenderFragment)(b2 => b2.AddContent(3, "Close")));
            b1.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits a MudText with the given typography and uses sequence through sequence+3, so callers
    /// must leave a gap of at least four between calls.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, Typo typo, string text)
    {
        builder.OpenComponent<MudText>(sequence);
        builder.AddComponentParameter(sequence + 1, "Typo", typo);
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(b => b.AddContent(sequence + 3, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits a header cell and uses up to sequence+3; the style parameter is added only when a
    /// style is given, so the skipped number leaves no gap issue.
    /// </summary>
    private static void AddTh(RenderTreeBuilder builder, int sequence, string text, string? style = null)
    {
        builder.OpenComponent<MudTh>(sequence);
        if (style != null)
            builder.AddComponentParameter(sequence + 1, "Style", style);
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(b => b.AddContent(sequence + 3, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits a table cell whose text sits in a styled code element, using sequence through
    /// sequence+5; DataLabel names the column when the table collapses on small screens.
    /// </summary>
    private static void AddCodeTd(RenderTreeBuilder builder, int sequence, string label, string text, string style)
    {
        builder.OpenComponent<MudTd>(sequence);
        builder.AddComponentParameter(sequence + 1, "DataLabel", label);
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(sequence + 3, "code");
            b.AddAttribute(sequence + 4, "style", style);
            b.AddContent(sequence + 5, text);
            b.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits an icon button inside a tooltip and uses sequence through sequence+7, which is why
    /// callers space calls ten apart. A null colour leaves the button's default colour in place.
    /// </summary>
    private static void AddIconAction(RenderTreeBuilder builder, int sequence, string tooltip, string icon, Color? color, EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenComponent<MudTooltip>(sequence);
        builder.AddComponentParameter(sequence + 1, "Text", tooltip);
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudIconButton>(sequence + 3);
            b.AddComponentParameter(sequence + 4, "Icon", icon);
            b.AddComponentParameter(sequence + 5, "Size", Size.Small);
            if (color.HasValue)
                b.AddComponentParameter(sequence + 6, "Color", color.Value);
            b.AddComponentParameter(sequence + 7, "OnClick", onClick);
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void ReturnToInstall()
    {
        // Without a stored return URL the click does nothing.
        if (string.IsNullOrEmpty(_returnUrl)) return;
        // The stored value is checked again before navigating, so only an address on this app's
        // scheme and host is ever passed to NavigateTo.
        var target = ToLocalUrl(_returnUrl);
        if (target is null) return;
        NavManager.NavigateTo(target);
    }

    /// <summary>Resolves a return URL against the app's base address and returns it only when it
    /// stays on this app's own scheme and host; otherwise null.</summary>
    private string? ToLocalUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var baseUri = new Uri(NavManager.BaseUri);
        if (!Uri.TryCreate(baseUri, url.Trim(), out var target)) return null;
        if (!string.Equals(target.Scheme, baseUri.Scheme, StringComparison.OrdinalIgnoreCase)) return null;
        // GetLeftPart(Authority) includes scheme, host and port, so the same host on a different
        // port is also rejected.
        if (!string.Equals(target.GetLeftPart(UriPartial.Authority), baseUri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)) return null;
        return target.AbsoluteUri;
    }

    /// <summary>
    /// Shared refresh used at startup, after every pull, prune, remove and upload, and by both
    /// refresh buttons. It pings the daemon, lists images only when the ping succeeded, and
    /// re-renders before and after.
    /// </summary>
    private async Task RefreshAll()
    {
        _loading = true;
        // Renders once straight away so the buttons disable and the progress bar can show before
        // the daemon calls finish.
        StateHasChanged();
        try
        {
            var ping = await ErrorHandler.RunAsync(
                () => Docker.PingAsync(),
                userMessage: "Docker daemon is not reachable",
                logContext: "RefreshAll.PingAsync");
            _dockerReady = ping;
            // Only a confirmed ping leads to a listing; any other outcome empties the list and
            // clears the unused count in the else branch.
            if (ping == true)
            {
                var list = await ErrorHandler.RunAsync(async () =>
                {
                    // List every image on the host (no repository filter) so
                    // the operator can see what a pull or tarball load
                    // actually created.
                    var images = await Docker.ListImagesAsync();
                    var rows = images
                        .SelectMany(s => s.RepoTags.DefaultIfEmpty("<none>")
                            .Select(tag =>
                            {
                                var (repo, t) = SplitTag(tag);
                                return new LocalImageRow(
                                    Repository: repo,
                                    Tag: t,
                                    FullRef: tag == "<none>" ? s.Id : tag,
                                    ImageId: s.Id,
                                    SizeBytes: s.SizeBytes,
                                    Created: ParseCreated(s.CreatedAt));
                            }))
                        .OrderBy(r => r.Repository)
                        .ThenBy(r => r.Tag)
                        .ToList();
                    // Distinct image IDs are counted, so an untagged image is counted once. The
                    // count feeds the prune button and the confirmation text.
                    _unusedImageCount = rows
                        .Where(r => r.Repository == "<none>" && r.Tag == "<none>")
                        .Select(r => r.ImageId)
                        .Distinct()
                        .Count();
                    return rows;
                },
                userMessage: "Failed to list local images",
                logContext: "RefreshAll.ListImages");
                // A null result from the error handler becomes an empty list, so the table shows
                // its empty-state alert instead of failing.
                _localImages = list ?? new List<LocalImageRow>();
            }
            else
            {
                _localImages = new();
                _unusedImageCount = 0;
            }
        }
        finally
        {
            // Runs even if a call throws, so the page never stays stuck in the loading state.
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Only the Enter key starts a pull; other keys just update the bound text.
    /// </summary>
    private async Task OnPullKeyUp(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await PullImageAsync();
    }

    private async Task PullImageAsync()
    {
        // Tolerate operators pasting the bare CLI form. The package author
        // (and most READMEs) writes "docker pull <ref>", so accepting the
        // prefix verbatim saves a copy-paste round trip.
        string reference = _pullReference.Trim();
        // Only the first matching prefix is removed, matched without regard to case: "Docker Pull
        // nginx:1.25 " becomes "nginx:1.25".
        foreach (var prefix in new[] { "docker pull ", "podman pull " })
        {
            if (reference.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                reference = reference.Substring(prefix.Length).Trim();
                break;
            }
        }
        // A reference that was only a prefix or only whitespace ends here without any daemon call.
        if (string.IsNullOrEmpty(reference)) return;

        _pulling = true;
        StateHasChanged();
        try
        {
            // Capture the pre-pull digest so we can tell after the pull
            // whether the registry actually returned a new version of
            // the image. `docker pull` silent-succeeds when the local
            // SHA already matches the remote manifest, so a green
            // success toast alone is misleading ("Pulled foo:bar"
            // when nothing changed). We diff the local image ID
            // before/after to differentiate "no update" from "fresh
            // digest", and warn when the previous image could not be
            // kept under a rollback tag.
            var beforeInspect = await Docker.InspectImageAsync(reference);
            // Null when the reference did not exist locally before the pull, which later selects
            // the "new image" message.
            var beforeSha = beforeInspect?.Id;

            // The error handler reports the failure to the user, so ok is false here instead of an
            // exception reaching this method.
            var ok = await ErrorHandler.RunAsync(
                () => Docker.PullImageAsync(reference),
                userMessage: "Failed to pull " + reference,
                logContext: "PullImageAsync");
            if (ok)
            {
                var afterInspect = await Docker.InspectImageAsync(reference);
                var afterSha = afterInspect?.Id;

                // Only a real change of ID while both IDs are known counts as an update; every
                // other combination falls to the messages below.
                if (beforeSha != null && afterSha != null && beforeSha != afterSha)
                {
                    // The name now points at the new SHA and the old image
                    // is left untagged. Save the previous SHA under
                    // `<repo>:<tag>-prev-<id>` so the operator can
                    // rollback with a single `docker tag` command if
                    // the new image turns out to be broken.
                    var preserved = await TryPreservePreviousImageAsync(reference, beforeSha);

                    // Used only for the message text; the retagging itself happens in
                    // TryPreservePreviousImageAsync, which applies its own "latest" fallback.
                    var (repo, tag) = SplitTag(reference);
                    if (preserved)
                    {
                        Snackbar.Add($"Pulled {reference} — updated ({ShortSha(afterSha)}); previous image preserved as {repo}:{tag}-prev-{ShortSha(beforeSha)}", Severity.Success);
                    }
                    else
                    {
                        Snackbar.Add($"Pulled {reference} — updated ({ShortSha(afterSha)}); could not preserve the previous image (see log)", Severity.Warning);
                    }
                }
                else if (afterSha != null && beforeSha == null)
                {
                    Snackbar.Add($"Pulled {reference} — new image ({ShortSha(afterSha)})", Severity.Success);
                }
                else
                {
                    Snackbar.Add("Pulled " + reference + " — already up to date (registry has no newer build)", Severity.Info);
                }

                // Record this as a known-good pull source (canonical repo:tag),
                // then refresh the recent-pulls list so the chips update.
                ImageSources.RecordSuccess(ImageSourceStore.CanonicalKey(reference), reference);
                RefreshRecentPulls();

                // Cleared only on success; the failure branch leaves the text in place for
                // editing.
                _pullReference = "";
            }
            else
            {
                // Record the failure against the source so it's remembered
                // (and can still be retried), then refresh the chips.
                ImageSources.RecordFailure(ImageSourceStore.CanonicalKey(reference), reference, "pull failed");
                RefreshRecentPulls();
                Snackbar.Add("Pull failed for " + reference + " — check the registry address/name and credentials", Severity.Error);
            }
        }
        finally
        {
            // The flag is lowered before refreshing so RefreshAll's final render already shows the
            // Pull button enabled again.
            _pulling = false;
            await RefreshAll();
        }
    }

    /// <summary>
    /// Copy the previous SHA under a `-prev-<short>` tag derived from
    /// the requested reference so the operator can rollback with a single
    /// `docker tag <prev-sha> <repo>:<tag>` if the new pull is broken.
    /// Returns true if the preservation succeeded; false otherwise (we
    /// log the failure but do NOT block the pull result on it — the
    /// pull itself succeeded, the preservation is best-effort).
    /// </summary>
    private async Task<bool> TryPreservePreviousImageAsync(string reference, string previousSha)
    {
        try
        {
            var (repo, tag) = SplitTag(reference);
            // SplitTag returns an empty tag only for a bare sha256 reference, and "latest" is used
            // in its place.
            if (string.IsNullOrEmpty(tag)) tag = "latest";

            // Short-SHA suffix so two pulls of the same tag never collide.
            var shortSha = previousSha.StartsWith("sha256:", StringComparison.Ordinal)
                ? previousSha["sha256:".Length..]
                : previousSha;
            // Example: a previous ID of "sha256:" followed by 64 hex characters keeps its first 12
            // characters, so pulling nginx:1.25 tags the old image as nginx:1.25-prev- followed by
            // those 12 characters.
            shortSha = shortSha.Length >= 12 ? shortSha[..12] : shortSha;

            var previousTag = $"{tag}-prev-{shortSha}";
            // The tag is applied to the previous image ID, not to the name, because after the pull
            // the name already points at the new image.
            return await Docker.TagImageAsync(previousSha, repo, previousTag);
        }
        catch (Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(Logger, ex, "PullImageAsync: failed to preserve previous image {Reference} (sha {Sha})", reference, previousSha);
            return false;
        }
    }

    /// <summary>
    /// Prunes untagged images after a browser confirmation and reports how many were removed and
    /// how much space they used.
    /// </summary>
    private async Task DeleteUnusedAsync()
    {
        // Does nothing when the last refresh found no untagged images.
        if (_unusedImageCount == 0) return;

        // The confirmation text adapts to the count: 1 gives "Remove 1 unused image?", 3 gives
        // "Remove 3 unused images?". A cancel returns without touching the daemon.
        var confirm = await JS.InvokeAsync<bool>("confirm",
            $"Remove {_unusedImageCount} unused image{(_unusedImageCount == 1 ? "" : "s")}?\n\n" +
            "This is equivalent to 'docker image prune -f' — only images with no name AND no tag are removed. Images in use by a running container are kept.");
        if (!confirm) return;

        _loading = true;
        StateHasChanged();
        try
        {
            // Use the runtime's native prune.
            var pruned = await ErrorHandler.RunAsync(
                () => Docker.PruneUnusedImagesAsync(),
                userMessage: "Failed to prune unused images",
                logContext: "DeleteUnusedAsync");
            // Matches only a non-null result with at least one entry; null or empty both lead to
            // the info message below.
            if (pruned is { Count: > 0 } p)
            {
                // Example: pruned entries of 1,048,576 and 524,288 bytes sum to 1,572,864, which
                // FormatSize prints as "1.5 MB".
                var totalBytes = p.Sum(x => x.SizeBytes);
                Snackbar.Add($"Removed {p.Count} unused image{(p.Count == 1 ? "" : "s")} ({FormatSize(totalBytes)})", Severity.Success);
            }
            else
            {
                Snackbar.Add("No unused images removed (they may be in use by a container)", Severity.Info);
            }
        }
        finally
        {
            // The loading flag is lowered before refreshing, and the refresh updates the count and
            // hides the button when nothing untagged remains.
            _loading = false;
            await RefreshAll();
        }
    }

    /// <summary>
    /// Opens the dialog first with an empty result so the progress bar shows while the daemon is
    /// queried.
    /// </summary>
    private async Task InspectImageAsync(string reference)
    {
        _inspectDialogVisible = true;
        _inspectResult = null;
        StateHasChanged();

        var inspect = await ErrorHandler.RunAsync(
            () => Docker.InspectImageAsync(reference),
            userMessage: "Failed to inspect image",
            logContext: "InspectImageAsync");
        // When the handler yields null, _inspectResult stays null and the method returns without
        // filling the dialog.
        if (inspect is null) return;

        // No explicit render call is needed because the event callback re-renders the component
        // once this task completes.
        _inspectResult = new InspectResult(reference, inspect);
    }

    private async Task RemoveImageAsync(string reference)
    {
        // A browser confirm dialog guards the removal; cancelling leaves everything unchanged.
        var confirm = await JS.InvokeAsync<bool>("confirm", "Remove image '" + reference + "'? This cannot be undone.");
        if (!confirm) return;

        var removed = await ErrorHandler.RunAsync(
            () => Docker.RemoveImageAsync(reference),
            userMessage: "Failed to remove " + reference,
            logContext: "RemoveImageAsync");
        // A false result is reported as "not found" rather than as an error; the list is refreshed
        // either way.
        if (removed)
        {
            Snackbar.Add("Removed " + reference, Severity.Success);
        }
        else
        {
            Snackbar.Add("Image '" + reference + "' not found (already removed?)", Severity.Info);
        }
        await RefreshAll();
    }

    private async Task CopyToClipboardAsync(string text)
    {
        try
        {
            // Uses the browser clipboard API through JS interop; a short-lived toast confirms
            // success.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            Snackbar.Add("Copied to clipboard", Severity.Success, config => config.VisibleStateDuration = 1500);
        }
        catch
        {
            // If the clipboard call throws, the text is shown in a snackbar so the operator can
            // still copy it by hand.
            Snackbar.Add("Copy this: " + text, Severity.Info);
        }
    }

    /// <summary>
    /// Asks the store for its eight recent entries and copies them into a list the chip row reads.
    /// </summary>
    private void RefreshRecentPulls()
        => _recentPulls = ImageSources.GetRecent(8).ToList();

    /// <summary>Short sha fragment for snackbar messages. The full sha is 64 hex chars which don't
    /// read well in a snackbar; the first 12 chars are unambiguous and copy-friendly.</summary>
    private static string ShortSha(string sha)
    {
        var trimmed = sha.StartsWith("sha256:", StringComparison.Ordinal)
            ? sha["sha256:".Length..]
            : sha;
        // Example: "sha256:" followed by 64 hex characters yields the first 12 of those
        // characters; an input shorter than 12 after stripping is returned whole.
        return trimmed.Length < 12 ? trimmed : trimmed[..12];
    }

    /// <summary>
    /// Prepares the dialog state in order: canonical key, source registration, cleared inputs,
    /// sorted list, then visibility. The key must be set first because every later step uses it.
    /// </summary>
    private void OpenSourcesDialog(LocalImageRow row)
    {
        _sourcesDialogRow = row;
        _sourcesDialogCanonicalRef = ImageSourceStore.CanonicalKey(row.FullRef);
        // Ensure the pull reference the image was actually fetched from is recorded as a source
        // (covers images pulled before source tracking, and tarball images that came from a registry).
        ImageSources.AddSource(_sourcesDialogCanonicalRef, row.FullRef);
        _sourcesDialogAddRef = "";
        // Any edit left open from a previous row is discarded so it cannot be saved under the new
        // canonical key.
        _sourcesDialogEditingRef = null;
        _sourcesDialogSources = LoadOrderedSources(_sourcesDialogCanonicalRef);
        _sourcesDialogVisible = true;
        StateHasChanged();
    }

    /// <summary>
    /// Rereads the store for the current key; called after every change made from the dialog and
    /// after pulls made through PullSourceAsync.
    /// </summary>
    private void ReloadSourcesDialog()
        => _sourcesDialogSources = LoadOrderedSources(_sourcesDialogCanonicalRef);

    /// <summary>Successful sources first, then new, then failed at the bottom; most recently used
    /// first within each group.</summary>
    private List<ImageSourceRecord> LoadOrderedSources(string canonicalRef) =>
        ImageSources.GetSources(canonicalRef)
            .OrderBy(s => s.State == ImageSourceState.Failed ? 2
                       : s.State == ImageSourceState.Unknown ? 1 : 0)
            .ThenByDescending(s => s.LastUsedAt)
            .ToList();

    /// <summary>
    /// Pulls a stored reference directly and records the outcome. Unlike PullImageAsync it does no
    /// before/after comparison and keeps no rollback tag.
    /// </summary>
    private async Task PullSourceAsync(string refToPull)
    {
        _pulling = true;
        StateHasChanged();
        try
        {
            try
            {
                // A thrown exception or a failed pull sends control to the catch block, so the
                // success record and toast below only follow a pull that succeeded.
                if (!await Docker.PullImageAsync(refToPull)) throw new InvalidOperationException("pull failed");
                ImageSources.RecordSuccess(ImageSourceStore.CanonicalKey(refToPull), refToPull);
                Snackbar.Add("Pulled " + refToPull, Severity.Success);
            }
            catch (Exception ex)
            {
                // The exception message is stored as the source's last error, which the sources
                // dialog later shows as the tooltip.
                ImageSources.RecordFailure(ImageSourceStore.CanonicalKey(refToPull), refToPull, ex.Message);
                Snackbar.Add("Pull failed for " + refToPull + ": " + ex.Message, Severity.Error);
            }
        }
        finally
        {
            // The recent chips, the dialog list and the image table are all refreshed, because a
            // pull changes all three.
            _pulling = false;
            RefreshRecentPulls();
            ReloadSourcesDialog();
            await RefreshAll();
            StateHasChanged();
        }
    }

    private void AddSourceAsync()
    {
        // Input is trimmed before storing, so surrounding spaces never become part of a reference.
        var refInput = _sourcesDialogAddRef.Trim();
        if (string.IsNullOrWhiteSpace(refInput)) return;

        // The new reference is filed under the canonical key of the open dialog, not under a key
        // derived from the typed text.
        ImageSources.AddSource(_sourcesDialogCanonicalRef, refInput);
        _sourcesDialogAddRef = "";
        ReloadSourcesDialog();
        StateHasChanged();
    }

    private void RemoveSourceAsync(string sourceRef)
    {
        // Removal is keyed by the open dialog's canonical key and the exact stored reference.
        ImageSources.RemoveSource(_sourcesDialogCanonicalRef, sourceRef);
        ReloadSourcesDialog();
        StateHasChanged();
    }

    /// <summary>
    /// The editor starts with the current reference so the operator changes it instead of retyping
    /// it.
    /// </summary>
    private void BeginSourceEdit(string sourceRef)
    {
        _sourcesDialogEditingRef = sourceRef;
        _sourcesDialogEditNewRef = sourceRef;
        StateHasChanged();
    }

    /// <summary>
    /// Hides the edit row and discards the typed text without touching the store.
    /// </summary>
    private void CancelSourceEdit()
    {
        _sourcesDialogEditingRef = null;
        _sourcesDialogEditNewRef = "";
        StateHasChanged();
    }

    private void SaveSourceEditAsync()
    {
        var newRef = _sourcesDialogEditNewRef.Trim();
        // Needs both a non-blank new value and an edit in progress; otherwise nothing is saved.
        if (string.IsNullOrWhiteSpace(newRef) || _sourcesDialogEditingRef is null) return;

        var oldRef = _sourcesDialogEditingRef;
        // The old value is captured before the editing field is cleared, because the rename needs
        // both references.
        ImageSources.RenameSource(_sourcesDialogCanonicalRef, oldRef, newRef);
        _sourcesDialogEditingRef = null;
        _sourcesDialogEditNewRef = "";
        ReloadSourcesDialog();
        StateHasChanged();
    }

    /// <summary>
    /// Splits a reference at its last colon only when that colon comes after the last slash, so a
    /// registry port is not mistaken for a tag. Examples: "nginx:1.25" gives ("nginx", "1.25");
    /// "reg:5000/app" gives ("reg:5000/app", "latest").
    /// </summary>
    private static (string repo, string tag) SplitTag(string reference)
    {
        if (reference == "<none>") return ("<none>", "<none>");
        // An image ID is returned whole with an empty tag, so callers must handle the empty tag.
        if (reference.StartsWith("sha256:", StringComparison.Ordinal)) return (reference, "");
        var idx = reference.LastIndexOf(':');
        var slash = reference.LastIndexOf('/');
        // The idx > 0 check keeps a leading colon from producing an empty repository name.
        if (idx > slash && idx > 0)
            return (reference[..idx], reference[(idx + 1)..]);
        return (reference, "latest");
    }

    private static DateTime ParseCreated(string created)
    {
        if (string.IsNullOrEmpty(created)) return DateTime.MinValue;
        // The value is parsed with the current culture; empty or unparsable input becomes
        // DateTime.MinValue rather than an error.
        return DateTime.TryParse(created, out var dt) ? dt : DateTime.MinValue;
    }

    /// <summary>
    /// Binary units with one decimal: 1023 gives "1023 B", 1536 gives "1.5 KB", and 5,368,709,120
    /// gives "5.0 GB". Anything from 1 GiB up stays in GB.
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
        < 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024.0):F1} MB",
        _ => $"{bytes / (1024.0 * 1024.0 * 1024.0):F1} GB",
    };

    /// <summary>
    /// Called by the upload component after a tarball is loaded; the image list is refreshed
    /// whatever the outcome.
    /// </summary>
    private async Task HandleTarballLoaded(BradeTro.Web.Components.Shared.ImageTarballLoadResult result)
    {
        // Switches back to the Local tab only when tags were loaded, with no digest mismatch and no
        // computed hash returned; otherwise the Upload tab stays open for the operator to read the
        // result (a failed load included).
        if (!result.DigestMismatch && string.IsNullOrEmpty(result.ComputedSha256Hex) && result.LoadedTags.Count > 0)
            _activeTab = 0;
        await RefreshAll();
    }

    /// <summary>
    /// Display row for one tag of one image. FullRef is the tag itself, or the image ID when the
    /// image has no tag, and is what every row action passes to the daemon.
    /// </summary>
    private sealed record LocalImageRow(
        string Repository,
        string Tag,
        string FullRef,
        string ImageId,
        long SizeBytes,
        DateTime Created);

    /// <summary>
    /// Pairs the reference the operator clicked with the daemon's inspect data, so the dialog can
    /// show the name used as well as the resolved ID.
    /// </summary>
    private sealed record InspectResult(
        string Reference,
        DockerImageInspect Inspect);
}
