/*
 * Shows a table of backup targets from the target store and lets the user create or edit a target
 * in a dialog, delete it, or test it. The render tree is built by hand, and the table reads
 * `_targets` and `_loading` directly. `LoadAsync` refills `_targets` on first init, after a dialog
 * closes without cancel, and after a delete. Local and SMB targets are tested against the
 * filesystem. Restic targets are tested by building a repo spec through `AppBackupShipper`,
 * initializing the repo and counting its snapshots. Store and restic calls run inside
 * `ErrorHandler.RunAsync`, each with a title and an operation key. Below the targets, the app-backup
 * jobs of the job store: New and Edit open JobEditDialog, Run now runs the job through
 * `AppBackupRunner` as a manual run, Verify loads its newest snapshot's dumps through
 * `AppBackupVerifyService`, Runs opens RunHistoryDialog and Restore opens RestoreDialog.
 */
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.AppBackup;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Admin.AppBackup;

/// <summary>
/// Admin UI for the app-backup destination targets:
/// list, create/edit (dialog), delete, and a writability/reachability test.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/admin/app-backup/targets")]
public class Targets : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = null!;
    [Inject] private ILoggerFactory LoggerFactory { get; set; } = null!;
    [Inject] private IConfiguration Configuration { get; set; } = null!;
    [Inject] private IAppBackupResticClient Restic { get; set; } = null!;
    [Inject] private IAppBackupTargetStore TargetStore { get; set; } = null!;
    [Inject] private IAppBackupJobStore JobStore { get; set; } = null!;
    [Inject] private AppBackupRunner Runner { get; set; } = null!;
    [Inject] private AppBackupVerifyService Verifier { get; set; } = null!;
    /// <summary>
    /// Starts as an empty list so the table can render before the first load. Each load replaces it
    /// with a new list rather than changing it in place, and keeps the old one when the load yields
    /// null.
    /// </summary>
    private List<AppBackupTarget> _targets = [];
    /// <summary>The jobs, loaded beside the targets by `LoadAsync` in the same way.</summary>
    private List<AppBackupJob> _jobs = [];
    /// <summary>
    /// Feeds the table's `Loading` parameter, and only `LoadAsync` sets or clears it.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Each sequence number is a literal tied to its call site so Blazor's diff can match frames
    /// between renders. Gaps in the numbering do no harm, but computing the numbers or reusing one
    /// inside the same builder would break that matching.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Loc["NavAppBackupTargets"]);
            title.AddContent(3, " - MelneVex");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.h5);
        builder.AddComponentParameter(7, "Class", "mb-4");
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(text => text.AddContent(9, Loc["NavAppBackupTargets"])));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(11);
        builder.AddComponentParameter(12, "Class", "pa-4 mb-4");
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudButton>(14);
            paper.AddComponentParameter(15, "Variant", Variant.Filled);
            paper.AddComponentParameter(16, "Color", Color.Primary);
            paper.AddComponentParameter(17, "StartIcon", Icons.Material.Filled.Add);
            // The callback is created with this component as receiver, so the page re-renders
            // after the handler's task completes.
            paper.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateAsync));
            paper.AddAttribute(19, "ChildContent", (RenderFragment)(button => button.AddContent(20, "New target")));
            paper.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(22);
        builder.AddComponentParameter(23, "Class", "pa-4");
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudTable<AppBackupTarget>>(25);
            // The list and the loading flag are read at render time, so the next render after
            // `LoadAsync` assigns a new list shows it.
            paper.AddComponentParameter(26, "Items", _targets);
            paper.AddComponentParameter(27, "Hover", true);
            paper.AddComponentParameter(28, "Dense", true);
            paper.AddComponentParameter(29, "Loading", _loading);
            paper.AddComponentParameter(30, "HeaderContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudTh>(31);
                header.AddAttribute(32, "ChildContent", (RenderFragment)(th => th.AddContent(33, "Name")));
                header.CloseComponent();
                header.OpenComponent<MudTh>(35);
                header.AddAttribute(36, "ChildContent", (RenderFragment)(th => th.AddContent(37, "Type")));
                header.CloseComponent();
                header.OpenComponent<MudTh>(39);
                header.AddAttribute(40, "ChildContent", (RenderFragment)(th => th.AddContent(41, "Destination")));
                header.CloseComponent();
                header.OpenComponent<MudTh>(43);
                header.AddAttribute(44, "ChildContent", (RenderFragment)(th => th.AddContent(45, "Retention")));
                header.CloseComponent();
                header.OpenComponent<MudTh>(47);
                header.AddComponentParameter(48, "Style", "width:140px");
                header.AddAttribute(49, "ChildContent", (RenderFragment)(th => th.AddContent(50, "Actions")));
                header.CloseComponent();
            }));
            // `context` is the row's target, and the Test, Edit and Delete lambdas below capture
            // it, so each button acts on its own row.
            paper.AddComponentParameter(51, "RowTemplate", (RenderFragment<AppBackupTarget>)(context => row =>
            {
                row.OpenComponent<MudTd>(52);
                row.AddComponentParameter(53, "DataLabel", "Name");
                row.AddAttribute(54, "ChildContent", (RenderFragment)(td => td.AddContent(55, context.Name)));
                row.CloseComponent();

                row.OpenComponent<MudTd>(57);
                row.AddComponentParameter(58, "DataLabel", "Type");
                row.AddAttribute(59, "ChildContent", (RenderFragment)(td =>
                {
                    td.OpenComponent<MudChip<string>>(60);
                    td.AddComponentParameter(61, "Size", (Size?)Size.Small);
                    td.AddAttribute(62, "ChildContent", (RenderFragment)(chip => chip.AddContent(63, context.Type)));
                    td.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MudTd>(65);
                row.AddComponentParameter(66, "DataLabel", "Destination");
                row.AddAttribute(67, "ChildContent", (RenderFragment)(td => td.AddContent(68, DestinationSummary(context))));
                row.CloseComponent();

                row.OpenComponent<MudTd>(70);
                row.AddComponentParameter(71, "DataLabel", "Retention");
                row.AddAttribute(72, "ChildContent", (RenderFragment)(td => td.AddContent(73, RetentionSummary(context))));
                row.CloseComponent();

                row.OpenComponent<MudTd>(75);
                row.AddComponentParameter(76, "DataLabel", "Actions");
                row.AddAttribute(77, "ChildContent", (RenderFragment)(td =>
                {
                    td.OpenComponent<MudIconButton>(78);
                    td.AddComponentParameter(79, "Icon", Icons.Material.Filled.NetworkCheck);
                    td.AddComponentParameter(80, "Color", Color.Primary);
                    td.AddComponentParameter(81, "Size", Size.Small);
                    td.AddComponentParameter(82, "Title", "Test");
                    td.AddComponentParameter(83, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TestAsync(context)));
                    td.CloseComponent();

                    td.OpenComponent<MudIconButton>(85);
                    td.AddComponentParameter(86, "Icon", Icons.Material.Filled.Edit);
                    td.AddComponentParameter(87, "Size", Size.Small);
                    td.AddComponentParameter(88, "Title", "Edit");
                    td.AddComponentParameter(89, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditAsync(context)));
                    td.CloseComponent();

                    td.OpenComponent<MudIconButton>(91);
                    td.AddComponentParameter(92, "Icon", Icons.Material.Filled.Delete);
                    td.AddComponentParameter(93, "Color", Color.Error);
                    td.AddComponentParameter(94, "Size", Size.Small);
                    td.AddComponentParameter(95, "Title", "Delete");
                    td.AddComponentParameter(96, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(context)));
                    td.CloseComponent();
                }));
                row.CloseComponent();
            }));
            // Shown whenever `Items` is empty, which includes a store that returned no targets and
            // a first load that yielded null.
            paper.AddComponentParameter(97, "NoRecordsContent", (RenderFragment)(empty =>
            {
                empty.OpenComponent<MudAlert>(98);
                empty.AddComponentParameter(99, "Severity", Severity.Info);
                empty.AddComponentParameter(100, "Class", "mt-2");
                empty.AddAttribute(101, "ChildContent", (RenderFragment)(alert =>
                    alert.AddContent(102, "No targets yet. Create a local folder, an SMB share, or a restic repository (local / REST server / S3).")));
                empty.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(103);
        builder.AddComponentParameter(104, "Typo", Typo.h6);
        builder.AddComponentParameter(105, "Class", "mt-6 mb-2");
        builder.AddAttribute(106, "ChildContent", (RenderFragment)(text => text.AddContent(107, Loc["AppBackupJobs"])));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(108);
        builder.AddComponentParameter(109, "Class", "pa-4");
        builder.AddAttribute(110, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudButton>(111);
            paper.AddComponentParameter(112, "Variant", Variant.Filled);
            paper.AddComponentParameter(113, "Color", Color.Primary);
            paper.AddComponentParameter(114, "StartIcon", Icons.Material.Filled.Add);
            paper.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenJobAsync(null)));
            paper.AddAttribute(116, "ChildContent", (RenderFragment)(button => button.AddContent(117, Loc["AppBackupNewJob"])));
            paper.CloseComponent();

            paper.OpenComponent<MudTable<AppBackupJob>>(118);
            paper.AddComponentParameter(119, "Items", _jobs);
            paper.AddComponentParameter(120, "Hover", true);
            paper.AddComponentParameter(121, "Dense", true);
            paper.AddComponentParameter(122, "Loading", _loading);
            paper.AddComponentParameter(123, "HeaderContent", (RenderFragment)(header =>
            {
                foreach (var key in new[] { "Name", "AppBackupInstance", "AppBackupSchedule", "AppBackupLastVerify", "Actions" })
                {
                    header.OpenComponent<MudTh>(124);
                    header.AddAttribute(125, "ChildContent", (RenderFragment)(th => th.AddContent(126, Loc[key])));
                    header.CloseComponent();
                }
            }));
            // As for the targets, each row's buttons capture that row's job.
            paper.AddComponentParameter(127, "RowTemplate", (RenderFragment<AppBackupJob>)(job => row =>
            {
                foreach (var cell in new[] { job.DisplayName, job.InstanceId, job.ScheduleTimeLocal, $"{job.LastVerifyStatus ?? "-"} {job.LastVerifyDetail}" })
                {
                    row.OpenComponent<MudTd>(128);
                    row.AddAttribute(129, "ChildContent", (RenderFragment)(td => td.AddContent(130, cell)));
                    row.CloseComponent();
                }
                row.OpenComponent<MudTd>(131);
                row.AddAttribute(132, "ChildContent", (RenderFragment)(td =>
                {
                    foreach (var (icon, title, action) in new (string, string, Func<Task>)[]
                    {
                        (Icons.Material.Filled.PlayArrow, Loc["AppBackupRunNow"], () => RunNowAsync(job)),
                        (Icons.Material.Filled.FactCheck, Loc["Verify"], () => VerifyAsync(job)),
                        (Icons.Material.Filled.History, Loc["AppBackupRuns"], () => ShowAsync<RunHistoryDialog>(
                            $"{Loc["AppBackupRuns"]}: {job.DisplayName}", new DialogParameters { ["JobId"] = job.Id, ["DisplayName"] = job.DisplayName })),
                        (Icons.Material.Filled.Unarchive, Loc["Restore"], () => ShowAsync<RestoreDialog>(
                            $"{Loc["Restore"]}: {job.InstanceId}", new DialogParameters { ["InstanceId"] = job.InstanceId, ["JobId"] = job.Id })),
                        (Icons.Material.Filled.Edit, Loc["Edit"], () => OpenJobAsync(job)),
                        (Icons.Material.Filled.Delete, Loc["Delete"], () => DeleteJobAsync(job)),
                    })
                    {
                        td.OpenComponent<MudIconButton>(133);
                        td.AddComponentParameter(134, "Icon", icon);
                        td.AddComponentParameter(135, "Size", Size.Small);
                        td.AddComponentParameter(136, "Title", title);
                        td.AddComponentParameter(137, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, action));
                        td.CloseComponent();
                    }
                }));
                row.CloseComponent();
            }));
            paper.AddComponentParameter(138, "NoRecordsContent", (RenderFragment)(empty =>
            {
                empty.OpenComponent<MudAlert>(139);
                empty.AddComponentParameter(140, "Severity", Severity.Info);
                empty.AddComponentParameter(141, "Class", "mt-2");
                empty.AddAttribute(142, "ChildContent", (RenderFragment)(alert => alert.AddContent(143, Loc["AppBackupNoJobs"])));
                empty.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs once when the component first initializes. Later reloads come only from the dialog and
    /// delete paths.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        // Set before the first await, so the render that happens while the store call is pending
        // shows the table as loading.
        _loading = true;
        try
        {
            // When `RunAsync` yields null, the `??` keeps the current list, so the table never
            // receives null.
            _targets = await ErrorHandler.RunAsync(() => TargetStore.ListAsync(), Loc["NavAppBackupTargets"], "AppBackupTargets.LoadAsync")
                       ?? _targets;
            _jobs = await ErrorHandler.RunAsync(() => JobStore.ListAsync(), Loc["AppBackupJobs"], "AppBackupJobs.LoadAsync") ?? _jobs;
        }
        finally
        {
            // Cleared in `finally`, so an exception from `RunAsync` cannot leave the table stuck
            // in its loading state.
            _loading = false;
        }
    }

    /// <summary>
    /// A null target means create. `OpenEditAsync` uses it to choose the dialog title and passes it
    /// to the dialog as `Target`.
    /// </summary>
    private async Task OpenCreateAsync() => await OpenEditAsync(null);

    // `Target` is always set, so in create mode the dialog gets an explicit null.
    private Task OpenEditAsync(AppBackupTarget? target) =>
        ShowAsync<TargetEditDialog>(target is null ? "New backup target" : $"Edit {target.Name}", new DialogParameters { ["Target"] = target });

    /// <summary>A null job means create, as for the targets.</summary>
    private Task OpenJobAsync(AppBackupJob? job) =>
        ShowAsync<JobEditDialog>(job is null ? Loc["AppBackupNewJob"] : $"{Loc["Edit"]} {job.DisplayName}", new DialogParameters { ["Job"] = job });

    private async Task ShowAsync<TDialog>(string title, DialogParameters parameters) where TDialog : IComponent
    {
        var options = new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true, CloseButton = true };
        var dialog = await DialogService.ShowAsync<TDialog>(title, parameters, options);
        // Awaiting `Result` waits until the dialog closes. The list is reloaded only for a result
        // that is not canceled, so backing out of the dialog leaves the table as it was.
        var result = await dialog.Result;
        if (result is not null && !result.Canceled)
        {
            await LoadAsync();
        }
    }

    private async Task TestAsync(AppBackupTarget target)
    {
        await ErrorHandler.RunAsync(async () =>
        {
            // Only "local" and "smb" take the filesystem check. Every other type string falls
            // through to the restic path below.
            if (target.Type is "local" or "smb")
            {
                if (string.IsNullOrWhiteSpace(target.Path))
                {
                    throw new ArgumentException("Target has no path");
                }
                // `CreateDirectory` returns normally when the folder already exists and creates it
                // when missing, so a probe file is then written and removed. The success message
                // appears only if none of these calls throw; otherwise `RunAsync` receives the
                // exception.
                Directory.CreateDirectory(target.Path);
                var probe = System.IO.Path.Combine(target.Path, $".write-test-{Guid.NewGuid():N}");
                System.IO.File.WriteAllText(probe, string.Empty);
                System.IO.File.Delete(probe);
                Snackbar.Add($"'{target.Name}' is writable.", Severity.Success);
                return;
            }

            // Builds the spec from configuration and the target, makes sure the repository is
            // initialized, then lists its snapshots. The count in the message is the size of the
            // returned collection.
            var spec = BuildSpecFor(target);
            // Uses `CancellationToken.None`, so once started the test cannot be cancelled from
            // this page.
            await Restic.EnsureInitializedAsync(spec, CancellationToken.None);
            var snapshots = await Restic.GetSnapshotsAsync(spec, "*", CancellationToken.None);
            Snackbar.Add($"'{target.Name}' reachable ({snapshots.Count} snapshots in repo).", Severity.Success);
        }, "Test backup target", "AppBackupTargets.TestAsync");
    }

    /// <summary>
    /// A new `AppBackupShipper` is built on each call only to use its `BuildSpec`, which turns the
    /// target plus application configuration into a `ResticRepoSpec`.
    /// </summary>
    private ResticRepoSpec BuildSpecFor(AppBackupTarget target)
    {
        var shipper = new AppBackupShipper(LoggerFactory.CreateLogger<AppBackupShipper>(), Restic);
        return shipper.BuildSpec(Configuration, target);
    }

    private async Task DeleteAsync(AppBackupTarget target)
    {
        await ErrorHandler.RunAsync(async () =>
        {
            // The store row is deleted before the stored password. If this delete throws, the
            // password is left in place and the list is not reloaded.
            await TargetStore.DeleteAsync(target.Id);
            // The password is looked up by target `Id`, so it is removed for exactly the target
            // just deleted from the store.
            AppBackupTargetSecrets.DeletePassword(Configuration, target.Id, null);
            await LoadAsync();
        }, Loc["NavAppBackupTargets"], "AppBackupTargets.DeleteAsync");
    }

    /// <summary>
    /// A run that fails reaches `RunAsync` as the runner's exception, after the runner has recorded
    /// it; the history shows both outcomes.
    /// </summary>
    private async Task RunNowAsync(AppBackupJob job) => await ErrorHandler.RunAsync(async () =>
    {
        await Runner.RunJobAsync(job, "manual", CancellationToken.None);
        Snackbar.Add(Loc.Format("AppBackupRunDone", job.DisplayName), Severity.Success);
    }, Loc["AppBackupRunNow"], "AppBackupJobs.RunNowAsync");

    /// <summary>The verify service records its outcome on the job, so the list is reloaded.</summary>
    private async Task VerifyAsync(AppBackupJob job) => await ErrorHandler.RunAsync(async () =>
    {
        var result = await Verifier.VerifyLatestSnapshotAsync(job);
        Snackbar.Add(result.Summary, result.Status == BackupVerifyStatus.Verified ? Severity.Success : Severity.Warning);
        await LoadAsync();
    }, Loc["Verify"], "AppBackupJobs.VerifyAsync");

    private async Task DeleteJobAsync(AppBackupJob job) => await ErrorHandler.RunAsync(async () =>
    {
        await JobStore.DeleteAsync(job.Id);
        await LoadAsync();
    }, Loc["AppBackupJobs"], "AppBackupJobs.DeleteAsync");

    /// <summary>
    /// Local and SMB targets show their raw path. For restic the REST arm is checked first, so a
    /// target with both a REST URL and an S3 endpoint shows "rest: …". A target with only
    /// S3Endpoint "e" and Path "b" shows "s3: e/b". Anything else shows Path, or an empty string
    /// when Path is null.
    /// </summary>
    private static string DestinationSummary(AppBackupTarget t) => t.Type switch
    {
        "local" => t.Path ?? "",
        "smb" => t.Path ?? "",
        "restic" when !string.IsNullOrEmpty(t.RestUrl) => $"rest: {t.RestUrl}",
        "restic" when !string.IsNullOrEmpty(t.S3Endpoint) => $"s3: {t.S3Endpoint}/{t.Path}",
        _ => t.Path ?? ""
    };

    /// <summary>
    /// Each unset rule prints "-". For example, KeepLast 7 and KeepDaily 14 with the others null
    /// gives "keep 7 last · 14d · -w · -m".
    /// </summary>
    private static string RetentionSummary(AppBackupTarget t) =>
        $"keep {t.KeepLast?.ToString() ?? "-"} last · {t.KeepDaily?.ToString() ?? "-"}d · {t.KeepWeekly?.ToString() ?? "-"}w · {t.KeepMonthly?.ToString() ?? "-"}m";
}
