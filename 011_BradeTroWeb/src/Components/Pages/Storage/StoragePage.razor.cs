/*
 * Code-behind for the storage admin page. It fetches the disk list, usage totals and system config
 * from the agent client in parallel. Every write action calls the agent and, on a true result,
 * reloads everything through LoadData; the write actions are setting the root from a disk row,
 * editing the root or server IP through a dialog, and resetting to defaults. _actionInProgress
 * stays set during each write and reload and disables the page's buttons, while _loading only
 * swaps the whole page for a spinner. A false result gives an error snackbar and a warning log, an
 * exception is logged and passed to ErrorHandler, and the flags are always cleared afterwards.
 */
using BradeTro.Web.Components.Dialogs;
using BradeTro.Web.Services.Agent;
using BradeTro.Web.Services.Portal;
using MelneVex.Platform.Services.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Storage;

public partial class StoragePage
{
    [Microsoft.AspNetCore.Components.Inject]
    private ILocalizationService Loc { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private Microsoft.Extensions.Logging.ILogger<StoragePage> Logger { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private MelneVex.Platform.Services.Services.UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IAgentClient Agent { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render shows the spinner until the LoadData call from
    /// OnInitializedAsync finishes.
    /// </summary>
    private bool _loading = true;
    private bool _actionInProgress;
    /// <summary>
    /// Starts as an empty list so the markup's Any() check has a list to test before the first load
    /// completes.
    /// </summary>
    private List<StorageDriveInfoDto> _disks = new();
    private StorageUsageInfoDto? _storageUsage;
    private SystemConfigDto? _systemConfig;
    /// <summary>
    /// These hold the last loaded or edited values. LoadData seeds them from the config, the edit
    /// dialogs open with them, and the Save methods send them.
    /// </summary>
    private string _storageRootInput = "";
    private string _serverIpInput = "";

    protected override async Task OnInitializedAsync()
    {
        await LoadData();
    }

    /// <summary>
    /// All three agent calls start before any is awaited, so they run concurrently. Reading Result
    /// after WhenAll does not block, because every task has completed. If any call throws, WhenAll
    /// rethrows and none of the fields below are assigned, so the previously shown data stays on
    /// screen.
    /// </summary>
    private async Task LoadData()
    {
        _loading = true;
        _actionInProgress = true;
        try
        {
            var disksTask = Agent.GetStorageDisksAsync();
            var usageTask = Agent.GetStorageUsageAsync();
            var configTask = Agent.GetSystemConfigAsync();

            await Task.WhenAll(disksTask, usageTask, configTask);

            _disks = disksTask.Result;
            _storageUsage = usageTask.Result;
            _systemConfig = configTask.Result;

            // When the config fails to load, the inputs keep their earlier values rather than
            // being cleared.
            if (_systemConfig != null)
            {
                _storageRootInput = _systemConfig.DefaultStorageRoot;
                _serverIpInput = _systemConfig.ServerIp;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[StoragePage] LoadData: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            ErrorHandler.Report("Failed to load storage data", "StoragePage.LoadData", ex: ex);
        }
        finally
        {
            // When LoadData runs inside a save or reset, this finally clears _actionInProgress
            // first, and the caller's own finally then clears it again.
            _loading = false;
            _actionInProgress = false;
        }
    }

    /// <summary>
    /// Sends the disk row's mount point straight to the agent without touching _storageRootInput.
    /// The reload on success then refreshes that input from the new config.
    /// </summary>
    private async Task SetStorageRoot(string mountPoint)
    {
        _actionInProgress = true;
        try
        {
            if (await Agent.UpdateStorageRootAsync(mountPoint))
            {
                Snackbar.Add($"Storage root set to {mountPoint}", Severity.Success);
                await LoadData();
            }
            else
            {
                Logger.LogWarning("[StoragePage] SetStorageRoot({MountPoint}) returned false", mountPoint);
                Snackbar.Add("Failed to update storage root", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[StoragePage] SetStorageRoot({MountPoint}): {ExType}: {ExMessage}", mountPoint, ex.GetType().Name, ex.Message);
            ErrorHandler.Report("Failed to set storage root", "StoragePage.SetStorageRoot", ex: ex);
        }
        finally
        {
            _actionInProgress = false;
        }
    }

    /// <summary>
    /// A null result, a cancel or null Data leaves the input unchanged and sends nothing. Otherwise
    /// the returned value is saved immediately, with no check on the page.
    /// </summary>
    private async Task EditStorageRoot()
    {
        var parameters = new DialogParameters<StorageEditDialog>
        {
            ["FieldValue"] = _storageRootInput,
            ["FieldLabel"] = "Storage Root Path",
            ["FieldPlaceholder"] = "/mnt/disk1/melnevex-data"
        };

        var options = new DialogOptions { CloseButton = true, MaxWidth = MaxWidth.Small, FullWidth = true };
        var dialog = await DialogService.ShowAsync<StorageEditDialog>("Edit Storage Root", parameters, options);
        var result = await dialog.Result;

        if (result is not null && !result.Canceled && result.Data is not null)
        {
            // The input is overwritten before saving. If the save fails, reopening the dialog
            // shows the rejected value rather than the stored root.
            _storageRootInput = result.Data.ToString() ?? "";
            await SaveStorageRoot();
        }
    }

    /// <summary>
    /// Follows the same dialog-then-save flow as EditStorageRoot for the server address.
    /// </summary>
    private async Task EditServerIp()
    {
        var parameters = new DialogParameters<StorageEditDialog>
        {
            ["FieldValue"] = _serverIpInput,
            ["FieldLabel"] = "Server IP Address",
            ["FieldPlaceholder"] = "10.200.0.100"
        };

        var options = new DialogOptions { CloseButton = true, MaxWidth = MaxWidth.Small, FullWidth = true };
        var dialog = await DialogService.ShowAsync<StorageEditDialog>("Edit Server IP", parameters, options);
        var result = await dialog.Result;

        if (result is not null && !result.Canceled && result.Data is not null)
        {
            _serverIpInput = result.Data.ToString() ?? "";
            await SaveServerIp();
        }
    }

    /// <summary>
    /// Only a true return from the agent triggers the reload. A false return leaves the displayed
    /// config as it was.
    /// </summary>
    private async Task SaveStorageRoot()
    {
        _actionInProgress = true;
        try
        {
            if (await Agent.UpdateStorageRootAsync(_storageRootInput))
            {
                Snackbar.Add("Storage root updated", Severity.Success);
                await LoadData();
            }
            else
            {
                Logger.LogWarning("[StoragePage] SaveStorageRoot: UpdateStorageRootAsync returned false (value={Value})", _storageRootInput);
                Snackbar.Add("Failed to update storage root", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[StoragePage] SaveStorageRoot({Value}): {ExType}: {ExMessage}", _storageRootInput, ex.GetType().Name, ex.Message);
            ErrorHandler.Report("Failed to save storage root", "StoragePage.SaveStorageRoot", ex: ex);
        }
        finally
        {
            _actionInProgress = false;
        }
    }

    /// <summary>
    /// An empty string is sent as is. The markup shows "Not configured" for an empty ServerIp once
    /// the reload returns it.
    /// </summary>
    private async Task SaveServerIp()
    {
        _actionInProgress = true;
        try
        {
            if (await Agent.UpdateServerIpAsync(_serverIpInput))
            {
                Snackbar.Add("Server IP updated", Severity.Success);
                await LoadData();
            }
            else
            {
                Logger.LogWarning("[StoragePage] SaveServerIp: UpdateServerIpAsync returned false (value={Value})", _serverIpInput);
                Snackbar.Add("Failed to update server IP", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[StoragePage] SaveServerIp({Value}): {ExType}: {ExMessage}", _serverIpInput, ex.GetType().Name, ex.Message);
            ErrorHandler.Report("Failed to save server IP", "StoragePage.SaveServerIp", ex: ex);
        }
        finally
        {
            _actionInProgress = false;
        }
    }

    /// <summary>
    /// Only cancellation is checked here: a confirm dialog's Data is not needed to proceed.
    /// </summary>
    private async Task ShowResetConfirm()
    {
        var parameters = new DialogParameters<StorageConfirmDialog>
        {
            ["ContentText"] = "This will reset the storage root to the default path. Existing app data will not be deleted, but new apps will use the default path.",
            ["ButtonText"] = "Reset",
            ["Color"] = Color.Error
        };

        var options = new DialogOptions { CloseButton = true, MaxWidth = MaxWidth.Small, FullWidth = true };
        var dialog = await DialogService.ShowAsync<StorageConfirmDialog>("Confirm Reset", parameters, options);
        var result = await dialog.Result;

        if (result is not null && !result.Canceled)
        {
            await ResetConfig();
        }
    }

    /// <summary>
    /// On success the reload picks up the agent's default root and address and re-seeds both inputs
    /// from them.
    /// </summary>
    private async Task ResetConfig()
    {
        _actionInProgress = true;
        try
        {
            if (await Agent.ResetSystemConfigAsync())
            {
                Snackbar.Add("Configuration reset to defaults", Severity.Success);
                await LoadData();
            }
            else
            {
                Logger.LogWarning("[StoragePage] ResetConfig: ResetSystemConfigAsync returned false");
                Snackbar.Add("Failed to reset configuration", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[StoragePage] ResetConfig: {ExType}: {ExMessage}", ex.GetType().Name, ex.Message);
            ErrorHandler.Report("Failed to reset storage configuration", "StoragePage.ResetConfig", ex: ex);
        }
        finally
        {
            _actionInProgress = false;
        }
    }

    /// <summary>
    /// Maps a disk's used percentage to a bar colour. For example, 69.9 gives Success, 70 and 89.9
    /// give Warning, and 90 or more gives Error.
    /// </summary>
    private Color GetUsedColor(double percent) => percent switch
    {
        < 70 => Color.Success,
        < 90 => Color.Warning,
        _ => Color.Error
    };
}
