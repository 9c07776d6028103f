/*
 * Code-behind for the container admin page: it loads the container list and per-container stats
 * when first shown, and the markup renders from the fields below. Start, stop and restart each
 * call the container service, report the outcome in a snackbar and then reload the whole list. A
 * shared busy flag disables the action buttons while one runs. The health-check view inspects a
 * single container through the Docker runtime service and shows its health log as plain text in a
 * dialog.
 */
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Domain.ValueObjects;
using MelneVex.Platform.Services.Container;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Components.Dialogs;
using BradeTro.Web.Services.Portal;
using MudBlazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Components.Pages.Containers;

[Authorize(Policy = "AdminOnly")]
[Route("/containers")]
public partial class ContainerManager : ComponentBase
{
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private ILogger<ContainerManager> Logger { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IDockerRuntimeService DockerRuntime { get; set; } = null!;
    [Inject] private IContainerService ContainerService { get; set; } = null!;

    /// <summary>
    /// Keyed by ContainerId, which is how the markup looks up each card's stats. A container with
    /// no entry simply shows no CPU or memory section. The dictionary is replaced wholesale on
    /// every load.
    /// </summary>
    private Dictionary<string, ContainerStats> _stats = new();
    /// <summary>
    /// While true, the markup disables Start, Restart and Stop on every card, so only one action
    /// runs at a time. Refresh and Logs are not gated by it.
    /// </summary>
    private bool _actionInProgress;

    /// <summary>
    /// Starts true so the first render shows the spinner before OnInitializedAsync finishes.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Stays null until the first load, and the markup treats null and empty alike by showing the
    /// info alert.
    /// </summary>
    private IEnumerable<ContainerInfo>? _containers;

    protected override async Task OnInitializedAsync()
    {
        await LoadContainersAsync();
    }

    /// <summary>
    /// Called on init, by the Refresh button and after every container action. The list and the
    /// stats are fetched one after the other, so a failure in the stats call also discards a list
    /// that loaded successfully.
    /// </summary>
    private async Task LoadContainersAsync()
    {
        _loading = true;
        try
        {
            _containers = await ContainerService.GetContainersAsync(all: true);

            var stats = await ContainerService.GetContainerStatsAsync();
            // A duplicate ContainerId makes ToDictionary throw, which lands in the catch below and
            // empties the page.
            _stats = stats.ToDictionary(s => s.ContainerId, s => s);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[ContainerManager] LoadContainersAsync: {ExType}: {ExMessage}",
                ex.GetType().Name, ex.Message);
            ErrorHandler.Report("Failed to load containers", $"{nameof(ContainerManager)}.{nameof(LoadContainersAsync)}", ex: ex);
            // Falls back to empty collections so the page shows the no-containers alert rather
            // than keeping stale cards.
            _containers = Array.Empty<ContainerInfo>();
            _stats = new Dictionary<string, ContainerStats>();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Lowercases before matching, so "Running" maps to Success. Any state not listed, such as
    /// "created", gets Info.
    /// </summary>
    private Color GetStatusColor(string state) => state.ToLower() switch
    {
        "running" => Color.Success,
        "exited" => Color.Default,
        "paused" => Color.Warning,
        "dead" => Color.Error,
        _ => Color.Info
    };

    /// <summary>
    /// Only wired to cards whose Status contains "unhealthy". A null result from RunAsync ends here
    /// without opening a dialog.
    /// </summary>
    private async Task ShowHealthLog(ContainerInfo container)
    {
        var inspect = await ErrorHandler.RunAsync(
            () => DockerRuntime.InspectContainerAsync(container.ContainerId),
            "Failed to inspect container", nameof(ShowHealthLog));

        if (inspect == null) return;

        var health = inspect.HealthStatus ?? "unknown";
        // Missing health data falls back to "unknown" and an empty list, so the dialog still opens
        // and shows the no-entries line.
        var logs = inspect.HealthLog ?? new List<HealthCheckLogEntry>();

        var lines = new List<string>();
        lines.Add($"Container: {inspect.Name}");
        lines.Add($"Health Status: {health}");
        lines.Add($"State: {inspect.State}");
        lines.Add($"Started: {inspect.StartedAt:yyyy-MM-dd HH:mm:ss} UTC");
        lines.Add("");

        if (logs.Count == 0)
        {
            lines.Add("No health check log entries available.");
        }
        else
        {
            lines.Add($"Last {logs.Count} health check(s):");
            lines.Add(new string('=', 60));

            foreach (var entry in logs)
            {
                lines.Add($"[{entry.Start:HH:mm:ss} → {entry.End:HH:mm:ss}] ExitCode={entry.ExitCode}");
                if (!string.IsNullOrEmpty(entry.Output))
                {
                    var output = entry.Output.Trim();
                    // Long outputs are cut to keep the dialog readable, for example 800 characters
                    // become the first 500 plus "...(truncated)".
                    if (output.Length > 500)
                        output = output[..500] + "...(truncated)";
                    lines.Add(output);
                }
                lines.Add(new string('-', 60));
            }
        }

        // Joined with "\n" into one string and passed as the dialog's Message. The title is passed
        // both as the dialog caption and as the Title parameter.
        var message = string.Join("\n", lines);
        var dialogParams = new DialogParameters
        {
            ["Title"] = $"Health Check: {container.Name}",
            ["Message"] = message
        };

        await DialogService.ShowAsync<InfoDialog>(
            $"Health Check: {container.Name}",
            dialogParams,
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
    }

    /// <summary>
    /// Sets the busy flag, calls the service, then reloads the list on success and on failure
    /// alike. A failed result is shown with its stderr, while an exception goes to the error
    /// handler. The finally block re-enables the buttons even when the call throws.
    /// </summary>
    private async Task StartContainer(string id)
    {
        _actionInProgress = true;
        try
        {
            var result = await ContainerService.StartContainerAsync(id);
            if (result.IsSuccess)
                Snackbar.Add("Container started successfully", Severity.Success);
            else
            {
                Logger.LogWarning("[ContainerManager] StartContainer({Id}) failed: exit={Exit}, stderr={Stderr}",
                    id, result.ExitCode, result.StandardError);
                Snackbar.Add("Failed to start container: " + result.StandardError, Severity.Error);
            }
            // Reloads so the card's state and enabled buttons match the container after the
            // action.
            await LoadContainersAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[ContainerManager] StartContainer({Id}): {ExType}: {ExMessage}",
                id, ex.GetType().Name, ex.Message);
            ErrorHandler.Report("Failed to start container", $"{nameof(ContainerManager)}.{nameof(StartContainer)}", ex: ex);
        }
        finally
        {
            _actionInProgress = false;
        }
    }

    /// <summary>
    /// Follows the same flag, snackbar, reload and report pattern as StartContainer.
    /// </summary>
    private async Task StopContainer(string id)
    {
        _actionInProgress = true;
        try
        {
            var result = await ContainerService.StopContainerAsync(id);
            if (result.IsSuccess)
                Snackbar.Add("Container stopped successfully", Severity.Success);
            else
            {
                Logger.LogWarning("[ContainerManager] StopContainer({Id}) failed: exit={Exit}, stderr={Stderr}",
                    id, result.ExitCode, result.StandardError);
                Snackbar.Add("Failed to stop container: " + result.StandardError, Severity.Error);
            }
            await LoadContainersAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[ContainerManager] StopContainer({Id}): {ExType}: {ExMessage}",
                id, ex.GetType().Name, ex.Message);
            ErrorHandler.Report("Failed to stop container", $"{nameof(ContainerManager)}.{nameof(StopContainer)}", ex: ex);
        }
        finally
        {
            _actionInProgress = false;
        }
    }

    /// <summary>
    /// Follows the same pattern as StartContainer. The markup only enables Restart for cards whose
    /// State is exactly "running".
    /// </summary>
    private async Task RestartContainer(string id)
    {
        _actionInProgress = true;
        try
        {
            var result = await ContainerService.RestartContainerAsync(id);
            if (result.IsSuccess)
                Snackbar.Add("Container restarted successfully", Severity.Success);
            else
            {
                Logger.LogWarning("[ContainerManager] RestartContainer({Id}) failed: exit={Exit}, stderr={Stderr}",
                    id, result.ExitCode, result.StandardError);
                Snackbar.Add("Failed to restart container: " + result.StandardError, Severity.Error);
            }
            await LoadContainersAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "[ContainerManager] RestartContainer({Id}): {ExType}: {ExMessage}",
                id, ex.GetType().Name, ex.Message);
            ErrorHandler.Report("Failed to restart container", $"{nameof(ContainerManager)}.{nameof(RestartContainer)}", ex: ex);
        }
        finally
        {
            _actionInProgress = false;
        }
    }
}
