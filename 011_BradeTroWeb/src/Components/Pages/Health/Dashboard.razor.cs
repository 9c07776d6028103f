/*
 * Backs the host health admin page. It takes live gauges from a shared HostMetricsSampler, disk
 * and SMART details from the agent and health service, chart history from TimeSeriesService, and a
 * per-app diagnostic verdict from IAppDiagnosticService. OnInitializedAsync adopts the sampler's
 * latest reading, subscribes to its OnSampled event, forces one sample, loads history, runs the
 * first app check and then starts a 30-second timer. Dispose undoes the timer and the
 * subscription. Reboot and power-off only reach HealthService after a typed-word confirmation
 * dialog. The loading and in-progress flags here are what the markup uses to disable buttons and
 * to choose between spinners, skeletons and content.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using MelneVex.Platform.Domain.Interfaces;
using BradeTro.Web.Components.Dialogs;
using BradeTro.Web.Services.Agent;
using BradeTro.Web.Services.Observability;
using BradeTro.Web.Services.Portal;
using MelneVex.Platform.Domain.ValueObjects;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.AppStore;
using MelneVex.Platform.Services.Services;
using Microsoft.JSInterop;
using MediatR;

namespace BradeTro.Web.Components.Pages.Health;

[Authorize(Policy = "AdminOnly")]
[Route("/system/health")]
public partial class Dashboard : ComponentBase, IDisposable
{
    /// <summary>
    /// Blazor sets these injected properties before OnInitializedAsync runs, and the null!
    /// initializers only satisfy nullable analysis.
    /// </summary>
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IInstalledAppsService InstalledApps { get; set; } = null!;
    [Inject] private IAppDiagnosticService Diagnostic { get; set; } = null!;
    [Inject] private ILogger<Dashboard> Logger { get; set; } = null!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private TimeSeriesService TimeSeries { get; set; } = null!;
    [Inject] private ILocalizationService Loc { get; set; } = null!;
    [Inject] private IAgentClient Agent { get; set; } = null!;
    [Inject] private HostMetricsSampler MetricsSampler { get; set; } = null!;
    [Inject] private IHealthService HealthService { get; set; } = null!;

    /// <summary>
    /// Stays null until the sampler has produced a reading, and the markup shows skeleton cards
    /// while it is null.
    /// </summary>
    private SystemMetrics? _metrics;
    private SmartDiskInfo? _smartInfo;
    /// <summary>
    /// Starts as an empty list so the markup's Any() check works before any load; while it is
    /// empty, the SMART card falls back to _smartInfo.
    /// </summary>
    private List<DiskHealthSummary> _diskHealth = new();
    private bool _loading = true;
    /// <summary>
    /// Disables both the reboot and the power-off buttons in the markup while a host request is
    /// outstanding.
    /// </summary>
    private bool _actionInProgress;
    /// <summary>
    /// An empty string hides the bottom alert, and only ShowMessage changes this value.
    /// </summary>
    private string _message = string.Empty;
    private Severity _alertSeverity = Severity.Info;

    // Historical metrics
    private List<TimeSeriesSample> _cpuHistory = new();
    private List<TimeSeriesSample> _memoryHistory = new();
    private List<TimeSeriesSample> _diskHistory = new();
    private string[] _chartLabels = Array.Empty<string>();
    private List<ChartSeries> _historySeries = new();
    /// <summary>
    /// Bound to the range select. GetTimeRange and LoadMetricsHistory both treat any value other
    /// than "1h", "6h", "24h" or "7d" as one hour, with 100 points.
    /// </summary>
    private string _chartTimeRange = "1h";
    private readonly ChartOptions _chartOptions = new();
    private bool _loadingHistory;
    /// <summary>
    /// Once the first load succeeds, this stays true, so later reloads keep the old chart visible
    /// instead of swapping it for the full-size spinner.
    /// </summary>
    private bool _chartDataLoaded;

    private List<AppHealthRow> _appHealth = new();
    /// <summary>
    /// Shown in the summary chip until the first RefreshAppHealthAsync run finishes.
    /// </summary>
    private string _appHealthSummary = "Unknown";
    private bool _appHealthLoading;
    /// <summary>
    /// A System.Timers.Timer raises Elapsed on thread-pool threads, which is why the app-health
    /// refresh repaints through SafeInvokeAsync.
    /// </summary>
    private System.Timers.Timer? _appHealthTimer;
    private bool _disposed;

    /// <summary>
    /// One table row per installed app instance. Port already holds the resolved value, the host
    /// port when positive and otherwise the internal port. IssueSummary is empty for OK rows.
    /// </summary>
    private record AppHealthRow(
        string AppId,
        string InstanceId,
        string AppName,
        string Domain,
        int Port,
        string Subdomain,
        DiagnosticSeverity Severity,
        string IssueSummary);

    protected override async Task OnInitializedAsync()
    {
        // Adopt the most recent reading immediately (if the sampler has
        // already run), so the gauges show real values right away.
        _metrics = MetricsSampler.Latest;

        // Subscribe to new readings; whenever the sampler produces one,
        // we just repaint — no per-page re-fetch.
        MetricsSampler.OnSampled += OnSamplerSampled;

        // Populate the gauges without waiting for the sampler's next tick.
        await MetricsSampler.SampleNowAsync();
        // History and the first app check finish before the timer starts, so the first timed
        // refresh comes 30 seconds after the page has its initial data.
        await LoadMetricsHistory();
        await RefreshAppHealthAsync();
        // Interval in milliseconds. The timer keeps firing every 30 seconds until Dispose stops
        // it.
        if (_disposed) return;
        _appHealthTimer = new System.Timers.Timer(30_000);
        _appHealthTimer.Elapsed += async (_, _) =>
        {
            try
            {
                await RefreshAppHealthAsync();
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "[Dashboard] timed app health refresh threw");
            }
        };
        _appHealthTimer.Start();
    }

    private void OnSamplerSampled()
    {
        _metrics = MetricsSampler.Latest;
        // The callback arrives on a thread-pool thread, not the
        // renderer's synchronization context — InvokeAsync hops back
        // onto it before StateHasChanged touches the component.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Starts the sampler, SMART and agent reads at once and awaits them together. If any of them
    /// throws, WhenAll rethrows, the fields keep their old values, and finally still clears
    /// _loading.
    /// </summary>
    private async Task RefreshDataAsync()
    {
        _loading = true;
        try
        {
            // Disk health comes from the agent.
            var metricsTask = MetricsSampler.SampleNowAsync();
            // SMART status is always requested for the fixed path "/dev/sda". The agent's
            // per-drive list covers every disk, and the markup prefers it whenever it is
            // non-empty.
            var smartTask = HealthService.GetSmartStatusAsync("/dev/sda");
            var diskTask = Agent.GetDiskHealthAsync();

            await Task.WhenAll(metricsTask, smartTask, diskTask);

            // Pull from the sampler's cache afterwards so every caller
            // sees the same reading.
            _metrics = MetricsSampler.Latest;
            // All three tasks have already completed after WhenAll, so these Result reads return
            // at once without blocking.
            _smartInfo = smartTask.Result;
            _diskHealth = diskTask.Result;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Fetches the same two values as RefreshDiskHealth, one after the other. If the first call
    /// throws, the second is never made and its field keeps its previous value.
    /// </summary>
    private async Task RefreshSmart()
    {
        _loading = true;
        try
        {
            _smartInfo = await HealthService.GetSmartStatusAsync("/dev/sda");
            _diskHealth = await Agent.GetDiskHealthAsync();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Bound to the SMART card's Refresh button. It runs the agent call first and the SMART call
    /// second, and a throw in either leaves the later field unchanged.
    /// </summary>
    private async Task RefreshDiskHealth()
    {
        _loading = true;
        try
        {
            _diskHealth = await Agent.GetDiskHealthAsync();
            _smartInfo = await HealthService.GetSmartStatusAsync("/dev/sda");
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task Reboot()
    {
        // Typed confirmation — this reboots the whole host (and every
        // app with it), not just this admin panel.
        var confirmed = await ConfirmHostActionAsync("Reboot host",
            $"This will REBOOT the entire host machine. Every installed app and service goes down until it comes back up. Type REBOOT to confirm.", "REBOOT");
        // A cancelled or closed dialog, or one that returned without confirming, returns here
        // before any request is sent.
        if (!confirmed) return;

        _actionInProgress = true;
        try
        {
            // Exceptions from RebootAsync are not caught here, but finally still re-enables the
            // action buttons.
            var result = await HealthService.RebootAsync();
            // On success the text comes from localization; on failure the result's standard error
            // output is shown verbatim.
            ShowMessage(result.IsSuccess ? Loc["RebootInitiated"] : result.StandardError,
                result.IsSuccess ? Severity.Success : Severity.Error);
        }
        finally
        {
            _actionInProgress = false;
        }
    }

    /// <summary>
    /// Follows the same path as Reboot, with the word POWEROFF and HealthService.ShutdownAsync.
    /// </summary>
    private async Task Shutdown()
    {
        var confirmed = await ConfirmHostActionAsync("Power off host",
            $"This will POWER OFF the entire host machine. Every installed app and service goes down until someone physically starts it again. Type POWEROFF to confirm.", "POWEROFF");
        if (!confirmed) return;

        _actionInProgress = true;
        try
        {
            var result = await HealthService.ShutdownAsync();
            ShowMessage(result.IsSuccess ? Loc["ShutdownInitiated"] : result.StandardError,
                result.IsSuccess ? Severity.Success : Severity.Error);
        }
        finally
        {
            _actionInProgress = false;
        }
    }

    /// <summary>
    /// Passes the word the operator must type to ConfirmDialog as ConfirmText. BackdropClick is
    /// false, so clicking outside the dialog cannot dismiss it.
    /// </summary>
    private async Task<bool> ConfirmHostActionAsync(string title, string message, string confirmText)
    {
        var parameters = new DialogParameters
        {
            ["Message"] = message,
            ["ConfirmText"] = confirmText,
        };
        var options = new DialogOptions
        {
            CloseButton = true,
            BackdropClick = false,
            MaxWidth = MaxWidth.Large,
            FullWidth = true
        };

        var dialog = await DialogService.ShowAsync<ConfirmDialog>(title, parameters, options);
        var result = await dialog.Result;

        // Returns true only for a non-null, non-cancelled result whose Data is the boolean true. A
        // null result, a cancel, a close button click or any other Data value all count as
        // declined.
        return result is not null && !result.Canceled && result.Data is true;
    }

    /// <summary>
    /// For example, 49.9 gives Success, 79.9 gives Warning and 80 gives Error. Memory uses cut-offs
    /// of 60 and 85, and disks use 70 and 90.
    /// </summary>
    private Color GetCpuColor(double percent)
    {
        if (percent < 50) return Color.Success;
        if (percent < 80) return Color.Warning;
        return Color.Error;
    }

    private Color GetMemoryColor(double percent)
    {
        if (percent < 60) return Color.Success;
        if (percent < 85) return Color.Warning;
        return Color.Error;
    }

    private Color GetDiskColor(int percent)
    {
        if (percent < 70) return Color.Success;
        if (percent < 90) return Color.Warning;
        return Color.Error;
    }

    /// <summary>
    /// Uses binary 1024 steps and one decimal place. For example, 1023 gives "1023 B" and 1536
    /// gives "1.5 KB". The 1024*1024*1024 product is 1073741824, which still fits in int.
    /// </summary>
    private static string FormatBytes(long bytesPerSecond)
    {
        if (bytesPerSecond < 1024) return $"{bytesPerSecond} B";
        if (bytesPerSecond < 1024 * 1024) return $"{bytesPerSecond / 1024.0:F1} KB";
        if (bytesPerSecond < 1024 * 1024 * 1024) return $"{bytesPerSecond / (1024.0 * 1024):F1} MB";
        return $"{bytesPerSecond / (1024.0 * 1024 * 1024):F1} GB";
    }

    private void ShowMessage(string message, Severity severity)
    {
        _message = message;
        _alertSeverity = severity;
    }

    /// <summary>
    /// The window always ends at the current UTC time. For example, "6h" at 12:00 UTC gives 06:00
    /// to 12:00.
    /// </summary>
    private (DateTime from, DateTime to) GetTimeRange()
    {
        var now = DateTime.UtcNow;
        var from = _chartTimeRange switch
        {
            "1h" => now.AddHours(-1),
            "6h" => now.AddHours(-6),
            "24h" => now.AddHours(-24),
            "7d" => now.AddDays(-7),
            _ => now.AddHours(-1)
        };
        return (from, now);
    }

    private async Task OnChartTimeRangeChanged(string? newValue)
    {
        // A null selection falls back to the one-hour range before the reload.
        _chartTimeRange = newValue ?? "1h";
        await LoadMetricsHistory();
    }

    private async Task LoadMetricsHistory()
    {
        _loadingHistory = true;

        try
        {
            var (from, to) = GetTimeRange();
            // Passed as the per-series point cap. For example, "1h" gives 60 points over 60
            // minutes, and "24h" and "7d" both cap at 120.
            var maxPoints = _chartTimeRange switch
            {
                "1h" => 60,
                "6h" => 90,
                "24h" => 120,
                "7d" => 120,
                _ => 100
            };

            // One query after the other: the three share the circuit's one DbContext. SafeGetSamples
            // catches its own failures, so the catch below mainly covers BuildChartSeries and
            // message formatting.
            _cpuHistory = await SafeGetSamples("cpu", from, to, maxPoints);
            _memoryHistory = await SafeGetSamples("memory", from, to, maxPoints);
            _diskHistory = await SafeGetSamples("disk", from, to, maxPoints);

            BuildChartSeries();
            _chartDataLoaded = true;
        }
        catch (Exception ex)
        {
            // The localized pattern is formatted with the exception message as its first argument,
            // and this is shown as a warning, not an error.
            ShowMessage(string.Format(Loc["MetricsLoadFailed"], ex.Message), Severity.Warning);
        }
        finally
        {
            _loadingHistory = false;
        }
    }

    // Per-call fault barrier — one failing metric query yields an empty
    // series instead of failing the whole history load.
    private async Task<List<TimeSeriesSample>> SafeGetSamples(string metric, DateTime from, DateTime to, int maxPoints)
    {
        try
        {
            // Passes "host" alongside the metric name and the window, so all three series share
            // the same range and point cap.
            return await TimeSeries.GetRangeAsync(metric, from, to, "host", maxPoints);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "[Dashboard] SafeGetSamples({Metric}): {ExType}: {ExMessage}", metric, ex.GetType().Name, ex.Message);
            return new List<TimeSeriesSample>();
        }
    }

    /// <summary>
    /// Pads every series to the longest count, so shorter series get trailing zeros and points line
    /// up by index, not by timestamp. For example, with 60 CPU samples and 58 memory samples,
    /// memory points 58 and 59 are 0.
    /// </summary>
    private void BuildChartSeries()
    {
        var maxCount = Math.Max(_cpuHistory.Count, Math.Max(_memoryHistory.Count, _diskHistory.Count));

        // With no samples at all, both the series list and the labels are cleared, which makes the
        // markup show its no-data alert.
        if (maxCount == 0)
        {
            _historySeries = new List<ChartSeries>();
            _chartLabels = Array.Empty<string>();
            return;
        }

        var cpuData = new double[maxCount];
        var memoryData = new double[maxCount];
        var diskData = new double[maxCount];

        for (var i = 0; i < _cpuHistory.Count; i++)
        {
            cpuData[i] = _cpuHistory[i].Value;
        }

        for (var i = 0; i < _memoryHistory.Count; i++)
        {
            memoryData[i] = _memoryHistory[i].Value;
        }

        for (var i = 0; i < _diskHistory.Count; i++)
        {
            diskData[i] = _diskHistory[i].Value;
        }

        _historySeries = new List<ChartSeries>
        {
            new() { Name = Loc["CpuUsageLabel"], Data = cpuData },
            new() { Name = Loc["MemoryUsageLabel"], Data = memoryData },
            new() { Name = Loc["DiskSpaceLabel"], Data = diskData }
        };

        // Build labels — only show a subset to avoid label crowding
        var labelStep = Math.Max(1, maxCount / 8);
        // With labelStep = max(1, maxCount / 8), 60 points give a step of 7. Labels fall at
        // indexes 0, 7, …, 56 and at the last index, 59. Every other slot gets an empty string, so
        // the label array is as long as the data.
        var newLabels = new List<string>(maxCount);

        for (var i = 0; i < maxCount; i++)
        {
            if (i % labelStep == 0 || i == maxCount - 1)
            {
                // Each label takes its time from the first series long enough to have index i. It
                // is converted to the server's local time and shows hours and minutes with no
                // date.
                var timestamp = i < _cpuHistory.Count ? _cpuHistory[i].Timestamp :
                               i < _memoryHistory.Count ? _memoryHistory[i].Timestamp :
                               i < _diskHistory.Count ? _diskHistory[i].Timestamp :
                               DateTime.UtcNow;
                newLabels.Add(timestamp.ToLocalTime().ToString("HH:mm"));
            }
            else
            {
                newLabels.Add(string.Empty);
            }
        }

        _chartLabels = newLabels.ToArray();
    }

    // Stop the 30s timer and unsubscribe from the sampler so no callbacks
    // keep firing after the operator navigates away.
    public void Dispose()
    {
        // The timer is stopped before it is disposed. A tick already running can still finish, and
        // its repaint is absorbed by SafeInvokeAsync.
        _disposed = true;
        _appHealthTimer?.Stop();
        _appHealthTimer?.Dispose();
        MetricsSampler.OnSampled -= OnSamplerSampled;
    }

        // ============================================================
        // Operational Health — per-app diagnostic summary
        // ============================================================
        // Surfaces the per-app diagnostic verdict on the dashboard so the
        // operator sees "which apps are unhealthy and why" without
        // opening each app. Reuses the same IAppDiagnosticService that
        // powers the per-app Diagnose button.

    private async Task RefreshAppHealthAsync()
    {
        // Repaints at once so the button spinner appears. When called from the timer thread there
        // is no automatic render after the handler.
        _appHealthLoading = true;
        await SafeInvokeAsync();
        try
        {
            // Diagnoses every app concurrently, one task per app. A throw from ListAsync itself
            // skips straight to finally, which clears the spinner and repaints.
            var apps = await InstalledApps.ListAsync();
            var tasks = apps.Select(async a =>
            {
                // Joins Subdomain and BaseDomain with a dot. The same string is used for the
                // diagnostic call and for the row.
                var domain = $"{a.Subdomain}.{a.BaseDomain}";
                try
                {
                    var report = await Diagnostic.DiagnoseAsync(
                        a.AppId, domain,
                        a.HostPort > 0 ? a.HostPort : a.InternalPort,
                        null, a.Subdomain, a.InstanceId);

                    // A single critical check makes the row Critical. Otherwise any warning check
                    // makes it Warning, and only a report with neither is OK.
                    var severity = report.HasCritical
                        ? DiagnosticSeverity.Critical
                        : report.Checks.Any(c => c.Severity == DiagnosticSeverity.Warning)
                            ? DiagnosticSeverity.Warning
                            : DiagnosticSeverity.Ok;

                    string summary;
                    if (severity == DiagnosticSeverity.Ok)
                    {
                        summary = "";
                    }
                    else
                    {
                        var firstIssue = report.FirstCritical
                                         ?? report.Checks.FirstOrDefault(c => c.Severity == DiagnosticSeverity.Warning);
                        var issueCount = report.Checks.Count(c =>
                            c.Severity == DiagnosticSeverity.Critical || c.Severity == DiagnosticSeverity.Warning);
                        // With 1 critical and 2 warnings, this gives "<critical title> (+2 more)".
                        // A lone issue reads "(+0 more)". The count-only text is used only when no
                        // critical or warning check is found.
                        summary = firstIssue is not null
                            ? $"{firstIssue.Title} (+{issueCount - 1} more)"
                            : $"{issueCount} issue(s)";
                    }

                    return new AppHealthRow(
                        a.AppId, a.InstanceId, a.Name, domain,
                        a.HostPort > 0 ? a.HostPort : a.InternalPort,
                        a.Subdomain, severity, summary);
                }
                catch (Exception ex)
                {
                    // A diagnostic that throws becomes a Critical row, so it sorts to the top
                    // instead of disappearing from the table.
                    Logger.LogWarning(ex,
                        "[Dashboard.RefreshAppHealth] diagnostic for {AppId} threw",
                        a.AppId);
                    return new AppHealthRow(
                        a.AppId, a.InstanceId, a.Name, domain,
                        a.HostPort > 0 ? a.HostPort : a.InternalPort,
                        a.Subdomain, DiagnosticSeverity.Critical, "Diagnostic run failed");
                }
            });

            var rows = await Task.WhenAll(tasks);
            // Orders Critical rows first, then Warning, then OK and any other value. Ties are
            // broken by app name, ignoring case.
            _appHealth = rows
                .OrderBy(r => r.Severity switch { DiagnosticSeverity.Critical => 0, DiagnosticSeverity.Warning => 1, _ => 2 })
                .ThenBy(r => r.AppName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var critical = _appHealth.Count(r => r.Severity == DiagnosticSeverity.Critical);
            var warning = _appHealth.Count(r => r.Severity == DiagnosticSeverity.Warning);
            var healthy = _appHealth.Count(r => r.Severity == DiagnosticSeverity.Ok);
            // With 1 critical, 2 warnings and 5 OK, this gives "1 critical · 2 warning · 5 OK".
            // With no critical rows the first part is dropped, and an empty app list gives "0 OK".
            _appHealthSummary = critical > 0
                ? $"{critical} critical · {warning} warning · {healthy} OK"
                : warning > 0
                    ? $"{warning} warning · {healthy} OK"
                    : $"{healthy} OK";
        }
        finally
        {
            _appHealthLoading = false;
            await SafeInvokeAsync();
        }
    }

    /// <summary>
    /// Background timer callbacks run on a thread-pool thread that does NOT
    /// hold the Blazor renderer's synchronization context. Plain
    /// StateHasChanged() throws InvalidOperationException — and the async void
    /// timer lambda (await RefreshAppHealthAsync()) would only log it, so the
    /// refresh would end without a repaint. InvokeAsync marshals the state-change + paint
    /// back onto the renderer's thread; the inner try/catch covers the rare
    /// case of the circuit/component being torn down mid-flight (e.g. the user
    /// navigated away while a refresh was in flight).
    /// </summary>
    private async Task SafeInvokeAsync()
    {
        try
        {
            await InvokeAsync(StateHasChanged);
        }
        catch (ObjectDisposedException)
        {
            // Component/circuit disposed — safe to ignore, nothing left to repaint.
        }
        catch (InvalidOperationException)
        {
            // Circuit no longer connected — safe to ignore.
        }
    }

    private async Task OpenAppDiagnosticAsync(AppHealthRow row)
    {
        // Hands the dialog the same identifiers and resolved port the row was diagnosed with, so
        // it re-runs the same check.
        var parameters = new DialogParameters
        {
            ["AppId"] = row.AppId,
            ["InstanceId"] = row.InstanceId,
            ["Domain"] = row.Domain,
            ["Port"] = row.Port,
            ["Subdomain"] = row.Subdomain
        };
        // Does not wait for the dialog's result, so closing the dialog does not refresh the table.
        await DialogService.ShowAsync<AppDiagnosticDialog>($"Diagnose: {row.AppName}", parameters);
    }

    /// <summary>
    /// Any severity other than the three listed maps to Default, "Unknown" and the Help icon in
    /// these three helpers.
    /// </summary>
    private static Color GetAppHealthColor(DiagnosticSeverity s) => s switch
    {
        DiagnosticSeverity.Critical => Color.Error,
        DiagnosticSeverity.Warning => Color.Warning,
        DiagnosticSeverity.Ok => Color.Success,
        _ => Color.Default
    };

    private static string GetAppHealthLabel(DiagnosticSeverity s) => s switch
    {
        DiagnosticSeverity.Critical => "Critical",
        DiagnosticSeverity.Warning => "Warning",
        DiagnosticSeverity.Ok => "OK",
        _ => "Unknown"
    };

    private static string GetAppHealthIcon(DiagnosticSeverity s) => s switch
    {
        DiagnosticSeverity.Critical => Icons.Material.Filled.Error,
        DiagnosticSeverity.Warning => Icons.Material.Filled.Warning,
        DiagnosticSeverity.Ok => Icons.Material.Filled.CheckCircle,
        _ => Icons.Material.Filled.Help
    };

    /// <summary>
    /// Recomputed from _appHealth on each render, with the same precedence as the summary text: any
    /// Critical row, then any Warning row. An empty list gives Success.
    /// </summary>
    private Color GetAppHealthSummaryColor()
    {
        var critical = _appHealth.Count(r => r.Severity == DiagnosticSeverity.Critical);
        if (critical > 0) return Color.Error;
        var warning = _appHealth.Count(r => r.Severity == DiagnosticSeverity.Warning);
        if (warning > 0) return Color.Warning;
        return Color.Success;
    }
}
