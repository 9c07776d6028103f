/*
 * Drives the data-location step of the setup wizard: the wizard calls OnEnterAsync, OnLeaveAsync
 * and ValidateAsync, while the markup's buttons call SelectDiskAsync. The shared State carries the
 * disk list, the chosen path, the busy flag and the last error between renders and between steps.
 * Entry scans disks only once and ensures a path is always set. A selection is sent to
 * StorageService, but the path is recorded whether the call succeeds, fails or throws, so the step
 * stays passable.
 */
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Auth.Wizard;

public partial class DataDiskStep : ComponentBase, BradeTro.Web.Components.Wizard.IWizardStep
{
    [Parameter, EditorRequired]
    public SetupWizardState State { get; set; } = null!;

    [Parameter]
    public ILocalizationService Loc { get; set; } = null!;
    [Parameter]
    public EventCallback OnSet { get; set; }

    [Inject]
    private StorageService StorageService { get; set; } = null!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private UserErrorHandler ErrorHandler { get; set; } = null!;

    [Inject]
    private Microsoft.Extensions.Logging.ILogger<DataDiskStep> Logger { get; set; } = null!;

    public string Title => "Data Disk";
    public string Description => "Where to keep your data";
    /// <summary>
    /// OnEnterAsync always fills in a path, so this normally holds from the first render.
    /// </summary>
    public bool IsValid => !string.IsNullOrEmpty(State.SelectedDataPath);

    public async Task<bool> OnEnterAsync()
    {
        // Disks were loaded on an earlier entry, so the scan is skipped and only the default path
        // is filled in.
        if (State.Disks.Count > 0)
        {
            // Default to "/data" if no disk was selected.
            State.SelectedDataPath = State.SelectedDataPath.Length == 0 ? "/data" : State.SelectedDataPath;
            return await Task.FromResult(true);
        }

        try
        {
            // Keeps only ready disks with a nonzero size, largest free space first; a disk with 50
            // GB free sorts above one with 10 GB free.
            State.Disks = StorageService.ScanAvailableDisks()
                .Where(d => d.IsReady && d.TotalSizeBytes > 0)
                .OrderByDescending(d => d.AvailableBytes)
                .ToList();
        }
        catch (Exception ex)
        {
            // A failed scan leaves the disk list empty, so the markup shows its no-disks notice
            // and the typed path still works.
            Logger.LogWarning(ex, "[DataDiskStep] ScanAvailableDisks failed (non-fatal): {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
        }

        if (string.IsNullOrEmpty(State.SelectedDataPath))
        {
            State.SelectedDataPath = "/data";
        }

        return await Task.FromResult(true);
    }

    public Task<bool> OnLeaveAsync()
    {
        // This step is optional; if nothing is ready yet, we still let the user move on with defaults.
        return Task.FromResult(true);
    }

    public Task<bool> ValidateAsync() => Task.FromResult(IsValid);

    private async Task SelectDiskAsync(string mountPoint)
    {
        // Ignores blank input and any click while a selection is running; the same busy flag also
        // disables both buttons.
        if (string.IsNullOrWhiteSpace(mountPoint) || State.SelectingDisk)
        {
            return;
        }

        State.SelectingDisk = true;
        State.ClearError();

        try
        {
            var result = await StorageService.SetDataDiskAsync(mountPoint);
            if (result.Success)
            {
                State.SelectedDataPath = mountPoint;
                Snackbar.Add($"{Loc["DataDiskSet"]} {mountPoint}", Severity.Success);
            }
            else
            {
                // The user sees the failure, but the path is still kept below.
                ErrorHandler.Report(Loc["FailedToSetDataDisk"], "DataDiskStep.SelectDiskAsync", mountPoint);
                // Still set the selected path as the user chose a path, but keep going.
                State.SelectedDataPath = mountPoint;
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[DataDiskStep] SelectDiskAsync: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            // Fallback: still set path and let the final apply handle it.
            State.SelectedDataPath = mountPoint;
            Snackbar.Add($"{Loc["DataDiskSet"]} {mountPoint}. {Loc["DataPathWillBeConfigured"]}", Severity.Info);
        }
        finally 
        {
            // Runs after success, failure or exception, so the buttons always re-enable.
            State.SelectingDisk = false;
        }

        // Immediately notify the wizard after selecting a drive.
        if (OnSet.HasDelegate && !string.IsNullOrEmpty(State.SelectedDataPath))
        {
            // The parent is told only when a path exists and a handler is bound.
            await OnSet.InvokeAsync();
        }
    }
}
