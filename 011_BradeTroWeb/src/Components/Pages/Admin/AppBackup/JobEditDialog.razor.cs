/*
 * Lets an admin set up a backup job by building a MudForm and a MudDialog in code, with each input
 * bound two-way to a private field through its ValueChanged callback. On initialization it loads
 * the installed apps and the backup targets inside the error handler. If a Job was passed in, it
 * then copies that job's values into the fields. Saving writes the fields onto the passed Job or a
 * new one, sends it to the job store to be created or updated, and closes the dialog with the job
 * as its result.
 */
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.AppBackup;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Admin.AppBackup;

// EXEMPT: Add/Edit-only dialog, no destructive Delete action.
public class JobEditDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    /// <summary>
    /// When null, saving creates a new job; when set, its values fill the form and this same
    /// instance is changed and updated.
    /// </summary>
    [Parameter] public AppBackupJob? Job { get; set; }
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = null!;
    [Inject] private IInstalledAppsService InstalledApps { get; set; } = null!;
    [Inject] private IAppBackupTargetStore Targets { get; set; } = null!;
    [Inject] private IAppBackupJobStore Jobs { get; set; } = null!;

    private MudForm _form = null!;
    /// <summary>
    /// Updated through IsValidChanged. It starts false, so Save stays disabled until MudForm
    /// reports the form as valid.
    /// </summary>
    private bool _valid;

    private string _instanceId = "";
    private string _displayName = "";
    /// <summary>
    /// Default time for new jobs. Nothing in this class parses the HH:mm text; the form only
    /// enforces Required.
    /// </summary>
    private string _schedule = "02:00";
    /// <summary>
    /// Replaced as a whole by SelectedValuesChanged. When editing, it holds the Job's TargetIds
    /// collection until the selection changes.
    /// </summary>
    private IReadOnlyCollection<Guid> _selectedTargetIds = new List<Guid>();

    private List<InstalledAppRecord> _installedApps = [];
    private List<AppBackupTarget> _targets = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so the renderer can diff the tree between
        // renders; they must stay unique and in order if frames are added.
        builder.OpenComponent<MudForm>(0);
        builder.AddComponentParameter(1, "IsValid", _valid);
        builder.AddComponentParameter(2, "IsValidChanged", EventCallback.Factory.Create<bool>(this, v => _valid = v));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(form =>
        {
            form.OpenComponent<MudSelect<string>>(4);
            form.AddComponentParameter(5, "Label", "Instance");
            form.AddComponentParameter(6, "Class", "mb-2");
            form.AddComponentParameter(7, "Required", true);
            form.AddComponentParameter(8, "Value", _instanceId);
            form.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _instanceId = value));
            form.AddAttribute(10, "ChildContent", (RenderFragment)(items =>
            {
                // Each option's value is the instance id, and its label reads as "Name
                // (InstanceId)".
                foreach (var app in _installedApps)
                {
                    items.OpenComponent<MudSelectItem<string>>(11);
                    items.AddComponentParameter(12, "Value", app.InstanceId);
                    items.AddAttribute(13, "ChildContent", (RenderFragment)(label =>
                    {
                        label.AddContent(14, app.Name);
                        label.AddContent(15, " (");
                        label.AddContent(16, app.InstanceId);
                        label.AddContent(17, ")");
                    }));
                    items.CloseComponent();
                }
            }));
            form.CloseComponent();
            form.AddMarkupContent(18, "\n    ");

            form.OpenComponent<MudTextField<string>>(19);
            form.AddComponentParameter(20, "Label", "Display name");
            form.AddComponentParameter(21, "Class", "mb-2");
            form.AddComponentParameter(22, "Required", true);
            form.AddComponentParameter(23, "Value", _displayName);
            form.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _displayName = value));
            form.CloseComponent();
            form.AddMarkupContent(25, "\n    ");

            form.OpenComponent<MudTextField<string>>(26);
            form.AddComponentParameter(27, "Label", "Schedule (daily HH:mm, local time)");
            form.AddComponentParameter(28, "Class", "mb-2");
            form.AddComponentParameter(29, "Required", true);
            form.AddComponentParameter(30, "Value", _schedule);
            form.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _schedule = value));
            form.CloseComponent();
            form.AddMarkupContent(32, "\n    ");

            form.OpenComponent<MudSelect<Guid>>(33);
            form.AddComponentParameter(34, "Label", "Targets");
            form.AddComponentParameter(35, "MultiSelection", true);
            form.AddComponentParameter(36, "Class", "mb-2");
            form.AddComponentParameter(37, "Required", true);
            form.AddComponentParameter(38, "SelectedValues", _selectedTargetIds);
            form.AddComponentParameter(39, "SelectedValuesChanged",
                EventCallback.Factory.Create<IEnumerable<Guid>?>(this, value => _selectedTargetIds = value?.ToList() ?? new List<Guid>()));
            form.AddAttribute(40, "ChildContent", (RenderFragment)(items =>
            {
                // Each option's value is the target Id, and its label reads as "Name (Type)".
                foreach (var t in _targets)
                {
                    items.OpenComponent<MudSelectItem<Guid>>(41);
                    items.AddComponentParameter(42, "Value", t.Id);
                    items.AddAttribute(43, "ChildContent", (RenderFragment)(label =>
                    {
                        label.AddContent(44, t.Name);
                        label.AddContent(45, " (");
                        label.AddContent(46, t.Type);
                        label.AddContent(47, ")");
                    }));
                    items.CloseComponent();
                }
            }));
            form.CloseComponent();
        }));
        // Blazor requires a reference capture to follow the component's attributes and to come
        // before CloseComponent.
        builder.AddComponentReferenceCapture(48, value => _form = (MudForm)value);
        builder.CloseComponent();
        builder.AddMarkupContent(49, "\n\n");

        builder.OpenComponent<MudDialog>(50);
        builder.AddAttribute(52, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(53);
            actions.AddComponentParameter(54, "Variant", Variant.Text);
            actions.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(56, "ChildContent", (RenderFragment)(text => text.AddContent(57, "Cancel")));
            actions.CloseComponent();
            actions.AddMarkupContent(58, "\n    ");

            actions.OpenComponent<MudButton>(59);
            actions.AddComponentParameter(60, "Variant", Variant.Filled);
            actions.AddComponentParameter(61, "Color", Color.Primary);
            // Disabled while the form is invalid, so SaveAsync runs only after MudForm reports
            // every Required field as filled.
            actions.AddComponentParameter(62, "Disabled", !_valid);
            actions.AddComponentParameter(63, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            actions.AddAttribute(64, "ChildContent", (RenderFragment)(text => text.AddContent(65, "Save")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // The fetches run inside the error handler under a caption and an operation name. A list
        // that is never assigned keeps its empty default, and its select then shows no options.
        await ErrorHandler.RunAsync(async () =>
        {
            var apps = await InstalledApps.ListAsync();
            _installedApps = apps.ToList();
            _targets = await Targets.ListAsync();
        }, "App backup job editor", "AppBackupJobEdit.LoadAsync");
        // This runs after the load, so an existing job's values are bound to selects that already
        // hold their options.
        if (Job is not null)
        {
            _instanceId = Job.InstanceId;
            _displayName = Job.DisplayName;
            _schedule = Job.ScheduleTimeLocal;
            _selectedTargetIds = Job.TargetIds;
        }
    }

    /// <summary>
    /// Closes without a result, so the caller sees the dialog as cancelled and nothing is saved.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();

    private async Task SaveAsync()
    {
        // When editing, the passed Job is changed in place before the store call, so the caller's
        // object holds the new values even if the update then fails.
        var job = Job ?? new AppBackupJob();
        job.InstanceId = _instanceId;
        job.DisplayName = _displayName;
        job.ScheduleTimeLocal = _schedule;
        // Copies the selection into a new list, and a null selection becomes an empty list.
        job.TargetIds = _selectedTargetIds?.ToList() ?? new List<Guid>();
        await ErrorHandler.RunAsync(async () =>
        {
            // The branch depends on whether Job was passed, not on the job's own fields. A passed
            // Job is always updated; otherwise a new one is created.
            if (Job is null) await Jobs.CreateAsync(job);
            else await Jobs.UpdateAsync(job);
            // Reached only if the store call returns without throwing. The dialog then closes with
            // Ok and the saved job as its data.
            MudDialog.Close(DialogResult.Ok(job));
        }, "App backup job editor", "AppBackupJobEdit.SaveAsync");
    }
}
