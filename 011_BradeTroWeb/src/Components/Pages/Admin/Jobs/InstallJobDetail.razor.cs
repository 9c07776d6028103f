/*
 * Displays a single deployment job to administrators and offers recovery actions when it failed.
 * OnInitializedAsync loads the job by the route's JobId through InstallJobService.
 * RefreshUpgradeFacts then reads the job's JSON payload to decide whether the
 * return-to-previous-version action applies. BuildRenderTree draws everything from the shared
 * fields _job, _isFailedUpgrade, _previousVersion and _rollingBack, so any change to them shows on
 * the next render. The two rollback handlers share _rollingBack as a one-at-a-time guard, call the
 * service, then reload the job so the page shows what the service wrote.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using System.Text.Json;

namespace BradeTro.Web.Components.Pages.Admin.Jobs;

/// <summary>
/// Only users who meet the AdminOnly authorization policy reach the page. Because of the long
/// constraint on the route, a non-numeric segment such as /admin/jobs/abc matches no route and
/// never reaches this component with a bad id.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/jobs/{JobId:long}")]
public class InstallJobDetail : ComponentBase
{
    /// <summary>
    /// Bound from the {JobId:long} route segment. It is read only in OnInitializedAsync and
    /// OnParametersSetAsync; the rollback handlers use _job.Id instead.
    /// </summary>
    [Parameter] public long JobId { get; set; }
    /// <summary>
    /// Shows the outcome of each rollback as a transient message; the page gives no other feedback
    /// once the in-progress label disappears.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    /// <summary>
    /// Used to leave the page when the job is missing and to open the new job after a version
    /// return.
    /// </summary>
    [Inject] private NavigationManager NavManager { get; set; } = default!;
    /// <summary>
    /// Supplies every visible string by key. The two-argument indexer form is used where a value,
    /// such as a version or job id, is passed along with the key.
    /// </summary>
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    /// <summary>
    /// Reads the job from the database and performs both kinds of rollback. The page keeps no job
    /// state beyond its last read, so it re-reads after every service call.
    /// </summary>
    [Inject] private InstallJobService Jobs { get; set; } = default!;

    /// <summary>
    /// Null until OnInitializedAsync finishes, and also when no job has the requested id.
    /// BuildRenderTree stops after the not-found alert in that case, so the markup after that check
    /// can dereference it without further checks.
    /// </summary>
    private DeploymentJob? _job;
    /// <summary>
    /// True while either rollback call is in flight. It disables both rollback buttons, swaps their
    /// labels to the in-progress text and makes a second click return early.
    /// </summary>
    private bool _rollingBack;
    /// <summary>
    /// Set only by RefreshUpgradeFacts, and only when the job needs cleanup and its payload has
    /// KeepData set with a non-blank PreviousVersion. It decides whether the
    /// return-to-previous-version button and its hint appear.
    /// </summary>
    private bool _isFailedUpgrade;
    /// <summary>
    /// Version text read from the payload together with _isFailedUpgrade and shown on that button.
    /// It is reset to null every time the facts are recomputed.
    /// </summary>
    private string? _previousVersion;

    /// <summary>
    /// Builds the whole page as a render tree. Each builder call's first integer is the sequence
    /// number Blazor's diff uses to match output between renders, so every number must stay unique
    /// and tied to its call. Conditional branches keep their own numbers, so showing or hiding one
    /// block does not shift the others. The order of Open and Close pairs defines nesting, and each
    /// Close must match the most recent Open.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Sets the browser tab title to the localized page title followed by a fixed suffix.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
        {
            __builder2.AddContent(2, Loc["InstallJobViewTitle"]);
            __builder2.AddContent(3, " - MelneVex");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(4, "\n\n");
        // Header row. The left stack holds the breadcrumb, title and subtitle, and SpaceBetween
        // pushes the Back button to the far right, with both sides vertically centred.
        __builder.OpenComponent<MudBlazor.MudStack>(5);
        __builder.AddComponentParameter(6, "Row", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
        __builder.AddComponentParameter(7, "Justify", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Justify>>(global::MudBlazor.Justify.SpaceBetween));
        __builder.AddComponentParameter(8, "AlignItems", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.AlignItems>>(global::MudBlazor.AlignItems.Center));
        __builder.AddComponentParameter(9, "Class", (object)"mb-4");
        __builder.AddAttribute(10, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<MudBlazor.MudStack>(11);
            __builder2.AddComponentParameter(12, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(0));
            __builder2.AddAttribute(13, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent<MudBlazor.MudText>(14);
                __builder3.AddComponentParameter(15, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.overline));
                __builder3.AddComponentParameter(16, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Default));
                __builder3.AddAttribute(17, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                {
                    __builder4.AddContent(18, Loc["InstallJobBreadcrumb"]);
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(19, "\n        ");
                __builder3.OpenComponent<MudBlazor.MudText>(20);
                __builder3.AddComponentParameter(21, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.h4));
                __builder3.AddAttribute(22, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                {
                    __builder4.AddContent(23, Loc["InstallJobViewTitle"]);
                }
                ));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(24, "\n        ");
                __builder3.OpenComponent<MudBlazor.MudText>(25);
                __builder3.AddComponentParameter(26, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.body2));
                __builder3.AddComponentParameter(27, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Secondary));
                __builder3.AddAttribute(28, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                {
                    __builder4.AddContent(29, Loc["InstallJobViewSubtitle"]);
                }
                ));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(30, "\n    ");
            // Back always links to the notifications list rather than using browser history, so it
            // goes there however the page was opened.
            __builder2.OpenComponent<MudBlazor.MudButton>(31);
            __builder2.AddComponentParameter(32, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(Variant.Outlined));
            __builder2.AddComponentParameter(33, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Default));
            __builder2.AddComponentParameter(34, "Href", (object)"/notifications");
            __builder2.AddComponentParameter(35, "StartIcon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>"));
            __builder2.AddAttribute(36, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
            {
                __builder3.AddContent(37, Loc["Back"]);
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        // Before the job is loaded, and when the lookup found nothing, only the header and a
        // not-found warning are drawn. Because OnInitializedAsync awaits the database, Blazor may
        // render once while _job is still null, so this warning can flash briefly before the real
        // content appears.
        if ((object)_job == null)
        {
            __builder.OpenComponent<MudBlazor.MudAlert>(38);
            __builder.AddComponentParameter(39, "Severity", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Severity>(Severity.Warning));
            __builder.AddAttribute(40, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                __builder2.AddContent(41, Loc["InstallJobNotFound"]);
            }
            ));
            __builder.CloseComponent();
            // Returning here ends the tree for this render; everything below assumes _job is
            // non-null.
            return;
        }
        // Leftover-resources banner, shown only when the job reports NeedsCleanup. It groups the
        // kept container details and all recovery actions in one warning alert above the details
        // grid.
        if (_job.NeedsCleanup)
        {
            __builder.OpenComponent<MudBlazor.MudAlert>(42);
            __builder.AddComponentParameter(43, "Severity", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Severity>(Severity.Warning));
            __builder.AddComponentParameter(44, "Class", (object)"mb-3");
            __builder.AddAttribute(45, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                // First banner row: the icon and the localized explanation side by side. The
                // explanation grows to fill the remaining width.
                __builder2.OpenComponent<MudBlazor.MudStack>(46);
                __builder2.AddComponentParameter(47, "Row", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder2.AddComponentParameter(48, "AlignItems", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.AlignItems>>(global::MudBlazor.AlignItems.Center));
                __builder2.AddComponentParameter(49, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(2));
                __builder2.AddAttribute(50, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<MudBlazor.MudIcon>(51);
                    __builder3.AddComponentParameter(52, "Icon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><g><path d=\"M12,5.99L19.53,19H4.47L12,5.99 M12,2L1,21h22L12,2L12,2z\"/><polygon points=\"13,16 11,16 11,18 13,18\"/><polygon points=\"13,10 11,10 11,15 13,15\"/></g></g></g>"));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(53, "\n                ");
                    __builder3.OpenComponent<MudBlazor.MudText>(54);
                    __builder3.AddComponentParameter(55, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.body1));
                    __builder3.AddComponentParameter(56, "Class", (object)"flex-grow-1");
                    __builder3.AddAttribute(57, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    {
                        __builder4.AddContent(58, Loc["InstallJobKeptBanner"]);
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                // The container-name row and the logs button are both skipped when
                // KeptContainerName is null or empty. The banner itself and the container-list
                // button still appear in that case.
                if (!string.IsNullOrEmpty(_job.KeptContainerName))
                {
                    __builder2.OpenComponent<MudBlazor.MudStack>(59);
                    __builder2.AddComponentParameter(60, "Row", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder2.AddComponentParameter(61, "AlignItems", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.AlignItems>>(global::MudBlazor.AlignItems.Center));
                    __builder2.AddComponentParameter(62, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(2));
                    __builder2.AddComponentParameter(63, "Class", (object)"mt-2");
                    __builder2.AddAttribute(64, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenComponent<MudBlazor.MudText>(65);
                        __builder3.AddComponentParameter(66, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                        __builder3.AddComponentParameter(67, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Secondary));
                        __builder3.AddAttribute(68, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                        {
                            __builder4.AddContent(69, Loc["InstallJobKeptContainer"]);
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(70, "\n                    ");
                        // Shows the kept container name in a small outlined monospace chip,
                        // exactly as stored.
                        __builder3.OpenComponent<MudBlazor.MudChip<string>>(71);
                        __builder3.AddComponentParameter(72, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Size>>(global::MudBlazor.Size.Small));
                        __builder3.AddComponentParameter(73, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Variant>>(global::MudBlazor.Variant.Outlined));
                        __builder3.AddComponentParameter(74, "Style", (object)"font-family:monospace;");
                        __builder3.AddAttribute(75, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                        {
                            __builder4.AddContent(76, _job.KeptContainerName);
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                    ));
                    __builder2.CloseComponent();
                }
                // Action row. Buttons appear in this order: container logs (when a name is known),
                // container list (always), return to previous version (failed upgrades only), then
                // the plain rollback (always).
                __builder2.OpenComponent<MudBlazor.MudStack>(77);
                __builder2.AddComponentParameter(78, "Row", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder2.AddComponentParameter(79, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(2));
                __builder2.AddComponentParameter(80, "Class", (object)"mt-3");
                __builder2.AddAttribute(81, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    if (!string.IsNullOrEmpty(_job.KeptContainerName))
                    {
                        __builder3.OpenComponent<MudBlazor.MudButton>(82);
                        __builder3.AddComponentParameter(83, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(Variant.Outlined));
                        __builder3.AddComponentParameter(84, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Primary));
                        __builder3.AddComponentParameter(85, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(Size.Small));
                        __builder3.AddComponentParameter(86, "StartIcon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,4H4C2.89,4,2,4.9,2,6v12c0,1.1,0.89,2,2,2h16c1.1,0,2-0.9,2-2V6C22,4.9,21.11,4,20,4z M20,18H4V8h16V18z M18,17h-6v-2 h6V17z M7.5,17l-1.41-1.41L8.67,13l-2.59-2.59L7.5,9l4,4L7.5,17z\"/></g>"));
                        // The name is escaped as a single URL path segment, so a name with spaces
                        // or slashes still gives one segment. For a name like a b, the link
                        // becomes /containers/a%20b/logs.
                        __builder3.AddComponentParameter(87, "Href", (object)("/containers/" + Uri.EscapeDataString(_job.KeptContainerName) + "/logs"));
                        __builder3.AddAttribute(88, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                        {
                            __builder4.AddContent(89, Loc["InstallJobKeptOpenLogs"]);
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                    // Always offered inside the banner, so the administrator can look for
                    // leftovers even when no container name was recorded.
                    __builder3.OpenComponent<MudBlazor.MudButton>(90);
                    __builder3.AddComponentParameter(91, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(Variant.Outlined));
                    __builder3.AddComponentParameter(92, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Default));
                    __builder3.AddComponentParameter(93, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(Size.Small));
                    __builder3.AddComponentParameter(94, "StartIcon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 2H4c-1 0-2 .9-2 2v3.01c0 .72.43 1.34 1 1.69V20c0 1.1 1.1 2 2 2h14c.9 0 2-.9 2-2V8.7c.57-.35 1-.97 1-1.69V4c0-1.1-1-2-2-2zm-5 12H9v-2h6v2zm5-7H4V4l16-.02V7z\"/>"));
                    __builder3.AddComponentParameter(95, "Href", (object)"/containers");
                    __builder3.AddAttribute(96, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    {
                        __builder4.AddContent(97, Loc["InstallJobKeptOpenContainers"]);
                    }
                    ));
                    __builder3.CloseComponent();
                    // Return-to-previous-version appears only for a failed upgrade as decided by
                    // RefreshUpgradeFacts. Any other job that needs cleanup gets only the plain
                    // rollback button.
                    if (_isFailedUpgrade)
                    {
                        __builder3.OpenComponent<MudBlazor.MudButton>(98);
                        __builder3.AddComponentParameter(99, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(Variant.Filled));
                        __builder3.AddComponentParameter(100, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Warning));
                        __builder3.AddComponentParameter(101, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(Size.Small));
                        __builder3.AddComponentParameter(102, "StartIcon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M13 3c-4.97 0-9 4.03-9 9H1l3.89 3.89.07.14L9 12H6c0-3.870 3.13-7 7-7s7 3.13 7 7-3.13 7-7 7c-1.93 0-3.68-.79-4.94-2.06l-1.42 1.42C8.27 19.99 10.51 21 13 21c4.97 0 9-4.03 9-9s-4.03-9-9-9zm-1 5v5l4.28 2.54.72-1.21-3.5-2.08V8H12z\"/>".Replace("3.870", "3.87")));
                        // Creating the callback with this as receiver makes Blazor re-render this
                        // component around the handler's awaits. That is how the disabled state
                        // and the in-progress label become visible while the service call runs.
                        __builder3.AddComponentParameter(103, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RollbackToPreviousVersionAsync)));
                        // Both rollback buttons read the same flag, so starting either one
                        // disables the other until it finishes.
                        __builder3.AddComponentParameter(104, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_rollingBack));
                        __builder3.AddAttribute(105, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                        {
                            // While busy, the label shows the in-progress text. Otherwise the
                            // stored previous version is passed to the localized text, with ? as
                            // the fallback when none is stored.
                            __builder4.AddContent(106, _rollingBack ? Loc["InstallJobRollingBack"] : Loc["InstallJobRollbackToPrevious", _previousVersion ?? "?"]);
                        }
                        ));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(107, "\n                    ");
                        // Explanatory caption, rendered only alongside the version-return button.
                        __builder3.OpenComponent<MudBlazor.MudText>(108);
                        __builder3.AddComponentParameter(109, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                        __builder3.AddComponentParameter(110, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Secondary));
                        __builder3.AddAttribute(111, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                        {
                            __builder4.AddContent(112, Loc["InstallJobRollbackPreviousHint"]);
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                    __builder3.OpenComponent<MudBlazor.MudButton>(113);
                    __builder3.AddComponentParameter(114, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(Variant.Filled));
                    __builder3.AddComponentParameter(115, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Error));
                    __builder3.AddComponentParameter(116, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(Size.Small));
                    __builder3.AddComponentParameter(117, "StartIcon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zm2.46-7.12l1.41-1.41L12 12.59l2.12-2.12 1.41 1.41L13.41 14l2.12 2.12-1.41 1.41L12 15.41l-2.12 2.12-1.41-1.41L10.59 14l-2.13-2.12zM15.5 4l-1-1h-5l-1 1H5v2h14V4z\"/>"));
                    // The plain rollback is always offered when cleanup is needed. It calls
                    // RollbackAsync, which reports its result by snackbar and stays on this page.
                    __builder3.AddComponentParameter(118, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RollbackAsync)));
                    __builder3.AddComponentParameter(119, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_rollingBack));
                    __builder3.AddAttribute(120, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    {
                        // Shows the same in-progress text as the other button, because the shared
                        // flag is set whichever action started.
                        __builder4.AddContent(121, _rollingBack ? Loc["InstallJobRollingBack"] : Loc["InstallJobRollbackBtn"]);
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
        // Two-column layout. On medium and wider screens the details card takes 4 of the 12 grid
        // columns and the log takes 8; below that breakpoint each takes all 12, so they stack.
        __builder.OpenComponent<MudBlazor.MudGrid>(122);
        __builder.AddAttribute(123, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<MudBlazor.MudItem>(124);
            __builder2.AddComponentParameter(125, "xs", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(12));
            __builder2.AddComponentParameter(126, "md", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(4));
            __builder2.AddAttribute(127, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
            {
                // Details card: label and value rows separated by dividers. Each row is a
                // horizontal stack in which a spacer pushes the value to the right edge.
                __builder3.OpenComponent<MudBlazor.MudPaper>(128);
                __builder3.AddComponentParameter(129, "Outlined", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder3.AddComponentParameter(130, "Class", (object)"pa-3");
                __builder3.AddAttribute(131, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                {
                    __builder4.OpenComponent<MudBlazor.MudText>(132);
                    __builder4.AddComponentParameter(133, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.subtitle2));
                    __builder4.AddComponentParameter(134, "Class", (object)"mb-2");
                    __builder4.AddAttribute(135, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                    {
                        __builder5.AddContent(136, Loc["InstallJobDetails"]);
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(137, "\n                ");
                    __builder4.OpenComponent<MudBlazor.MudStack>(138);
                    __builder4.AddComponentParameter(139, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(1));
                    __builder4.AddAttribute(140, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                    {
                        // Id row. The id shown comes from the loaded job, which matches JobId
                        // because the job was fetched by it.
                        __builder5.OpenComponent<MudBlazor.MudStack>(141);
                        __builder5.AddComponentParameter(142, "Row", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        __builder5.AddComponentParameter(143, "AlignItems", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.AlignItems>>(global::MudBlazor.AlignItems.Center));
                        __builder5.AddComponentParameter(144, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(2));
                        __builder5.AddAttribute(145, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<MudBlazor.MudText>(146);
                            __builder6.AddComponentParameter(147, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                            __builder6.AddComponentParameter(148, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Secondary));
                            __builder6.AddAttribute(149, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder7 =>
                            {
                                __builder7.AddContent(150, Loc["InstallJobId"]);
                            }
                            ));
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(151, "\n                        ");
                            __builder6.OpenComponent<MudBlazor.MudSpacer>(152);
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(153, "\n                        ");
                            __builder6.OpenComponent<MudBlazor.MudText>(154);
                            __builder6.AddComponentParameter(155, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.body2));
                            __builder6.AddAttribute(156, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder7 =>
                            {
                                __builder7.OpenElement(157, "code");
                                __builder7.AddContent(158, _job.Id);
                                __builder7.CloseElement();
                            }
                            ));
                            __builder6.CloseComponent();
                        }
                        ));
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(159, "\n                    ");
                        __builder5.OpenComponent<MudBlazor.MudDivider>(160);
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(161, "\n                    ");
                        __builder5.OpenComponent<MudBlazor.MudStack>(162);
                        __builder5.AddComponentParameter(163, "Row", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        __builder5.AddComponentParameter(164, "AlignItems", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.AlignItems>>(global::MudBlazor.AlignItems.Center));
                        __builder5.AddComponentParameter(165, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(2));
                        __builder5.AddAttribute(166, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<MudBlazor.MudText>(167);
                            __builder6.AddComponentParameter(168, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                            __builder6.AddComponentParameter(169, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Secondary));
                            __builder6.AddAttribute(170, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder7 =>
                            {
                                __builder7.AddContent(171, Loc["InstallJobStatus"]);
                            }
                            ));
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(172, "\n                        ");
                            __builder6.OpenComponent<MudBlazor.MudSpacer>(173);
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(174, "\n                        ");
                            __builder6.OpenComponent<MudBlazor.MudChip<string>>(175);
                            __builder6.AddComponentParameter(176, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Size>>(global::MudBlazor.Size.Small));
                            // The chip's color comes from StatusColor and its text from
                            // StatusLabel. Both are recomputed on every render from the current
                            // _job, so a reload after rollback updates them without extra code.
                            __builder6.AddComponentParameter(177, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Color>>(StatusColor));
                            __builder6.AddAttribute(178, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder7 =>
                            {
                                __builder7.AddContent(179, StatusLabel);
                            }
                            ));
                            __builder6.CloseComponent();
                        }
                        ));
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(180, "\n                    ");
                        __builder5.OpenComponent<MudBlazor.MudDivider>(181);
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(182, "\n                    ");
                        __builder5.OpenComponent<MudBlazor.MudStack>(183);
                        __builder5.AddComponentParameter(184, "Row", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        __builder5.AddComponentParameter(185, "AlignItems", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.AlignItems>>(global::MudBlazor.AlignItems.Center));
                        __builder5.AddComponentParameter(186, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(2));
                        __builder5.AddAttribute(187, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<MudBlazor.MudText>(188);
                            __builder6.AddComponentParameter(189, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                            __builder6.AddComponentParameter(190, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Secondary));
                            __builder6.AddAttribute(191, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder7 =>
                            {
                                __builder7.AddContent(192, Loc["InstallJobAutoRollback"]);
                            }
                            ));
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(193, "\n                        ");
                            __builder6.OpenComponent<MudBlazor.MudSpacer>(194);
                            __builder6.CloseComponent();
                            // When KeepOnFailure is set, leftovers are kept after a failure, and
                            // the page shows automatic rollback as off with a warning chip. When
                            // it is unset, the page shows it as on with a success chip.
                            if (_job.KeepOnFailure)
                            {
                                __builder6.OpenComponent<MudBlazor.MudChip<string>>(195);
                                __builder6.AddComponentParameter(196, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Size>>(global::MudBlazor.Size.Small));
                                __builder6.AddComponentParameter(197, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Color>>(global::MudBlazor.Color.Warning));
                                __builder6.AddComponentParameter(198, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Variant>>(global::MudBlazor.Variant.Outlined));
                                __builder6.AddAttribute(199, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder7 =>
                                {
                                    __builder7.AddContent(200, Loc["InstallJobAutoRollbackOff"]);
                                }
                                ));
                                __builder6.CloseComponent();
                            }
                            else
                            {
                                __builder6.OpenComponent<MudBlazor.MudChip<string>>(201);
                                __builder6.AddComponentParameter(202, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Size>>(global::MudBlazor.Size.Small));
                                __builder6.AddComponentParameter(203, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Color>>(global::MudBlazor.Color.Success));
                                __builder6.AddComponentParameter(204, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Variant>>(global::MudBlazor.Variant.Outlined));
                                __builder6.AddAttribute(205, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder7 =>
                                {
                                    __builder7.AddContent(206, Loc["InstallJobAutoRollbackOn"]);
                                }
                                ));
                                __builder6.CloseComponent();
                            }
                        }
                        ));
                        __builder5.CloseComponent();
                        // The kept instance row uses the same NeedsCleanup condition as the banner
                        // and shows KeptInstanceId as plain monospace text.
                        if (_job.NeedsCleanup)
                        {
                            __builder5.OpenComponent<MudBlazor.MudDivider>(207);
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(208, "\n                        ");
                            __builder5.OpenComponent<MudBlazor.MudStack>(209);
                            __builder5.AddComponentParameter(210, "Row", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                            __builder5.AddComponentParameter(211, "AlignItems", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.AlignItems>>(global::MudBlazor.AlignItems.Center));
                            __builder5.AddComponentParameter(212, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(2));
                            __builder5.AddAttribute(213, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                            {
                                __builder6.OpenComponent<MudBlazor.MudText>(214);
                                __builder6.AddComponentParameter(215, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                                __builder6.AddComponentParameter(216, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Secondary));
                                __builder6.AddAttribute(217, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder7 =>
                                {
                                    __builder7.AddContent(218, Loc["InstallJobInstance"]);
                                }
                                ));
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(219, "\n                            ");
                                __builder6.OpenComponent<MudBlazor.MudSpacer>(220);
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(221, "\n                            ");
                                __builder6.OpenComponent<MudBlazor.MudText>(222);
                                __builder6.AddComponentParameter(223, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.body2));
                                __builder6.AddComponentParameter(224, "Style", (object)"font-family:monospace;");
                                __builder6.AddAttribute(225, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder7 =>
                                {
                                    __builder7.AddContent(226, _job.KeptInstanceId);
                                }
                                ));
                                __builder6.CloseComponent();
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        // Creation time row.
                        __builder5.OpenComponent<MudBlazor.MudDivider>(227);
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(228, "\n                    ");
                        __builder5.OpenComponent<MudBlazor.MudStack>(229);
                        __builder5.AddComponentParameter(230, "Row", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        __builder5.AddComponentParameter(231, "AlignItems", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.AlignItems>>(global::MudBlazor.AlignItems.Center));
                        __builder5.AddComponentParameter(232, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(2));
                        __builder5.AddAttribute(233, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<MudBlazor.MudText>(234);
                            __builder6.AddComponentParameter(235, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                            __builder6.AddComponentParameter(236, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Secondary));
                            __builder6.AddAttribute(237, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder7 =>
                            {
                                __builder7.AddContent(238, Loc["InstallJobCreated"]);
                            }
                            ));
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(239, "\n                        ");
                            __builder6.OpenComponent<MudBlazor.MudSpacer>(240);
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(241, "\n                        ");
                            __builder6.OpenComponent<MudBlazor.MudText>(242);
                            __builder6.AddComponentParameter(243, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.body2));
                            __builder6.AddAttribute(244, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder7 =>
                            {
                                // Under Blazor Server, ToLocalTime runs on the server, so the time
                                // appears in the server's time zone, not the viewer's. The format
                                // is year first with a 24-hour clock and seconds.
                                __builder7.AddContent(245, _job.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                            }
                            ));
                            __builder6.CloseComponent();
                        }
                        ));
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(246, "\n                    ");
                        __builder5.OpenComponent<MudBlazor.MudDivider>(247);
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(248, "\n                    ");
                        __builder5.OpenComponent<MudBlazor.MudStack>(249);
                        __builder5.AddComponentParameter(250, "Row", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        __builder5.AddComponentParameter(251, "AlignItems", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.AlignItems>>(global::MudBlazor.AlignItems.Center));
                        __builder5.AddComponentParameter(252, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(2));
                        __builder5.AddAttribute(253, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                        {
                            __builder6.OpenComponent<MudBlazor.MudText>(254);
                            __builder6.AddComponentParameter(255, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.caption));
                            __builder6.AddComponentParameter(256, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Secondary));
                            __builder6.AddAttribute(257, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder7 =>
                            {
                                __builder7.AddContent(258, Loc["InstallJobCommand"]);
                            }
                            ));
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(259, "\n                        ");
                            __builder6.OpenComponent<MudBlazor.MudSpacer>(260);
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(261, "\n                        ");
                            __builder6.OpenComponent<MudBlazor.MudText>(262);
                            __builder6.AddComponentParameter(263, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.body2));
                            __builder6.AddAttribute(264, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder7 =>
                            {
                                __builder7.OpenElement(265, "code");
                                // CommandType is shown verbatim inside a code element.
                                __builder7.AddContent(266, _job.CommandType);
                                __builder7.CloseElement();
                            }
                            ));
                            __builder6.CloseComponent();
                        }
                        ));
                        __builder5.CloseComponent();
                        // The error row and its divider are drawn only for a non-empty
                        // ErrorMessage, as a dense error alert.
                        if (!string.IsNullOrEmpty(_job.ErrorMessage))
                        {
                            __builder5.OpenComponent<MudBlazor.MudDivider>(267);
                            __builder5.CloseComponent();
                            __builder5.AddMarkupContent(268, "\n                        ");
                            __builder5.OpenComponent<MudBlazor.MudAlert>(269);
                            __builder5.AddComponentParameter(270, "Severity", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Severity>(Severity.Error));
                            __builder5.AddComponentParameter(271, "Dense", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                            __builder5.AddComponentParameter(272, "Class", (object)"mt-2");
                            __builder5.AddAttribute(273, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                            {
                                // The message is added as text, so any markup characters in it
                                // display literally.
                                __builder6.AddContent(274, _job.ErrorMessage);
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                    }
                    ));
                    __builder4.CloseComponent();
                }
                ));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(275, "\n        ");
            // Log card in the wider column. Its header shows the title and a line-count chip, and
            // below that either the log or a placeholder.
            __builder2.OpenComponent<MudBlazor.MudItem>(276);
            __builder2.AddComponentParameter(277, "xs", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(12));
            __builder2.AddComponentParameter(278, "md", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(8));
            __builder2.AddAttribute(279, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent<MudBlazor.MudPaper>(280);
                __builder3.AddComponentParameter(281, "Outlined", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder3.AddComponentParameter(282, "Class", (object)"pa-3");
                __builder3.AddAttribute(283, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                {
                    __builder4.OpenComponent<MudBlazor.MudStack>(284);
                    __builder4.AddComponentParameter(285, "Row", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder4.AddComponentParameter(286, "AlignItems", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.AlignItems>>(global::MudBlazor.AlignItems.Center));
                    __builder4.AddComponentParameter(287, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(2));
                    __builder4.AddComponentParameter(288, "Class", (object)"mb-2");
                    __builder4.AddAttribute(289, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                    {
                        __builder5.OpenComponent<MudBlazor.MudIcon>(290);
                        __builder5.AddComponentParameter(291, "Icon", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,4H4C2.89,4,2,4.9,2,6v12c0,1.1,0.89,2,2,2h16c1.1,0,2-0.9,2-2V6C22,4.9,21.11,4,20,4z M20,18H4V8h16V18z M18,17h-6v-2 h6V17z M7.5,17l-1.41-1.41L8.67,13l-2.59-2.59L7.5,9l4,4L7.5,17z\"/></g>"));
                        __builder5.AddComponentParameter(292, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Primary));
                        __builder5.AddComponentParameter(293, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(Size.Small));
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(294, "\n                    ");
                        __builder5.OpenComponent<MudBlazor.MudText>(295);
                        __builder5.AddComponentParameter(296, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.subtitle2));
                        __builder5.AddAttribute(297, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                        {
                            __builder6.AddContent(298, Loc["InstallJobLogTitle"]);
                        }
                        ));
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(299, "\n                    ");
                        __builder5.OpenComponent<MudBlazor.MudSpacer>(300);
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(301, "\n                    ");
                        __builder5.OpenComponent<MudBlazor.MudChip<string>>(302);
                        __builder5.AddComponentParameter(303, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Size>>(global::MudBlazor.Size.Small));
                        __builder5.AddComponentParameter(304, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.Variant>>(global::MudBlazor.Variant.Outlined));
                        __builder5.AddAttribute(305, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                        {
                            // The count comes from the stored OutputLineCount, not from counting
                            // lines in OutputText, so the chip shows the stored number even when
                            // the text is empty. With a count of 42, the chip reads 42, a space,
                            // then the localized word for lines.
                            __builder6.AddContent(306, _job.OutputLineCount);
                            __builder6.AddContent(307, " ");
                            __builder6.AddContent(308, Loc["InstallJobLines"]);
                        }
                        ));
                        __builder5.CloseComponent();
                    }
                    ));
                    __builder4.CloseComponent();
                    // A null or empty log shows a localized placeholder instead of an empty dark
                    // box.
                    if (string.IsNullOrEmpty(_job.OutputText))
                    {
                        __builder4.OpenComponent<MudBlazor.MudText>(309);
                        __builder4.AddComponentParameter(310, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(Typo.body2));
                        __builder4.AddComponentParameter(311, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(Color.Secondary));
                        __builder4.AddAttribute(312, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                        {
                            __builder5.AddContent(313, Loc["InstallJobNoLog"]);
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                    else
                    {
                        // The log is added as text content, so markup in it appears literally.
                        // pre-wrap keeps the log's own line breaks and spacing but wraps long
                        // lines. The 70vh cap with overflow:auto makes a long log scroll inside
                        // its box instead of stretching the page.
                        __builder4.OpenElement(314, "pre");
                        __builder4.AddAttribute(315, "style", "background:#1e1e1e; color:#d4d4d4; padding:12px; border-radius:4px; max-height:70vh; overflow:auto; font-family:'Cascadia Code','Consolas',monospace; font-size:0.78em; white-space:pre-wrap; margin:0;");
                        __builder4.AddContent(316, _job.OutputText);
                        __builder4.CloseElement();
                    }
                }
                ));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
    /// <summary>
    /// Maps the status string to a chip color by exact, case-sensitive match. RolledBack, any
    /// unrecognised status and a null job all fall back to Default.
    /// </summary>
    private Color StatusColor => _job?.Status switch
    {
        "Completed" => Color.Success,
        "Failed" => Color.Error,
        "Running" => Color.Info,
        "RolledBack" => Color.Default,
        _ => Color.Default
    };

    /// <summary>
    /// Only RolledBack is translated. Every other status is shown as the stored string, and a null
    /// job or status gives an empty label.
    /// </summary>
    private string StatusLabel => _job?.Status switch
    {
        "RolledBack" => Loc["InstallJobStatusRolledBack"],
        _ => _job?.Status ?? ""
    };

    /// <summary>
    /// Runs once when the component is first initialized. It loads the job, derives the upgrade
    /// facts from it, then leaves the page if nothing was found.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Loads by the route id; a null result means no job has that id.
        _job = await Jobs.GetFromDbAsync(JobId);
        // Called before the null check because RefreshUpgradeFacts resets the flags and returns
        // early for a null job itself.
        RefreshUpgradeFacts();
        // replace: true swaps this URL out of the browser history, so pressing Back on the
        // notifications list does not lead to the missing job again.
        if (_job is null)
            NavManager.NavigateTo("/notifications", replace: true);
    }

    /// <summary>
    /// Navigation to another job id on this same route reuses the component, so a JobId that no
    /// longer matches the loaded job triggers a reload here.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (_job is not null && _job.Id != JobId)
            await OnInitializedAsync();
    }

    /// <summary>
    /// Plain rollback handler. It reloads the job after the service call whether or not the call
    /// succeeded, so the status, error text and cleanup banner show whatever the service left in
    /// the database.
    /// </summary>
    private async Task RollbackAsync()
    {
        // Ignores the click when no job is loaded or when a rollback of either kind is already
        // running.
        if (_job is null || _rollingBack) return;
        // Set before the first await, so the render Blazor performs when the handler yields
        // already shows both buttons disabled.
        _rollingBack = true;
        try
        {
            // The service reports the outcome as a bool. If it throws instead, the reload and
            // snackbar are skipped and the exception propagates, while the finally block still
            // clears the flag.
            var ok = await Jobs.RollbackAsync(_job.Id);
            // Re-read by the job's own id. If the job no longer exists, _job becomes null and the
            // next render shows the not-found alert.
            _job = await Jobs.GetFromDbAsync(_job.Id);
            if (ok)
                Snackbar.Add(Loc["InstallJobRollbackDone"], Severity.Success);
            else
                Snackbar.Add(Loc["InstallJobRollbackFailed"], Severity.Error);
        }
        finally
        {
            // Cleared in finally so that a throwing service call cannot leave both buttons
            // disabled for the rest of the page's life.
            _rollingBack = false;
        }
    }

    /// <summary>
    /// Derives _isFailedUpgrade and _previousVersion from the job's stored JSON payload. Example:
    /// for a job needing cleanup whose payload has KeepData true and PreviousVersion 1.4.2, the
    /// result is true and 1.4.2. The same payload with KeepData false, or with a blank
    /// PreviousVersion, gives false and null.
    /// </summary>
    private void RefreshUpgradeFacts()
    {
        // Reset first, so a call on a reloaded or different job never keeps facts from an earlier
        // payload.
        _isFailedUpgrade = false;
        _previousVersion = null;
        // Stops here, with both facts cleared, when there is no job, no pending cleanup, or a
        // missing or whitespace-only payload.
        if (_job is null || !_job.NeedsCleanup || string.IsNullOrWhiteSpace(_job.PayloadJson))
            return;
        try
        {
            // A JSON null literal deserializes to null, and the check below treats that like a
            // payload without the needed fields.
            var payload = JsonSerializer.Deserialize<InstallJobPayload>(_job.PayloadJson);
            // All three conditions must hold. A payload that names a previous version but does not
            // keep data does not count as a failed upgrade here.
            if (payload is not null && payload.KeepData && !string.IsNullOrWhiteSpace(payload.PreviousVersion))
            {
                _isFailedUpgrade = true;
                _previousVersion = payload.PreviousVersion;
            }
        }
        catch
        {
            // Payload garbled — skip the upgrade aids.
        }
    }

    /// <summary>
    /// Return-to-previous-version handler. It asks the service to start a new job and, when the
    /// service returns that job's id, takes the administrator to the new job's page.
    /// </summary>
    private async Task RollbackToPreviousVersionAsync()
    {
        // Same guard as RollbackAsync. The shared flag stops this action and the plain rollback
        // from running at the same time.
        if (_job is null || _rollingBack) return;
        _rollingBack = true;
        try
        {
            // A null id means no new job was started. The page shows only the shared failure
            // message, with no reason from the service.
            var newJobId = await Jobs.RollbackToPreviousVersionAsync(_job.Id);
            _job = await Jobs.GetFromDbAsync(_job.Id);
            // Recomputed because the reloaded job may no longer need cleanup or may carry a
            // different payload, either of which hides the version-return button.
            RefreshUpgradeFacts();
            if (newJobId is not null)
            {
                // The success message is given the new job's id, so the administrator can identify
                // it after the page changes.
                Snackbar.Add(Loc["InstallJobRollbackPreviousStarted", newJobId.Value], Severity.Success);
                // Plain navigation rather than replace, so the browser's Back button returns from
                // the new job to this failed one.
                NavManager.NavigateTo($"/admin/jobs/{newJobId.Value}");
            }
            else
            {
                Snackbar.Add(Loc["InstallJobRollbackFailed"], Severity.Error);
            }
        }
        finally
        {
            // Cleared in finally, as in RollbackAsync, so a failed or throwing call re-enables
            // both buttons.
            _rollingBack = false;
        }
    }
}
