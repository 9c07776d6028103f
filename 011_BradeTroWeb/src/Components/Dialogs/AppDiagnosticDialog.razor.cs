/*
 * Renders a dialog that runs one diagnosis for an installed app, shows the result as a list of
 * severity-coloured checks, and offers inline container logs, a logs page link, clipboard copy,
 * rerun and close. The UI is built by hand in BuildRenderTree, which splits into content and
 * action fragments. Those fragments read four private fields (_report, _loading, _inlineLogs,
 * _loadingLogs). The async handlers RunDiagnosis and FetchInlineLogsAsync set a busy flag and call
 * StateHasChanged before awaiting, then clear the flag and re-render in a finally block.
 * ContainerLogsTarget decides whether the log actions are enabled and which container they
 * address.
 */
using MelneVex.Platform.Services.AppStore;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using MudBlazor;

namespace BradeTro.Web.Components.Dialogs;

/// <summary>
/// Read-only diagnostic popup — calls IAppDiagnosticService.DiagnoseAsync and
/// renders the resulting checks with severity icons. The report can be copied
/// to the clipboard through JS interop.
/// </summary>
public class AppDiagnosticDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the dialog host. Close() and Cancel() on it end the dialog, and
    /// OpenContainerLogs relies on Close() before navigating away.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// Passed to DiagnoseAsync, used in the operation name and header subtitle, and the last
    /// fallback for the container name.
    /// </summary>
    [Parameter, EditorRequired] public string AppId { get; set; } = "";
    /// <summary>
    /// Passed to DiagnoseAsync and shown in the header subtitle next to AppId and Port.
    /// </summary>
    [Parameter, EditorRequired] public string Domain { get; set; } = "";
    /// <summary>
    /// Stays 0 when the caller does not set it; it is still passed to DiagnoseAsync and shown in
    /// the subtitle.
    /// </summary>
    [Parameter] public int Port { get; set; }
    [Parameter] public string? ComposeDir { get; set; }
    /// <summary>
    /// Besides being sent to DiagnoseAsync, a non-empty value takes priority when naming the
    /// container for the log actions.
    /// </summary>
    [Parameter] public string? Subdomain { get; set; }
    [Parameter] public string? InstanceId { get; set; }
    /// <summary>
    /// When false, OnInitializedAsync skips the first run, so the content shows the no-report
    /// warning until Rerun is clicked.
    /// </summary>
    [Parameter] public bool AutoRun { get; set; } = true;

    [Inject] private IAppDiagnosticService Diagnostic { get; set; } = null!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = null!;
    [Inject] private ILogger<AppDiagnosticDialog> Logger { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    /// <summary>
    /// Used only by FetchInlineLogsAsync to find the container by name and read its recent output.
    /// </summary>
    [Inject] private MelneVex.Platform.Services.Container.IDockerRuntimeService Docker { get; set; } = null!;

    /// <summary>
    /// SVG inner markup strings handed to MudIcon's Icon parameter and to button StartIcon; they
    /// are drawn as-is.
    /// </summary>
    private const string DiagnosticsIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M20,6h-4V4c0-1.1-0.9-2-2-2h-4C8.9,2,8,2.9,8,4v2H4C2.9,6,2,6.9,2,8v12c0,1.1,0.9,2,2,2h16c1.1,0,2-0.9,2-2V8 C22,6.9,21.1,6,20,6z M10,4h4v2h-4V4z M16,15h-3v3h-2v-3H8v-2h3v-3h2v3h3V15z\"/></g></g>";
    private const string TerminalIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,4H4C2.89,4,2,4.9,2,6v12c0,1.1,0.89,2,2,2h16c1.1,0,2-0.9,2-2V6C22,4.9,21.11,4,20,4z M20,18H4V8h16V18z M18,17h-6v-2 h6V17z M7.5,17l-1.41-1.41L8.67,13l-2.59-2.59L7.5,9l4,4L7.5,17z\"/></g>";
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";
    private const string CopyIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z\"/>";
    private const string LogsIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zm2 16H8v-2h8v2zm0-4H8v-2h8v2zm-3-5V3.5L18.5 9H13z\"/>";

    /// <summary>
    /// pre-wrap keeps the line breaks of the fetched log text, break-all wraps long unbroken
    /// tokens, and max-height with overflow:auto turns a 200-line dump into a scrolling box.
    /// </summary>
    private const string InlineLogsStyle =
        "max-height: 320px; overflow:auto; background:#000; color:#d4d4d4; " +
        "font-family:'Cascadia Code','Consolas',monospace; font-size:11px; padding:8px 10px; " +
        "white-space:pre-wrap; word-break:break-all; border-radius:4px;";

    /// <summary>
    /// Try to resolve the per-app container name we should jump to. A sub-domain
    /// instance is preferred, then the instance id; falls back to canonical
    /// melnevex-{appId} when neither is in play.
    /// </summary>
    private string? ContainerLogsTarget =>
        !string.IsNullOrEmpty(Subdomain) ? $"melnevex-{Subdomain}"
        : !string.IsNullOrEmpty(InstanceId) ? $"melnevex-{InstanceId}"
        : !string.IsNullOrEmpty(AppId) ? $"melnevex-{AppId}"
        : null;

    /// <summary>
    /// MudDialog takes the two fragments as its DialogContent and DialogActions slots, so every
    /// re-render redraws both from the current field values.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)RenderDialogContent);
        builder.AddComponentParameter(2, "DialogActions", (RenderFragment)RenderDialogActions);
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows one of three states in order: a spinner while _loading is set, a warning when there is
    /// no report, or the report with its checks and the logs panel. The header row is always drawn
    /// first.
    /// </summary>
    private void RenderDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Spacing", 2);
        builder.AddComponentParameter(4, "Class", "mb-3");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderHeader);
        builder.CloseComponent();

        // A rerun also lands here, so the previous report is hidden while the new one is computed.
        if (_loading)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "d-flex align-center justify-center pa-6");
            builder.OpenComponent<MudProgressCircular>(8);
            builder.AddComponentParameter(9, "Indeterminate", true);
            builder.AddComponentParameter(10, "Size", Size.Large);
            builder.CloseComponent();
            builder.OpenComponent<MudText>(11);
            builder.AddComponentParameter(12, "Typo", Typo.body2);
            builder.AddComponentParameter(13, "Class", "ml-3");
            builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(b => b.AddContent(0, Loc["AppDiagnosticDialogRunningChecks"])));
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        // Reached when AutoRun was false and no run has been started yet, or when the last run
        // left _report null.
        if (_report is null)
        {
            builder.OpenComponent<MudAlert>(15);
            builder.AddComponentParameter(16, "Severity", Severity.Warning);
            builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(b => b.AddContent(0, Loc["AppDiagnosticDialogNoReport"])));
            builder.CloseComponent();
            return;
        }

        // The deferred ChildContent fragment runs later, when MudText renders. Copying the field
        // into a local means the fragment reads the same non-null report checked above.
        var report = _report;
        builder.OpenComponent<MudText>(18);
        builder.AddComponentParameter(19, "Typo", Typo.caption);
        builder.AddComponentParameter(20, "Color", Color.Secondary);
        builder.AddComponentParameter(21, "Class", "mb-3");
        // The service timestamp is in UTC and is shown in server local time here. CopyReport, by
        // contrast, writes it as UTC.
        builder.AddComponentParameter(22, "ChildContent", (RenderFragment)(b => b.AddContent(0,
            Loc["AppDiagnosticDialogGenerated", report.GeneratedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")])));
        builder.CloseComponent();

        // Checks are drawn in the order the report lists them. The foreach variable is fresh per
        // iteration, so each lambda renders its own check.
        foreach (var check in report.Checks)
        {
            builder.OpenComponent<MudPaper>(23);
            builder.AddComponentParameter(24, "Class", "mb-2 pa-3");
            builder.AddComponentParameter(25, "Elevation", 0);
            builder.AddComponentParameter(26, "Style", GetCheckStyle(check.Severity));
            builder.AddComponentParameter(27, "ChildContent", (RenderFragment)(b => RenderCheck(b, check)));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudPaper>(28);
        builder.AddComponentParameter(29, "Class", "mt-3 pa-3");
        builder.AddComponentParameter(30, "Elevation", 0);
        builder.AddComponentParameter(31, "Style", "border:1px solid #333; background:#1e1e1e;");
        builder.AddComponentParameter(32, "ChildContent", (RenderFragment)RenderLogsPanel);
        builder.CloseComponent();
    }

    /// <summary>
    /// The icon colour only distinguishes critical from not critical. With no report yet,
    /// `_report?.HasCritical ?? false` gives false, so it shows Success colour even while loading.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudIcon>(0);
        builder.AddComponentParameter(1, "Icon", DiagnosticsIcon);
        builder.AddComponentParameter(2, "Color", _report?.HasCritical ?? false ? Color.Error : Color.Success);
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.h6);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(b => b.AddContent(0, Loc["AppDiagnosticDialogTitle"])));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(7);
        builder.AddComponentParameter(8, "Typo", Typo.caption);
        builder.AddComponentParameter(9, "Color", Color.Secondary);
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(b => b.AddContent(0, Loc["AppDiagnosticDialogSubtitle", AppId, Domain, Port])));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<MudSpacer>(11);
        builder.CloseComponent();

        // The chip carries the finer summary; see GetOverallLabel and GetOverallColor for how
        // warnings and empty reports are told apart.
        builder.OpenComponent<MudChip<string>>(12);
        builder.AddComponentParameter(13, "Size", Size.Small);
        builder.AddComponentParameter(14, "Color", GetOverallColor());
        builder.AddComponentParameter(15, "Variant", Variant.Filled);
        builder.AddComponentParameter(16, "Class", "ml-2");
        builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(b => b.AddContent(0, GetOverallLabel())));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out one check as a severity icon beside its title, description and optional fix box.
    /// Sequence numbers restart at 0 inside each nested fragment because each fragment has its own
    /// frame sequence.
    /// </summary>
    private void RenderCheck(RenderTreeBuilder builder, DiagnosticCheck check)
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
            b.AddComponentParameter(7, "ChildContent", (RenderFragment)(t => t.AddContent(0, check.Title)));
            b.CloseComponent();
            b.OpenComponent<MudText>(8);
            b.AddComponentParameter(9, "Typo", Typo.body2);
            b.AddComponentParameter(10, "Class", "mt-1");
            b.AddComponentParameter(11, "ChildContent", (RenderFragment)(t => t.AddContent(0, check.Description)));
            b.CloseComponent();
            // A null, empty or whitespace-only SuggestedFix leaves out the blue fix box entirely.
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
    }

    /// <summary>
    /// Draws the dark logs panel: a header row with the target name and a fetch button, then the
    /// fetched text once _inlineLogs is non-null.
    /// </summary>
    private void RenderLogsPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(3, "Spacing", 2);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudIcon>(0);
            b.AddComponentParameter(1, "Icon", TerminalIcon);
            b.AddComponentParameter(2, "Color", Color.Info);
            b.AddComponentParameter(3, "Size", Size.Small);
            b.CloseComponent();

            b.OpenComponent<MudText>(4);
            b.AddComponentParameter(5, "Typo", Typo.subtitle2);
            b.AddComponentParameter(6, "Style", "color:#d4d4d4;");
            b.AddComponentParameter(7, "ChildContent", (RenderFragment)(t => t.AddContent(0, Loc["AppDiagnosticDialogContainerLogs"])));
            b.CloseComponent();

            b.OpenComponent<MudSpacer>(8);
            b.CloseComponent();

            // The target caption appears only when a container name could be built, which fails
            // only if Subdomain, InstanceId and AppId are all empty.
            if (!string.IsNullOrEmpty(ContainerLogsTarget))
            {
                b.OpenComponent<MudText>(9);
                b.AddComponentParameter(10, "Typo", Typo.caption);
                b.AddComponentParameter(11, "Style", "color:#888;");
                b.AddComponentParameter(12, "ChildContent", (RenderFragment)(t =>
                {
                    t.AddContent(0, Loc["AppDiagnosticDialogTarget"]);
                    t.AddContent(1, " ");
                    t.AddContent(2, ContainerLogsTarget);
                }));
                b.CloseComponent();
            }

            b.OpenComponent<MudButton>(13);
            b.AddComponentParameter(14, "Size", Size.Small);
            b.AddComponentParameter(15, "Variant", Variant.Outlined);
            b.AddComponentParameter(16, "Color", Color.Info);
            b.AddComponentParameter(17, "StartIcon", RefreshIcon);
            // Clicking starts FetchInlineLogsAsync. The button is disabled while a fetch runs, so
            // two fetches for one dialog cannot overlap through this button.
            b.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, FetchInlineLogsAsync));
            b.AddComponentParameter(19, "Disabled", _loadingLogs || string.IsNullOrEmpty(ContainerLogsTarget));
            b.AddComponentParameter(20, "ChildContent", (RenderFragment)(t =>
            {
                // While fetching, the label is replaced by a small spinner and the fetching text;
                // the early return skips the normal label.
                if (_loadingLogs)
                {
                    t.OpenComponent<MudProgressCircular>(0);
                    t.AddComponentParameter(1, "Size", Size.Small);
                    t.AddComponentParameter(2, "Indeterminate", true);
                    t.AddComponentParameter(3, "Class", "mr-1");
                    t.CloseComponent();
                    t.OpenElement(4, "span");
                    t.AddContent(5, Loc["AppDiagnosticDialogFetching"]);
                    t.CloseElement();
                    return;
                }
                t.OpenElement(6, "span");
                t.AddContent(7, Loc["AppDiagnosticDialogFetchLogs"]);
                t.CloseElement();
            }));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        // Any non-null value opens the box, including an empty string or an error message from a
        // failed fetch. AddContent writes the log text as text, not markup.
        if (_inlineLogs != null)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "mt-2");
            builder.AddAttribute(7, "style", InlineLogsStyle);
            builder.AddContent(8, _inlineLogs);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Adds four buttons in a fixed order: Copy, View logs, Rerun and Close.
    /// </summary>
    private void RenderDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "StartIcon", CopyIcon);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyReport));
        // Copy needs a report to serialise, so it stays disabled while _report is null, including
        // during the first run.
        builder.AddComponentParameter(3, "Disabled", _report is null);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(b => b.AddContent(0, Loc["Copy"])));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(5);
        builder.AddComponentParameter(6, "StartIcon", LogsIcon);
        builder.AddComponentParameter(7, "Color", Color.Info);
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenContainerLogs));
        builder.AddComponentParameter(9, "Disabled", string.IsNullOrEmpty(ContainerLogsTarget));
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(b => b.AddContent(0, Loc["AppDiagnosticDialogViewLogs"])));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(11);
        builder.AddComponentParameter(12, "StartIcon", RefreshIcon);
        builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunDiagnosis));
        // Rerun is disabled while a diagnosis is in progress, and its label switches to the
        // running text, so a second run is not started on top of the first.
        builder.AddComponentParameter(14, "Disabled", _loading);
        builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(b => b.AddContent(0, _loading ? Loc["AppDiagnosticDialogRunning"] : Loc["Rerun"])));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(16);
        // Cancel rather than Close, so the caller receives a cancelled dialog result.
        builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        builder.AddComponentParameter(18, "ChildContent", (RenderFragment)(b => b.AddContent(0, Loc["Close"])));
        builder.CloseComponent();
    }

    /// <summary>
    /// Jumps to the full logs page for the resolved container, leaving the dialog.
    /// </summary>
    private void OpenContainerLogs()
    {
        var target = ContainerLogsTarget;
        if (string.IsNullOrEmpty(target)) return;
        // The dialog is closed before navigating so it does not remain open over the new page.
        MudDialog.Close();
        // EscapeDataString keeps the name a single path segment; for example "melnevex-my app"
        // becomes "melnevex-my%20app".
        Nav.NavigateTo($"/containers/{Uri.EscapeDataString(target)}/logs");
    }

    /// <summary>
    /// Fetch the last 200 lines of the resolved container's logs and render
    /// them inline below the diagnostic report. Saves the admin a navigation
    /// trip when triaging "site not working" tickets — they see the actual
    /// crash output without leaving the popup.
    /// </summary>
    private async Task FetchInlineLogsAsync()
    {
        var target = ContainerLogsTarget;
        if (string.IsNullOrEmpty(target)) return;

        // Clearing _inlineLogs and re-rendering right away hides the previous output and shows the
        // spinner before the first await.
        _loadingLogs = true;
        _inlineLogs = null;
        StateHasChanged();

        try
        {
            // Docker API names carry a leading "/", so strip it before comparing.
            var cleanName = target.TrimStart('/');
            // The whole list is read and searched locally by name; the id from the matching entry
            // is what GetContainerLogsAsync needs.
            var containers = await Docker.ListContainersAsync(null, null, true);
            // Both sides are stripped of leading slashes and compared ordinally, so case must
            // match exactly. For example, a listed name "/melnevex-blog" matches target
            // "melnevex-blog". If several containers share the name, the first one listed wins.
            var match = containers.FirstOrDefault(c =>
                string.Equals(c.Name?.TrimStart('/'), cleanName, StringComparison.Ordinal));
            // A missing match or an empty id is shown as failure text in the log box rather than
            // as an exception; the finally block still clears the busy flag.
            if (match is null || string.IsNullOrEmpty(match.Id))
            {
                _inlineLogs = Loc["AppDiagnosticDialogFetchLogsFailed", $"container not found: {target}"];
                return;
            }
            // 200 is the number of trailing lines requested. Whatever text is returned becomes the
            // panel content.
            _inlineLogs = await Docker.GetContainerLogsAsync(match.Id, 200);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[AppDiagnosticDialog] inline log fetch failed for {Target}", target);
            _inlineLogs = Loc["AppDiagnosticDialogFetchLogsFailed", ex.Message];
        }
        finally
        {
            _loadingLogs = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Null until a run finishes, and set again by every run, so the last run's outcome always
    /// replaces the earlier report.
    /// </summary>
    private AppDiagnosticReport? _report;
    private bool _loading;
    /// <summary>
    /// Null hides the log box; any string, including an error message, shows it.
    /// </summary>
    private string? _inlineLogs;
    private bool _loadingLogs;

    protected override async Task OnInitializedAsync()
    {
        // Awaiting here means the first render happens during the run, because RunDiagnosis calls
        // StateHasChanged before awaiting the service.
        if (AutoRun) await RunDiagnosis();
    }

    /// <summary>
    /// Runs one diagnosis with all dialog parameters and stores the outcome in _report. It is
    /// called on init when AutoRun is set, and by the Rerun button.
    /// </summary>
    private async Task RunDiagnosis()
    {
        // Setting _loading and re-rendering first swaps the content to the spinner and disables
        // Rerun before the service call starts.
        _loading = true;
        StateHasChanged();
        try
        {
            // Whatever ErrorHandler.RunAsync returns replaces _report. A null outcome switches the
            // content to the no-report warning and disables Copy. The failure text, operation name
            // and app id are handed to the handler for its own reporting.
            _report = await ErrorHandler.RunAsync(
                () => Diagnostic.DiagnoseAsync(AppId, Domain, Port, ComposeDir, Subdomain, InstanceId),
                Loc["AppDiagnosticDialogRunFailed"],
                logContext: $"AppDiagnosticDialog.RunDiagnosis({AppId})",
                detail: AppId);
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Rules are checked in priority order: no report gives a dash, any critical gives issues
    /// found, then an empty check list, then any warning, else all passed. For example, checks [Ok,
    /// Warning] without a critical give the warnings label.
    /// </summary>
    private string GetOverallLabel()
    {
        if (_report is null) return "—";
        if (_report.HasCritical) return Loc["IssuesFound"];
        if (_report.Checks?.Count == 0) return Loc["AppDiagnosticDialogEmpty"];
        if (_report.Checks.Any(c => c.Severity == DiagnosticSeverity.Warning)) return Loc["AppDiagnosticDialogWarnings"];
        return Loc["AppDiagnosticDialogAllPassed"];
    }

    /// <summary>
    /// Mirrors GetOverallLabel without the empty-list case, so a report with no checks gets the
    /// Success colour while its label says empty.
    /// </summary>
    private Color GetOverallColor()
    {
        if (_report is null) return Color.Default;
        if (_report.HasCritical) return Color.Error;
        if (_report.Checks.Any(c => c.Severity == DiagnosticSeverity.Warning)) return Color.Warning;
        return Color.Success;
    }

    /// <summary>
    /// Any severity outside the three named values falls back to a separate icon, matching the Info
    /// colour and blue style below.
    /// </summary>
    private static string GetSeverityIcon(DiagnosticSeverity s) => s switch
    {
        DiagnosticSeverity.Critical => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>",
        DiagnosticSeverity.Warning => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z\"/>",
        DiagnosticSeverity.Ok => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>",
        _ => "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z\"/>",
    };

    /// <summary>
    /// Keep in step with GetSeverityIcon and GetCheckStyle, so that icon, colour and stripe agree
    /// for each severity.
    /// </summary>
    private static Color GetSeverityColor(DiagnosticSeverity s) => s switch
    {
        DiagnosticSeverity.Critical => Color.Error,
        DiagnosticSeverity.Warning => Color.Warning,
        DiagnosticSeverity.Ok => Color.Success,
        _ => Color.Info,
    };

    /// <summary>
    /// Each style pairs a faint tint with a 4px left stripe in the matching solid colour. The
    /// default branch uses blue, as GetSeverityColor uses Info.
    /// </summary>
    private static string GetCheckStyle(DiagnosticSeverity s) => s switch
    {
        DiagnosticSeverity.Critical => "background:rgba(244,67,54,0.06); border-left:4px solid #f44336;",
        DiagnosticSeverity.Warning => "background:rgba(255,152,0,0.06); border-left:4px solid #ff9800;",
        DiagnosticSeverity.Ok => "background:rgba(76,175,80,0.06); border-left:4px solid #4caf50;",
        _ => "background:rgba(33,150,243,0.06); border-left:4px solid #2196f3;",
    };

    /// <summary>
    /// Builds a plain-text copy of the report and writes it to the browser clipboard. The output
    /// starts with a header line, a UTC timestamp and a 60-character rule. Each check then gets a
    /// line with its severity enum name and title, such as "[Warning] Title", an indented
    /// description and, when present, an indented fix.
    /// </summary>
    private async Task CopyReport()
    {
        // Nothing is copied without a report; the Copy button is disabled in that state anyway.
        if (_report is null) return;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"App Diagnostics — {_report.AppId} ({_report.Domain}, port {_report.Port})");
        sb.AppendLine($"Generated: {_report.GeneratedAtUtc:yyyy-MM-dd HH:mm:ss} UTC");
        sb.AppendLine(new string('=', 60));
        foreach (var c in _report.Checks)
        {
            sb.AppendLine($"[{c.Severity}] {c.Title}");
            sb.AppendLine($"  {c.Description}");
            if (!string.IsNullOrWhiteSpace(c.SuggestedFix)) sb.AppendLine($"  Fix: {c.SuggestedFix}");
        }
        var text = sb.ToString();
        try
        {
            // Calls the browser clipboard API through JS interop. Any exception from the call is
            // caught below and shown as a warning toast instead of breaking the dialog.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            Snackbar.Add(Loc["AppDiagnosticDialogCopied"], Severity.Success);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[AppDiagnosticDialog] clipboard write failed");
            Snackbar.Add(Loc["AppDiagnosticDialogCopyFailed"], Severity.Warning);
        }
    }
}
