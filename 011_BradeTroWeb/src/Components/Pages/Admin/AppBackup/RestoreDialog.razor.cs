/*
 * Lets an operator pick a snapshot of one backup job and restore an instance from it, then shows
 * the restore's progress messages. On start the dialog loads the job's runs and keeps only those
 * marked "success" that have a snapshot directory; the first one is preselected. The Restore
 * button stays disabled until a run is selected and the confirmation box is ticked, and while a
 * restore is running. During a restore, progress messages are added to a list that the dialog
 * redraws as each one arrives, and when the call returns that list is replaced by the service's
 * own step list.
 */
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.AppBackup;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Admin.AppBackup;

public class RestoreDialog : ComponentBase
{
    [Inject] private IAppBackupRunStore Runs { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private IAppBackupRestoreService Restore { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    [Parameter] public string InstanceId { get; set; } = "";
    [Parameter] public Guid JobId { get; set; }

    /// <summary>
    /// Filled only by OnInitializedAsync; when it is empty the dialog shows the warning instead of
    /// the picker and the checkbox.
    /// </summary>
    private List<AppBackupRun> _candidates = [];
    /// <summary>
    /// Guid.Empty until loading preselects a run; an empty value alone is enough to keep the
    /// Restore button disabled.
    /// </summary>
    private Guid _selectedRunId;
    private bool _confirmed;
    /// <summary>
    /// True from the start of DoRestoreAsync until its finally block, so a second click cannot
    /// start another restore while one is running.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Cleared at the start of each restore, so messages from an earlier attempt never mix with the
    /// current one.
    /// </summary>
    private List<string> _steps = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_candidates.Count == 0)
        {
            builder.OpenComponent<MudAlert>(0);
            builder.AddComponentParameter(1, "Severity", Severity.Warning);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(alert =>
                alert.AddMarkupContent(3, "\n        No restorable runs found. Only runs shipped to a local/smb target expose a snapshot directory.\n    ")));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudSelect<Guid>>(4);
            builder.AddComponentParameter(5, "Label", "Snapshot");
            builder.AddComponentParameter(6, "Class", "mb-2");
            builder.AddComponentParameter(7, "Value", _selectedRunId);
            // Because the callback is bound to this component, a change triggers a re-render,
            // which recomputes the Restore button's Disabled flag.
            builder.AddComponentParameter(8, "ValueChanged",
                EventCallback.Factory.Create<Guid>(this, value => _selectedRunId = value));
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(items =>
            {
                // Every item reuses sequence numbers 10 to 13; the renderer matches repeated items
                // by their position in the list.
                foreach (var run in _candidates)
                {
                    items.OpenComponent<MudSelectItem<Guid>>(10);
                    items.AddComponentParameter(11, "Value", run.Id);
                    items.AddAttribute(12, "ChildContent", (RenderFragment)(item =>
                        item.AddContent(13, $"{run.StartedAt.ToLocalTime():yyyy-MM-dd HH:mm} · {run.TotalBytes / 1024d / 1024d:F1} MB")));
                    items.CloseComponent();
                }
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(14, "\n    ");
            builder.OpenComponent<MudCheckBox<bool>>(15);
            builder.AddComponentParameter(16, "Label", "I understand this STOPS the instance, overwrites its data with the snapshot, and restarts it");
            builder.AddComponentParameter(17, "Value", _confirmed);
            builder.AddComponentParameter(18, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, value => _confirmed = value));
            builder.CloseComponent();
        }

        // Shown once at least one message exists; the paper scrolls instead of growing past 200px.
        if (_steps.Count > 0)
        {
            builder.OpenComponent<MudPaper>(19);
            builder.AddComponentParameter(20, "Class", "pa-2 mt-2");
            builder.AddComponentParameter(21, "Style", "max-height:200px;overflow:auto");
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(paper =>
            {
                foreach (var step in _steps)
                {
                    paper.OpenComponent<MudText>(23);
                    paper.AddComponentParameter(24, "Typo", Typo.caption);
                    paper.AddAttribute(25, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddMarkupContent(26, "› ");
                        text.AddContent(27, step);
                    }));
                    paper.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudDialog>(28);
        builder.AddAttribute(30, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(31);
            actions.AddComponentParameter(32, "Variant", Variant.Text);
            actions.AddComponentParameter(33, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(34, "ChildContent", (RenderFragment)(label => label.AddContent(35, "Close")));
            actions.CloseComponent();
            actions.AddMarkupContent(36, "\n    ");
            actions.OpenComponent<MudButton>(37);
            actions.AddComponentParameter(38, "Variant", Variant.Filled);
            actions.AddComponentParameter(39, "Color", Color.Error);
            // All three must hold at once: the box is ticked, no restore is running, and a run is
            // selected.
            actions.AddComponentParameter(40, "Disabled", !_confirmed || _busy || _selectedRunId == Guid.Empty);
            actions.AddComponentParameter(41, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, DoRestoreAsync));
            actions.AddAttribute(42, "ChildContent", (RenderFragment)(label => label.AddContent(43, "Restore")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        await ErrorHandler.RunAsync(
            async () =>
            {
                var runs = await Runs.ListForJobAsync(JobId, 50);
                // The filtered list is stored in the field and also returned as the lambda's
                // result.
                return _candidates = runs.Where(r => r.Status == "success" && !string.IsNullOrEmpty(r.SnapshotDir)).ToList();
            },
            "Restore",
            "AppBackupRestore.LoadCandidatesAsync");

        // Uses the order ListForJobAsync returned. If loading left the list empty, the selection
        // stays Guid.Empty.
        if (_candidates.Count > 0) _selectedRunId = _candidates[0].Id;
    }

    private async Task DoRestoreAsync()
    {
        var run = _candidates.FirstOrDefault(r => r.Id == _selectedRunId);
        // Stops when the selected id matches no candidate or the run has no snapshot directory, so
        // the null-forgiving use below holds.
        if (run?.SnapshotDir is null) return;

        _busy = true;
        _steps = [];
        try
        {
            await ErrorHandler.RunAsync(
                async () =>
                {
                    // Progress<T> calls its handler through the context captured here, and
                    // InvokeAsync moves the list change and redraw onto the renderer, so each
                    // message shows up as soon as it is reported.
                    var progress = new Progress<string>(msg =>
                        InvokeAsync(() =>
                        {
                            _steps.Add(msg);
                            StateHasChanged();
                        }));
                    // The list filled by progress is dropped and the service's returned list is
                    // shown instead. Any progress callback that arrives later is added to this new
                    // list.
                    _steps = await Restore.RestoreAsync(InstanceId, run.SnapshotDir!, progress, CancellationToken.None);
                    Snackbar.Add("Restore completed.", Severity.Success);
                },
                "Restore instance",
                "AppBackupRestore.RestoreAsync");
        }
        finally
        {
            // Runs even if the restore throws. After the handler finishes, the EventCallback
            // re-renders and enables the button again, and the checkbox stays ticked.
            _busy = false;
        }
    }
}
