/*
 * Renders the admin diagnostics page in code through RenderTreeBuilder calls, with three panels:
 * first-time setup status, a routing check for one subdomain, and a table of reverse-proxy routes.
 * OnInitializedAsync runs LoadAsync once, which fills the setup flags from SystemConfigService and
 * SetupModeService and the route list from IProxyRouteService; the status and routes panels only
 * read those fields. The subdomain panel binds its text box to _subdomain, and the button, the
 * Rerun button and the Enter key all call RunDiagnostic. RunDiagnostic toggles _loading around the
 * call to IRoutingDiagnosticService and stores the result in _report, which RenderSubdomainPanel
 * draws. Service calls go through UserErrorHandler.RunAsync with a localized failure message, and
 * the route list falls back to an empty list when that returns null.
 */
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MelneVex.Platform.Services.AppStore;
using MelneVex.Platform.Services.Abstractions;
using MelneVex.Platform.Services.Services;
using MelneVex.Platform.Services;
using MelneVex.Licensing.Models;

namespace BradeTro.Web.Components.Pages.Diagnostics;

/// <summary>
/// Only users who satisfy the AdminOnly policy can reach the page at /system/diagnostics.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/system/diagnostics")]
public class Diagnostics : ComponentBase
{
    /// <summary>
    /// All services are supplied by dependency injection before initialization, so the
    /// null-forgiving defaults are never read as null once OnInitializedAsync runs.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    [Inject] private ILogger<Diagnostics> Logger { get; set; } = null!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = null!;
    [Inject] private IProxyRouteService ProxyRoutes { get; set; } = null!;
    [Inject] private ILanDomainProvider LanDomainProvider { get; set; } = null!;
    [Inject] private SetupModeService SetupModeSvc { get; set; } = null!;
    [Inject] private SystemConfigService SystemConfig { get; set; } = null!;
    [Inject] private IRoutingDiagnosticService RoutingDiagnostic { get; set; } = null!;

    /// <summary>
    /// SVG path markup passed as the Icon parameter of MudBlazor icons, alerts and buttons; the
    /// status panel and the alerts share these constants.
    /// </summary>
    private const string CheckCircleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
    private const string ShieldBadIcon = "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><path d=\"M12,2L4,5v6.09c0,5.05,3.41,9.76,8,10.91c4.59-1.15,8-5.86,8-10.91V5L12,2z M15.5,14.09l-1.41,1.41L12,13.42L9.91,15.5 L8.5,14.09L10.59,12L8.5,9.91L9.91,8.5L12,10.59l2.09-2.09l1.41,1.41L13.42,12L15.5,14.09z\"/></g>";
    private const string ScheduleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/><path d=\"M12.5 7H11v6l5.25 3.15.75-1.23-4.5-2.67z\"/>";
    private const string SearchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";

    // Setup status
    private bool _isSetupComplete;
    /// <summary>
    /// Only LoadAsync assigns this and _isSetupComplete, and only OnInitializedAsync calls it, so
    /// the status panel shows the state at page load until the page is opened again.
    /// </summary>
    private bool _windowExpired;

    // Subdomain check
    private string _subdomain = "";
    /// <summary>
    /// Null both before the first check and while a check runs; RenderSubdomainPanel draws results
    /// only when this is non-null and _loading is false.
    /// </summary>
    private SubdomainDiagnosticReport? _report;
    /// <summary>
    /// True only while RunDiagnostic awaits the service; it switches the panel to a spinner and
    /// disables the Run button so a second check cannot start from that button.
    /// </summary>
    private bool _loading;

    // Routes
    private List<ProxyRouteInfo> _routes = new();

    /// <summary>
    /// Lays out the page title, heading, subtitle and three MudPaper cards, each of which gets a
    /// panel method as its ChildContent. Sequence numbers are fixed literals that must stay unique
    /// within one builder. Each nested lambda gets its own builder, so numbering starts again at 0
    /// inside it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser tab title; the same localized key also feeds the visible h3
        // heading below.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", TextFragment(Loc["DiagnosticsPageTitle"]));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", Typo.h3);
        builder.AddComponentParameter(4, "Class", "mb-4");
        builder.AddComponentParameter(5, "ChildContent", TextFragment(Loc["DiagnosticsPageTitle"]));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Class", "mb-4");
        builder.AddComponentParameter(8, "ChildContent", TextFragment(Loc["DiagnosticsPageSubtitle"]));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(9);
        builder.AddComponentParameter(10, "Class", "pa-4 mb-4");
        builder.AddComponentParameter(11, "Elevation", 2);
        // The method group converts to a RenderFragment, so the panel is built when the paper
        // renders its content, not here.
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)RenderStatusPanel);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(13);
        builder.AddComponentParameter(14, "Class", "pa-4 mb-4");
        builder.AddComponentParameter(15, "Elevation", 2);
        builder.AddComponentParameter(16, "ChildContent", (RenderFragment)RenderSubdomainPanel);
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(17);
        builder.AddComponentParameter(18, "Class", "pa-4");
        builder.AddComponentParameter(19, "Elevation", 2);
        builder.AddComponentParameter(20, "ChildContent", (RenderFragment)RenderRoutesPanel);
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps a plain string as a fragment so it can be passed as ChildContent. AddContent renders
    /// it as encoded text, and a null string renders nothing.
    /// </summary>
    private static RenderFragment TextFragment(string? text) => b => b.AddContent(0, text);

    /// <summary>
    /// Draws a heading row with a colored chip, a three-item info grid, and at most one alert. The
    /// chip label and color come from GetSetupModeLabel and GetSetupModeColor, so the chip and the
    /// grid's status item follow the same two flags.
    /// </summary>
    private void RenderStatusPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Spacing", 3);
        builder.AddComponentParameter(4, "Class", "mb-3");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudText>(0);
            b.AddComponentParameter(1, "Typo", Typo.h5);
            b.AddComponentParameter(2, "ChildContent", TextFragment(Loc["DiagnosticsPlatformStatus"]));
            b.CloseComponent();

            b.OpenComponent<MudChip<string>>(3);
            b.AddComponentParameter(4, "Size", Size.Small);
            b.AddComponentParameter(5, "Color", GetSetupModeColor());
            b.AddComponentParameter(6, "Variant", Variant.Filled);
            b.AddComponentParameter(7, "ChildContent", TextFragment(GetSetupModeLabel()));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(6);
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(b =>
        {
            // The base domain and admin address are read from LanDomainProvider on every render
            // rather than cached in a field.
            b.AddContent(0, RenderInfoItem(Loc["DiagnosticsSetupMode"], (RenderFragment)RenderSetupStatus));
            b.AddContent(1, RenderInfoItem(Loc["DiagnosticsBaseDomain"], TextFragment(LanDomainProvider.CurrentDomain)));
            b.AddContent(2, RenderInfoItem(Loc["DiagnosticsAdminHost"], TextFragment(LanDomainProvider.AdminUrl)));
        }));
        builder.CloseComponent();

        // The error alert depends only on _windowExpired. The warning alert appears only when the
        // window has not expired and setup is incomplete. With setup complete and no expiry, no
        // alert is drawn.
        if (_windowExpired)
        {
            builder.OpenComponent<MudAlert>(8);
            builder.AddComponentParameter(9, "Severity", Severity.Error);
            builder.AddComponentParameter(10, "Class", "mt-3");
            builder.AddComponentParameter(11, "Icon", ShieldBadIcon);
            builder.AddComponentParameter(12, "ChildContent", (RenderFragment)RenderExpiredAlert);
            builder.CloseComponent();
        }
        else if (!_isSetupComplete)
        {
            builder.OpenComponent<MudAlert>(13);
            builder.AddComponentParameter(14, "Severity", Severity.Warning);
            builder.AddComponentParameter(15, "Class", "mt-3");
            builder.AddComponentParameter(16, "Icon", ScheduleIcon);
            builder.AddComponentParameter(17, "ChildContent", (RenderFragment)RenderSetupModeAlert);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Builds one grid cell with a caption above a value fragment. On a 12-column grid, xs 12 gives
    /// a full-width cell on small screens, and md 4 puts the three items side by side from the
    /// medium breakpoint up.
    /// </summary>
    private static RenderFragment RenderInfoItem(string caption, RenderFragment value) => builder =>
    {
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "md", 4);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudStack>(0);
            b.AddComponentParameter(1, "Spacing", 1);
            b.AddComponentParameter(2, "ChildContent", (RenderFragment)(s =>
            {
                s.OpenComponent<MudText>(0);
                s.AddComponentParameter(1, "Typo", Typo.caption);
                s.AddComponentParameter(2, "Color", Color.Default);
                s.AddComponentParameter(3, "ChildContent", TextFragment(caption));
                s.CloseComponent();

                s.OpenComponent<MudText>(4);
                s.AddComponentParameter(5, "Typo", Typo.body2);
                s.AddComponentParameter(6, "ChildContent", value);
                s.CloseComponent();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Checks _isSetupComplete before _windowExpired, so a completed setup always shows the success
    /// line. Each branch uses its own sequence numbers for its text so the diff can tell the
    /// branches apart. The icon reuses 0 to 4 from RenderStatusIcon in every branch.
    /// </summary>
    private void RenderSetupStatus(RenderTreeBuilder builder)
    {
        if (_isSetupComplete)
        {
            RenderStatusIcon(builder, CheckCircleIcon, Color.Success);
            builder.OpenElement(4, "span");
            builder.AddContent(5, Loc["DiagnosticsSetupComplete"]);
            builder.CloseElement();
        }
        else if (_windowExpired)
        {
            RenderStatusIcon(builder, ShieldBadIcon, Color.Error);
            builder.AddMarkupContent(6, "<span>Window expired — security enforced</span>");
        }
        else
        {
            RenderStatusIcon(builder, ScheduleIcon, Color.Warning);
            builder.OpenElement(7, "span");
            builder.AddContent(8, Loc["DiagnosticsSetupModeActive"]);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Static helper that writes one small icon with a right margin into the caller's builder,
    /// using sequence numbers 0 to 4 of that builder.
    /// </summary>
    private static void RenderStatusIcon(RenderTreeBuilder builder, string icon, Color color)
    {
        builder.OpenComponent<MudIcon>(0);
        builder.AddComponentParameter(1, "Icon", icon);
        builder.AddComponentParameter(2, "Color", color);
        builder.AddComponentParameter(3, "Size", Size.Small);
        builder.AddComponentParameter(4, "Class", "mr-1");
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the expired-window alert body: a title, an explanation with the expiry time, and a
    /// fix line linking to /setup plus a restart command. Only fixed strings go through
    /// AddMarkupContent. The expiry time goes through AddContent and is rendered as text.
    /// </summary>
    private void RenderExpiredAlert(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b =>
            b.AddMarkupContent(0, "Setup window expired — security restrictions active")));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(3);
        builder.AddComponentParameter(4, "Typo", Typo.body2);
        builder.AddComponentParameter(5, "Class", "mt-1");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(b =>
        {
            b.AddMarkupContent(0, "\n                The 10-minute setup window passed without setup being completed.\n                ");
            // When WindowExpiresAtUtc has a value, it is converted to server local time and
            // formatted as yyyy-MM-dd HH:mm; otherwise an empty string is added, so the sentence
            // is simply left out.
            b.AddContent(1, SetupModeSvc.WindowExpiresAtUtc.HasValue
                ? $"Expired at {SetupModeSvc.WindowExpiresAtUtc.Value.ToLocalTime():yyyy-MM-dd HH:mm} (local time)."
                : "");
            b.AddMarkupContent(2, "\n                The security middleware is enforcing host restrictions: raw-IP access\n                is rejected, and RequireHost cannot be toggled without a restart.\n            ");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(7);
        builder.AddComponentParameter(8, "Typo", Typo.body2);
        builder.AddComponentParameter(9, "Class", "mt-2");
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(b =>
        {
            b.AddMarkupContent(0, "<b>Fix:</b> Complete the setup wizard at\n                ");
            b.OpenComponent<MudLink>(1);
            b.AddComponentParameter(2, "Href", "/setup");
            b.AddComponentParameter(3, "Color", Color.Error);
            b.AddComponentParameter(4, "ChildContent", TextFragment("/setup"));
            b.CloseComponent();
            b.AddMarkupContent(5, ",\n                or restart the service to get a fresh 10-minute window:\n                ");
            b.AddMarkupContent(6, "<code>sudo systemctl restart melnevex-admin</code>");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the active-setup-mode alert body: a localized warning title followed by the expiry
    /// time, shown only when SetupModeService reports one, and fixed guidance text.
    /// </summary>
    private void RenderSetupModeAlert(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.subtitle2);
        builder.AddComponentParameter(2, "ChildContent", TextFragment(Loc["DiagnosticsSetupModeWarning"]));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(3);
        builder.AddComponentParameter(4, "Typo", Typo.body2);
        builder.AddComponentParameter(5, "Class", "mt-1");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(0, SetupModeSvc.WindowExpiresAtUtc.HasValue
                ? $"Setup window expires at {SetupModeSvc.WindowExpiresAtUtc.Value.ToLocalTime():yyyy-MM-dd HH:mm} (local time)."
                : "");
            b.AddMarkupContent(1, "\n                HTTPS redirect and RequireHost are skipped during setup mode.\n                Complete the wizard before the window closes.\n            ");
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the input row with a text field and a Run button, then one of three states below it. A
    /// spinner shows while _loading is true. The report header and one card per check show when a
    /// report exists. Nothing shows before the first check or when the last run returned null.
    /// </summary>
    private void RenderSubdomainPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h5);
        builder.AddComponentParameter(2, "Class", "mb-3");
        builder.AddComponentParameter(3, "ChildContent", TextFragment(Loc["DiagnosticsSubdomainCheck"]));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.body2);
        builder.AddComponentParameter(6, "Class", "mb-3");
        builder.AddComponentParameter(7, "ChildContent", TextFragment(Loc["DiagnosticsSubdomainCheckDesc"]));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(8);
        builder.AddComponentParameter(9, "Row", true);
        builder.AddComponentParameter(10, "AlignItems", AlignItems.End);
        builder.AddComponentParameter(11, "Spacing", 2);
        builder.AddComponentParameter(12, "Class", "mb-4");
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudTextField<string>>(0);
            b.AddComponentParameter(1, "Label", Loc["DiagnosticsSubdomainLabel"]);
            b.AddComponentParameter(2, "Placeholder", "e.g., dms2");
            b.AddComponentParameter(3, "Variant", Variant.Outlined);
            // Immediate makes the field raise ValueChanged on each keystroke instead of on blur,
            // so pressing Enter runs the check on the text just typed.
            b.AddComponentParameter(4, "Immediate", true);
            b.AddComponentParameter(5, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSubdomainKeyPress));
            b.AddComponentParameter(6, "Style", "max-width: 300px;");
            b.AddComponentParameter(7, "Value", _subdomain);
            // This callback is the only place _subdomain changes, so RunDiagnostic always reads
            // what the field shows.
            b.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _subdomain = value));
            b.CloseComponent();

            b.OpenComponent<MudButton>(9);
            b.AddComponentParameter(10, "Variant", Variant.Filled);
            b.AddComponentParameter(11, "Color", Color.Primary);
            b.AddComponentParameter(12, "StartIcon", SearchIcon);
            // EventCallback.Factory with this as receiver makes Blazor re-render the component
            // once the returned task completes.
            b.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunDiagnostic));
            b.AddComponentParameter(14, "Disabled", _loading);
            b.AddComponentParameter(15, "ChildContent", TextFragment(Loc["DiagnosticsRunCheck"]));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        if (_loading)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "d-flex align-center justify-center pa-6");
            builder.OpenComponent<MudProgressCircular>(16);
            builder.AddComponentParameter(17, "Indeterminate", true);
            builder.AddComponentParameter(18, "Size", Size.Large);
            builder.CloseComponent();
            builder.OpenComponent<MudText>(19);
            builder.AddComponentParameter(20, "Typo", Typo.body2);
            builder.AddComponentParameter(21, "Class", "ml-3");
            builder.AddComponentParameter(22, "ChildContent", TextFragment(Loc["DiagnosticsRunning"]));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_report is not null)
        {
            // Copied into a local so the nested header fragment reads this report even if _report
            // is replaced or cleared before that fragment runs.
            var report = _report;

            builder.OpenComponent<MudStack>(23);
            builder.AddComponentParameter(24, "Row", true);
            builder.AddComponentParameter(25, "AlignItems", AlignItems.Center);
            builder.AddComponentParameter(26, "Spacing", 2);
            builder.AddComponentParameter(27, "Class", "mb-3");
            builder.AddComponentParameter(28, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudChip<string>>(0);
                b.AddComponentParameter(1, "Size", Size.Small);
                b.AddComponentParameter(2, "Color", GetOverallColor());
                b.AddComponentParameter(3, "Variant", Variant.Filled);
                b.AddComponentParameter(4, "ChildContent", TextFragment(GetOverallLabel()));
                b.CloseComponent();

                b.OpenComponent<MudText>(5);
                b.AddComponentParameter(6, "Typo", Typo.caption);
                b.AddComponentParameter(7, "Color", Color.Default);
                // The localized template receives the checked full domain and the report time,
                // converted to local time with seconds.
                b.AddComponentParameter(8, "ChildContent", TextFragment(Loc["DiagnosticsGenerated",
                    report.FullDomain,
                    report.GeneratedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")]));
                b.CloseComponent();

                b.OpenComponent<MudSpacer>(9);
                b.CloseComponent();

                b.OpenComponent<MudButton>(10);
                b.AddComponentParameter(11, "Variant", Variant.Outlined);
                b.AddComponentParameter(12, "Size", Size.Small);
                b.AddComponentParameter(13, "StartIcon", RefreshIcon);
                // Rerun sends the text box's current _subdomain, not report.FullDomain, so editing
                // the field and pressing Rerun checks the new name.
                b.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunDiagnostic));
                b.AddComponentParameter(15, "ChildContent", TextFragment(Loc["Rerun"]));
                b.CloseComponent();
            }));
            builder.CloseComponent();

            // Checks are drawn in the order the report lists them. Each card's tint and left
            // border come from GetCheckStyle for that check's severity.
            foreach (var check in report.Checks)
            {
                builder.OpenComponent<MudPaper>(29);
                builder.AddComponentParameter(30, "Class", "mb-2 pa-3");
                builder.AddComponentParameter(31, "Elevation", 0);
                builder.AddComponentParameter(32, "Style", GetCheckStyle(check.Severity));
                builder.AddComponentParameter(33, "ChildContent", RenderCheck(check));
                builder.CloseComponent();
            }
        }
    }

    /// <summary>
    /// Returns a fragment that draws a severity icon beside the check's title and description. The
    /// icon and its color come from the same severity switch family as the card style, so all three
    /// stay consistent.
    /// </summary>
    private RenderFragment RenderCheck(DiagnosticCheck check) => builder =>
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Start);
        builder.AddComponentParameter(3, "Spacing", 2);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudIcon>(0);
            b.AddComponentParameter(1, "Icon", GetSeverityIcon(check.Severity));
            b.AddComponentParameter(2, "Color", GetSeverityColor(check.Severity));
            b.CloseComponent();

            b.OpenElement(3, "div");
            b.AddAttribute(4, "style", "flex:1;");

            b.OpenComponent<MudText>(5);
            b.AddComponentParameter(6, "Typo", Typo.subtitle2);
            b.AddComponentParameter(7, "ChildContent", TextFragment(check.Title));
            b.CloseComponent();

            b.OpenComponent<MudText>(8);
            b.AddComponentParameter(9, "Typo", Typo.body2);
            b.AddComponentParameter(10, "Class", "mt-1");
            b.AddComponentParameter(11, "ChildContent", TextFragment(check.Description));
            b.CloseComponent();

            // A fix box appears only when SuggestedFix has non-whitespace text; null, empty or
            // blank values leave the card with just the title and description.
            if (!string.IsNullOrWhiteSpace(check.SuggestedFix))
            {
                b.OpenComponent<MudPaper>(12);
                b.AddComponentParameter(13, "Class", "mt-2 pa-2");
                b.AddComponentParameter(14, "Elevation", 0);
                b.AddComponentParameter(15, "Style", "background:rgba(33,150,243,0.08);");
                b.AddComponentParameter(16, "ChildContent", (RenderFragment)(p =>
                {
                    p.OpenComponent<MudText>(0);
                    p.AddComponentParameter(1, "Typo", Typo.body2);
                    p.AddComponentParameter(2, "ChildContent", (RenderFragment)(t =>
                    {
                        t.OpenElement(0, "b");
                        t.AddContent(1, Loc["AppDiagnosticDialogFix"]);
                        t.CloseElement();
                        t.AddContent(2, " ");
                        t.AddContent(3, check.SuggestedFix);
                    }));
                    p.CloseComponent();
                }));
                b.CloseComponent();
            }

            b.CloseElement();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Draws a header with a Refresh button, then either the routes table or an info alert. The
    /// empty case covers both a service with no routes and a failed load, since LoadAsync and
    /// LoadRoutes replace null with an empty list.
    /// </summary>
    private void RenderRoutesPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "Justify", Justify.SpaceBetween);
        builder.AddComponentParameter(3, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(4, "Class", "mb-3");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudText>(0);
            b.AddComponentParameter(1, "Typo", Typo.h5);
            b.AddComponentParameter(2, "ChildContent", TextFragment(Loc["DiagnosticsRegisteredRoutes"]));
            b.CloseComponent();

            b.OpenComponent<MudButton>(3);
            b.AddComponentParameter(4, "Variant", Variant.Outlined);
            b.AddComponentParameter(5, "StartIcon", RefreshIcon);
            // Refresh calls LoadRoutes only; the setup flags and any subdomain report stay as they
            // are.
            b.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadRoutes));
            b.AddComponentParameter(7, "ChildContent", TextFragment(Loc["Refresh"]));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        if (_routes.Any())
        {
            builder.OpenComponent<MudTable<ProxyRouteInfo>>(6);
            builder.AddComponentParameter(7, "Items", (IEnumerable<ProxyRouteInfo>)_routes);
            builder.AddComponentParameter(8, "Hover", true);
            builder.AddComponentParameter(9, "Elevation", 0);
            builder.AddComponentParameter(10, "HeaderContent", (RenderFragment)(b =>
            {
                b.OpenComponent<MudTh>(0);
                b.AddComponentParameter(1, "ChildContent", TextFragment("Host"));
                b.CloseComponent();
                b.OpenComponent<MudTh>(2);
                b.AddComponentParameter(3, "ChildContent", TextFragment("Destination"));
                b.CloseComponent();
                b.OpenComponent<MudTh>(4);
                b.AddComponentParameter(5, "ChildContent", TextFragment("Cluster"));
                b.CloseComponent();
            }));
            // RowTemplate is invoked once per ProxyRouteInfo in _routes and gives Host,
            // Destination and ClusterId cells. Each DataLabel matches its header text so the cell
            // keeps a label when MudTable stacks rows on narrow screens.
            builder.AddComponentParameter(11, "RowTemplate", (RenderFragment<ProxyRouteInfo>)(route => b =>
            {
                b.OpenComponent<MudTd>(0);
                b.AddComponentParameter(1, "DataLabel", "Host");
                b.AddComponentParameter(2, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudChip<string>>(0);
                    c.AddComponentParameter(1, "Color", Color.Primary);
                    c.AddComponentParameter(2, "Size", Size.Small);
                    c.AddComponentParameter(3, "ChildContent", TextFragment(route.Host));
                    c.CloseComponent();
                }));
                b.CloseComponent();

                b.OpenComponent<MudTd>(3);
                b.AddComponentParameter(4, "DataLabel", "Destination");
                b.AddComponentParameter(5, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudText>(0);
                    c.AddComponentParameter(1, "Typo", Typo.body2);
                    c.AddComponentParameter(2, "ChildContent", TextFragment(route.Destination));
                    c.CloseComponent();
                }));
                b.CloseComponent();

                b.OpenComponent<MudTd>(6);
                b.AddComponentParameter(7, "DataLabel", "Cluster");
                b.AddComponentParameter(8, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<MudText>(0);
                    c.AddComponentParameter(1, "Typo", Typo.body2);
                    c.AddComponentParameter(2, "Color", Color.Default);
                    c.AddComponentParameter(3, "ChildContent", TextFragment(route.ClusterId));
                    c.CloseComponent();
                }));
                b.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudAlert>(12);
            builder.AddComponentParameter(13, "Severity", Severity.Info);
            builder.AddComponentParameter(14, "ChildContent", TextFragment("No proxy routes configured."));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Runs once when the component initializes; the first render after this shows the loaded flags
    /// and routes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    /// <summary>
    /// Fills the status flags and the route list. The two synchronous service calls are wrapped in
    /// Task.FromResult so they can pass through ErrorHandler.RunAsync along with its failure
    /// message and the caller name.
    /// </summary>
    private async Task LoadAsync()
    {
        _isSetupComplete = await ErrorHandler.RunAsync(
            () => Task.FromResult(SystemConfig.IsSetupComplete()),
            Loc["DiagnosticsLoadFailed"], nameof(LoadAsync));

        // Read directly from SetupModeService without the error wrapper.
        _windowExpired = SetupModeSvc.HasWindowExpired;

        // A null result becomes an empty list, so _routes is never null and RenderRoutesPanel can
        // call Any on it.
        _routes = await ErrorHandler.RunAsync(
            () => Task.FromResult(ProxyRoutes.GetRoutes()),
            Loc["DiagnosticsLoadFailed"], nameof(LoadAsync))
                  ?? new();
    }

    /// <summary>
    /// Reloads only the route list, with the same empty-list fallback as LoadAsync. The caller name
    /// passed is LoadRoutes, so a failure here can be told apart from one during initial load.
    /// </summary>
    private async Task LoadRoutes()
    {
        _routes = await ErrorHandler.RunAsync(
            () => Task.FromResult(ProxyRoutes.GetRoutes()),
            Loc["DiagnosticsLoadFailed"], nameof(LoadRoutes))
            ?? new();
    }

    /// <summary>
    /// Runs the routing check for the trimmed _subdomain. An empty or whitespace-only value only
    /// shows a warning snackbar. Otherwise the method clears the old report, shows the spinner,
    /// awaits the service and then shows whatever came back.
    /// </summary>
    private async Task RunDiagnostic()
    {
        if (string.IsNullOrWhiteSpace(_subdomain))
        {
            Snackbar.Add(Loc["DiagnosticsSubdomainRequired"], Severity.Warning);
            return;
        }

        // Clearing _report and calling StateHasChanged before the await makes the spinner appear
        // and the Run button disable during the call, not after it.
        _loading = true;
        _report = null;
        StateHasChanged();

        // Surrounding spaces are removed before the call, so " dms2 " is checked as "dms2". If
        // RunAsync returns null, _report stays null and the panel shows only the input row.
        _report = await ErrorHandler.RunAsync(
            () => RoutingDiagnostic.DiagnoseSubdomainAsync(_subdomain.Trim()),
            Loc["DiagnosticsRunFailed"], nameof(RunDiagnostic));

        // Resetting _loading after the await hides the spinner and re-enables the button whether a
        // report or null came back.
        _loading = false;
        StateHasChanged();
    }

    /// <summary>
    /// Only the Enter key starts a check; other keys only update _subdomain through the
    /// ValueChanged binding.
    /// </summary>
    private void OnSubdomainKeyPress(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
            RunDiagnostic();
    }

    /// <summary>
    /// An expired window counts only while setup is incomplete. For example, _isSetupComplete false
    /// with _windowExpired true gives "Window expired", and _isSetupComplete true gives the
    /// complete label whatever _windowExpired holds.
    /// </summary>
    private string GetSetupModeLabel()
    {
        if (!_isSetupComplete && _windowExpired)
            return "Window expired";
        if (!_isSetupComplete)
            return Loc["DiagnosticsSetupModeActive"];
        return Loc["DiagnosticsSetupComplete"];
    }

    /// <summary>
    /// Uses the same branch order as GetSetupModeLabel, so each chip color matches its label: Error
    /// for an expired window, Warning for setup mode, Success for complete.
    /// </summary>
    private Color GetSetupModeColor()
    {
        if (!_isSetupComplete && _windowExpired)
            return Color.Error;
        if (!_isSetupComplete)
            return Color.Warning;
        return Color.Success;
    }

    /// <summary>
    /// Tried in order, first match wins. A report with HasCritical gets the issues label even if it
    /// also has warnings. Otherwise one Warning check is enough for the warnings label, so checks
    /// of Pass and Warning give warnings. Only reports with neither get the all-passed label.
    /// Reports whose checks use other severities, such as the default case of GetSeverityIcon, also
    /// reach the all-passed label.
    /// </summary>
    private string GetOverallLabel() =>
        _report is null ? "—"
        : _report.HasCritical ? Loc["IssuesFound"]
        : _report.Checks.Any(c => c.Severity == DiagnosticSeverity.Warning) ? Loc["AppDiagnosticDialogWarnings"]
        : Loc["AppDiagnosticDialogAllPassed"];

    /// <summary>
    /// Uses the same branch order as GetOverallLabel, so the chip color always agrees with its
    /// label. The null branch is not reached from RenderSubdomainPanel, which draws the chip only
    /// when _report is non-null.
    /// </summary>
    private Color GetOverallColor() =>
        _report is null ? Color.Default
        : _report.HasCritical ? Color.Error
        : _report.Checks.Any(c => c.Severity == DiagnosticSeverity.Warning) ? Color.Warning
        : Color.Success;

    /// <summary>
    /// Maps Critical, Warning and Ok to their own icons; any other severity value falls to the
    /// default icon rather than throwing.
    /// </summary>
    private static string GetSeverityIcon(DiagnosticSeverity s) => s switch
    {
        DiagnosticSeverity.Critical => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>",
        DiagnosticSeverity.Warning => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>",
        DiagnosticSeverity.Ok => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>",
        _ => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z\"/>"
    };

    /// <summary>
    /// Uses the same severity buckets as GetSeverityIcon and GetCheckStyle, with Info color for any
    /// severity other than Critical, Warning or Ok.
    /// </summary>
    private static Color GetSeverityColor(DiagnosticSeverity s) => s switch
    {
        DiagnosticSeverity.Critical => Color.Error,
        DiagnosticSeverity.Warning => Color.Warning,
        DiagnosticSeverity.Ok => Color.Success,
        _ => Color.Info
    };

    /// <summary>
    /// Gives each card a light tint and a 4-pixel left border in its severity's color; unlisted
    /// severities get the same blue tint used for the fix box in RenderCheck.
    /// </summary>
    private static string GetCheckStyle(DiagnosticSeverity s) => s switch
    {
        DiagnosticSeverity.Critical => "background:rgba(244,67,54,0.06); border-left:4px solid #f44336;",
        DiagnosticSeverity.Warning => "background:rgba(255,152,0,0.06); border-left:4px solid #ff9800;",
        DiagnosticSeverity.Ok => "background:rgba(76,175,80,0.06); border-left:4px solid #4caf50;",
        _ => "background:rgba(33,150,243,0.06); border-left:4px solid #2196f3;"
    };
}
