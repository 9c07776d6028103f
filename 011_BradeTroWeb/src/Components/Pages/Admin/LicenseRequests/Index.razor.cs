/*
 * Backs the admin page that lists license request tasks and lets an admin stop pending ones.
 * LoadAsync fetches every task, completed ones included, into _tasks and recounts the pending ones
 * into _pendingCount. It runs on first load and again after each successful stop. CancelAsync asks
 * the task service to cancel one task and reloads the list only when that call succeeds. Failures
 * are logged and reported through the error handler rather than thrown, so the page stays usable.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Licensing;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Admin.LicenseRequests;

public partial class Index : ComponentBase
{
    [Inject] private ILogger<Index> Logger { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private LicenseRequestTaskService TaskService { get; set; } = default!;

    private List<LicenseRequestTask> _tasks = new();
    private HashSet<LicenseRequestTask> _selected = new();
    /// <summary>
    /// Starts true so the first render shows the progress bar before any data arrives.
    /// </summary>
    private bool _loading = true;
    private int _pendingCount;

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        // Renders now so the refresh button disables and, with no rows yet, the progress bar shows
        // while the call runs.
        StateHasChanged();
        try
        {
            var list = await TaskService.ListAsync(includeTerminal: true);
            _tasks = list;
            // The pending count drives the auto-poll hint; for example, three Pending and two
            // Completed tasks give 3.
            _pendingCount = list.Count(t => t.Status == LicenseRequestTaskStatus.Pending);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "LicenseRequests: load failed");
            ErrorHandler.Report(Loc["LicenseRequestsLoadError"], "LicenseRequests.LoadAsync", ex.Message);
        }
        finally
        {
            // Cleared in finally so a failed load still re-enables the refresh button; on failure
            // _tasks keeps its previous rows.
            _loading = false;
            StateHasChanged();
        }
    }

    private async Task CancelAsync(LicenseRequestTask task)
    {
        try
        {
            var ok = await TaskService.CancelAsync(task.Id);
            // A false result only shows a warning, and the list is not reloaded.
            if (ok)
            {
                Snackbar.Add(Loc["LicenseRequestsStopped"], Severity.Success);
                await LoadAsync();
            }
            else
            {
                Snackbar.Add(Loc["LicenseRequestsStopFailed"], Severity.Warning);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "LicenseRequests: cancel failed");
            ErrorHandler.Report(Loc["LicenseRequestsStopFailed"], "LicenseRequests.CancelAsync", ex.Message);
        }
    }

    private static string GetStatusLabel(LicenseRequestTaskStatus status) => status switch
    {
        LicenseRequestTaskStatus.Pending => "Pending",
        LicenseRequestTaskStatus.Completed => "Completed",
        LicenseRequestTaskStatus.Failed => "Failed",
        LicenseRequestTaskStatus.Cancelled => "Cancelled",
        _ => status.ToString()
    };

    private static Color GetStatusColor(LicenseRequestTaskStatus status) => status switch
    {
        LicenseRequestTaskStatus.Pending => Color.Info,
        LicenseRequestTaskStatus.Completed => Color.Success,
        LicenseRequestTaskStatus.Failed => Color.Error,
        LicenseRequestTaskStatus.Cancelled => Color.Default,
        _ => Color.Default
    };
}
