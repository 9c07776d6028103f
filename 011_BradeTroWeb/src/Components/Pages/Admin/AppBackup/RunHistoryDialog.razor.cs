/*
 * Shows a job's recorded backup runs, one expandable panel each, with timing, size, trigger,
 * error, snapshot folder and a table of steps. The runs are loaded once when the dialog starts;
 * until they arrive, or if none come back, an info alert stands in for the panels. BuildRenderTree
 * draws a panel per run with a title from RunTitle and a body from RenderRunDetails, and StepColor
 * picks the colour of each step's status chip. The only action is Close, which cancels the dialog.
 */
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.AppBackup;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Admin.AppBackup;

public class RunHistoryDialog : ComponentBase
{
    [Inject] private IAppBackupRunStore Runs { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    [Parameter] public Guid JobId { get; set; }
    [Parameter] public string DisplayName { get; set; } = "";

    private List<AppBackupRun> _runs = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_runs.Count == 0)
        {
            builder.OpenComponent<MudAlert>(0);
            builder.AddComponentParameter(1, "Severity", Severity.Info);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(alert => alert.AddContent(3, "No runs recorded yet.")));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudExpansionPanels>(4);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(panels =>
            {
                // foreach creates a fresh run variable on each pass, so each panel's ChildContent
                // lambda draws its own run, not the last one.
                foreach (var run in _runs)
                {
                    panels.OpenComponent<MudExpansionPanel>(6);
                    panels.AddComponentParameter(7, "T", "string");
                    panels.AddComponentParameter(8, "Text", RunTitle(run));
                    panels.AddAttribute(9, "ChildContent", (RenderFragment)(panel => RenderRunDetails(panel, run)));
                    panels.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        // Sequence numbers continue from those used in RenderRunDetails, so no two call sites in
        // the component share a number.
        builder.OpenComponent<MudDialog>(56);
        builder.AddAttribute(58, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(59);
            actions.AddComponentParameter(60, "Variant", Variant.Text);
            actions.AddComponentParameter(61, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(62, "ChildContent", (RenderFragment)(label => label.AddContent(63, "Close")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Writes one run's details into the panel: a caption line, an error alert only when Error is
    /// non-empty, the snapshot path only when it is non-null, then a row per step.
    /// </summary>
    private void RenderRunDetails(RenderTreeBuilder panel, AppBackupRun run)
    {
        panel.OpenComponent<MudText>(10);
        panel.AddComponentParameter(11, "Typo", Typo.caption);
        panel.AddComponentParameter(12, "Class", "mb-2");
        panel.AddAttribute(13, "ChildContent", (RenderFragment)(text =>
        {
            text.AddMarkupContent(14, "\n                started ");
            text.AddContent(15, run.StartedAt.ToLocalTime().ToString("g"));
            text.AddMarkupContent(16, "\n                ");
            // Only the time of day is shown for the finish, and nothing at all while FinishedAt is
            // null.
            text.AddContent(17, run.FinishedAt is { } finished ? $"· finished {finished.ToLocalTime():HH:mm:ss}" : "");
            text.AddMarkupContent(18, "\n                ");
            // Size is left out when it is zero or below; 10,485,760 bytes shows as "· 10.0 MB".
            text.AddContent(19, run.TotalBytes > 0L ? $"· {run.TotalBytes / 1024d / 1024d:F1} MB" : "");
            text.AddMarkupContent(20, "\n                · trigger: ");
            text.AddContent(21, run.Trigger);
        }));
        panel.CloseComponent();

        if (!string.IsNullOrEmpty(run.Error))
        {
            panel.OpenComponent<MudAlert>(22);
            panel.AddComponentParameter(23, "Severity", Severity.Error);
            panel.AddComponentParameter(24, "Class", "mb-2");
            panel.AddAttribute(25, "ChildContent", (RenderFragment)(alert => alert.AddContent(26, run.Error)));
            panel.CloseComponent();
        }

        // An empty string still counts as non-null here, so it draws an empty caption.
        if (run.SnapshotDir is { } dir)
        {
            panel.OpenComponent<MudText>(27);
            panel.AddComponentParameter(28, "Typo", Typo.caption);
            panel.AddComponentParameter(29, "Class", "mb-2");
            panel.AddComponentParameter(30, "Style", "font-family:monospace");
            panel.AddAttribute(31, "ChildContent", (RenderFragment)(text => text.AddContent(32, dir)));
            panel.CloseComponent();
        }

        panel.OpenComponent<MudSimpleTable>(33);
        panel.AddComponentParameter(34, "Dense", true);
        panel.AddComponentParameter(35, "Bordered", true);
        panel.AddComponentParameter(36, "Striped", true);
        panel.AddAttribute(37, "ChildContent", (RenderFragment)(table =>
        {
            table.AddMarkupContent(38, "<thead><tr><th>Step</th><th>Status</th><th>Detail</th><th>ms</th></tr></thead>\n                ");
            table.OpenElement(39, "tbody");
            // Each step becomes one row: name, a coloured status chip, detail and the raw Ms
            // value.
            foreach (var s in run.Steps)
            {
                table.OpenElement(40, "tr");
                table.OpenElement(41, "td");
                table.AddContent(42, s.Step);
                table.CloseElement();
                table.AddMarkupContent(43, "\n                            ");
                table.OpenElement(44, "td");
                table.OpenComponent<MudChip<string>>(45);
                table.AddComponentParameter(46, "Size", (Size?)Size.Small);
                table.AddComponentParameter(47, "Color", (Color?)StepColor(s.Status));
                table.AddAttribute(48, "ChildContent", (RenderFragment)(chip => chip.AddContent(49, s.Status)));
                table.CloseComponent();
                table.CloseElement();
                table.AddMarkupContent(50, "\n                            ");
                table.OpenElement(51, "td");
                table.AddContent(52, s.Detail);
                table.CloseElement();
                table.AddMarkupContent(53, "\n                            ");
                table.OpenElement(54, "td");
                table.AddContent(55, s.Ms);
                table.CloseElement();
                table.CloseElement();
            }
            table.CloseElement();
        }));
        panel.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // The list field is replaced only when the lambda runs to completion; otherwise it stays
        // empty and the info alert shows.
        await ErrorHandler.RunAsync(
            async () => _runs = await Runs.ListForJobAsync(JobId, 50),
            "Run history",
            "AppBackupRunHistory.LoadAsync");
    }

    /// <summary>
    /// A run with status "failed" gives "FAILED · " followed by its local start time as yyyy-MM-dd
    /// HH:mm.
    /// </summary>
    private static string RunTitle(AppBackupRun run) =>
        $"{run.Status.ToUpperInvariant()} · {run.StartedAt.ToLocalTime():yyyy-MM-dd HH:mm}";

    /// <summary>
    /// Matching is exact and case-sensitive, so "Failed" or any status not listed here gets the
    /// default colour.
    /// </summary>
    private static Color StepColor(string status) => status switch
    {
        "success" => Color.Success,
        "failed" => Color.Error,
        "warning" => Color.Warning,
        _ => Color.Default
    };
}
