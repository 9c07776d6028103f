/*
 * Renders an admin page that lists background workers from a status registry and lets an operator
 * pause or resume those marked controllable. On initialization the page takes one snapshot, then a
 * one-second periodic loop keeps replacing the shared _items list and re-rendering, until Dispose
 * cancels the token the loop waits on. The render tree is built by hand: BuildRenderTree chooses
 * between an empty state and a table whose rows come from _items. A pause or resume click goes
 * through an optional confirmation dialog, the registry call, an audit entry and an immediate
 * refresh, in that order.
 */
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Infrastructure.BackgroundServices;
using MelneVex.Platform.Services.Services;
using BradeTro.Web.Components.Dialogs;
using BradeTro.Web.Services.Portal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace BradeTro.Web.Components.Pages.Diagnostics;

/// <summary>
/// Background-service health and control. Lists every registered
/// BackgroundService with last run / exception info, polled live so the
/// loop heartbeats visibly tick. Pause/Resume pins a worker down so a
/// wedged upstream can't keep burning ticks.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/system/workers")]
public class Workers : ComponentBase, IDisposable
{
    [Inject] private ILogger<Workers> Logger { get; set; } = default!;
    [Inject] private ILocalizationService Loc { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private UserErrorHandler ErrorHandler { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private IAuditLogService AuditLogService { get; set; } = default!;
    [Inject] private IWorkerStatusRegistry WorkerStatus { get; set; } = default!;

    /// <summary>
    /// The whole list is replaced on every refresh rather than changed in place, so one render
    /// always walks a single snapshot. It starts empty, which shows the empty state until the first
    /// snapshot arrives.
    /// </summary>
    private List<WorkerStatus> _items = new();
    /// <summary>
    /// Created only after the first refresh in OnInitializedAsync, so it is still null if the
    /// component is disposed before then; Dispose allows for that with null-conditional calls.
    /// </summary>
    private CancellationTokenSource? _refreshCts;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The browser title joins the localized page title with a fixed suffix.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, Loc["WorkersPageTitle"]);
            title.AddContent(3, " - MelneVex");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(4);
        builder.AddComponentParameter(5, "Spacing", 0);
        builder.AddComponentParameter(6, "Class", "mb-4");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudText>(8);
            header.AddComponentParameter(9, "Typo", Typo.overline);
            header.AddComponentParameter(10, "Color", MudBlazor.Color.Default);
            header.AddAttribute(11, "ChildContent", (RenderFragment)(t => t.AddContent(12, Loc["NavGroupMonitoring"])));
            header.CloseComponent();

            header.OpenComponent<MudText>(13);
            header.AddComponentParameter(14, "Typo", Typo.h4);
            header.AddAttribute(15, "ChildContent", (RenderFragment)(t => t.AddContent(16, Loc["WorkersPageTitle"])));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudPaper>(17);
        builder.AddComponentParameter(18, "Outlined", true);
        builder.AddComponentParameter(19, "Class", "pa-3");
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(paper =>
        {
            // This check covers both the case of no registered workers and a snapshot that yielded
            // nothing, because RefreshAsync turns a null result into an empty list.
            if (_items.Count == 0)
            {
                BuildEmptyState(paper);
            }
            else
            {
                paper.OpenComponent<MudSimpleTable>(21);
                paper.AddComponentParameter(22, "Hover", true);
                paper.AddComponentParameter(23, "Dense", true);
                paper.AddComponentParameter(24, "Elevation", 0);
                paper.AddComponentParameter(25, "Breakpoint", "Breakpoint.Sm");
                // BuildTable is passed as the table's child content, so it runs again each time
                // the paper re-renders, which happens on every refresh tick.
                paper.AddAttribute(26, "ChildContent", (RenderFragment)BuildTable);
                paper.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private void BuildEmptyState(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(2, "Class", "py-8");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudIcon>(4);
            stack.AddComponentParameter(5, "Icon", Icons.Material.Filled.SettingsApplications);
            stack.AddComponentParameter(6, "Size", Size.Large);
            stack.AddComponentParameter(7, "Color", MudBlazor.Color.Default);
            stack.CloseComponent();

            stack.OpenComponent<MudText>(8);
            stack.AddComponentParameter(9, "Typo", Typo.body1);
            stack.AddComponentParameter(10, "Color", MudBlazor.Color.Default);
            stack.AddComponentParameter(11, "Class", "mt-2");
            stack.AddAttribute(12, "ChildContent", (RenderFragment)(t => t.AddContent(13, Loc["WorkersEmpty"])));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Every row reuses the same fixed sequence numbers 14 to 66, because they mark positions in
    /// this source rather than rows. With no key set, Blazor matches rows to the previous render by
    /// their order.
    /// </summary>
    private void BuildTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "thead");
        builder.OpenElement(1, "tr");
        builder.OpenElement(2, "th");
        builder.AddContent(3, Loc["WorkersColName"]);
        builder.CloseElement();
        builder.OpenElement(4, "th");
        builder.AddContent(5, Loc["WorkersColState"]);
        builder.CloseElement();
        builder.OpenElement(6, "th");
        builder.AddContent(7, Loc["WorkersColLastRun"]);
        builder.CloseElement();
        builder.OpenElement(8, "th");
        builder.AddContent(9, Loc["WorkersColRuns"]);
        builder.CloseElement();
        builder.OpenElement(10, "th");
        builder.AddContent(11, Loc["WorkersColErrors"]);
        builder.CloseElement();
        // The last header cell has no text and a fixed width, which reserves room for the pause or
        // resume button.
        builder.AddMarkupContent(12, "<th Style=\"width:130px\"></th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "tbody");
        foreach (var w in _items)
        {
            builder.OpenElement(14, "tr");

            builder.OpenElement(15, "td");
            builder.OpenComponent<MudText>(16);
            builder.AddComponentParameter(17, "Typo", Typo.body2);
            builder.AddComponentParameter(18, "Style", "font-weight:600");
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(t => t.AddContent(20, w.Name)));
            builder.CloseComponent();
            // The detail caption appears only when the worker supplied a non-empty detail.
            if (!string.IsNullOrEmpty(w.Detail))
            {
                builder.OpenComponent<MudText>(21);
                builder.AddComponentParameter(22, "Typo", Typo.caption);
                builder.AddComponentParameter(23, "Color", MudBlazor.Color.Default);
                builder.AddAttribute(24, "ChildContent", (RenderFragment)(t => t.AddContent(25, w.Detail)));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.OpenElement(26, "td");
            builder.OpenComponent<MudChip<string>>(27);
            builder.AddComponentParameter(28, "Size", (Size?)Size.Small);
            builder.AddComponentParameter(29, "Variant", (Variant?)Variant.Outlined);
            // StateColor picks the chip color, and the chip text is the state value itself.
            builder.AddComponentParameter(30, "Color", (MudBlazor.Color?)StateColor(w.State));
            builder.AddAttribute(31, "ChildContent", (RenderFragment)(t => t.AddContent(32, w.State)));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(33, "td");
            builder.OpenComponent<MudText>(34);
            builder.AddComponentParameter(35, "Typo", Typo.body2);
            // The main line is the relative age of the last report via TimeAgo, or a dash when
            // there is none. The caption below shows the last run as an absolute local time, so
            // the two can differ.
            builder.AddAttribute(36, "ChildContent", (RenderFragment)(t =>
                t.AddContent(37, w.LastReportAtUtc.HasValue ? TimeAgo(w.LastReportAtUtc.Value) : "—")));
            builder.CloseComponent();
            if (w.LastRunAtUtc.HasValue)
            {
                builder.OpenComponent<MudText>(38);
                builder.AddComponentParameter(39, "Typo", Typo.caption);
                builder.AddComponentParameter(40, "Color", MudBlazor.Color.Default);
                builder.AddAttribute(41, "ChildContent", (RenderFragment)(t =>
                    t.AddContent(42, w.LastRunAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm"))));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.OpenElement(43, "td");
            builder.OpenComponent<MudText>(44);
            builder.AddComponentParameter(45, "Typo", Typo.body2);
            builder.AddAttribute(46, "ChildContent", (RenderFragment)(t => t.AddContent(47, w.RunCount)));
            builder.CloseComponent();
            builder.CloseElement();

            // The tooltip text is the last error followed by its local time in parentheses. When
            // LastErrorAtUtc is null, the interpolation leaves the parentheses empty. With no
            // error the tooltip is disabled, so hovering over the count shows nothing.
            var errorText = w.LastError != ""
                ? $"{w.LastError} ({w.LastErrorAtUtc?.ToLocalTime():yyyy-MM-dd HH:mm})"
                : "";
            builder.OpenElement(48, "td");
            builder.OpenComponent<MudTooltip>(49);
            builder.AddComponentParameter(50, "Text", errorText);
            builder.AddComponentParameter(51, "Disabled", w.LastError == "");
            builder.AddAttribute(52, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<MudText>(53);
                tip.AddComponentParameter(54, "Typo", Typo.body2);
                tip.AddComponentParameter(55, "Style", "cursor:default");
                tip.AddAttribute(56, "ChildContent", (RenderFragment)(t => t.AddContent(57, w.ErrorCount)));
                tip.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(58, "td");
            // Workers that are not controllable still get an empty cell, so every row keeps the
            // same column count.
            if (w.IsControllable)
            {
                // isPaused is captured per row, and the click handler passes its opposite. A
                // paused row calls SetPausedAsync with false to resume, and any other state calls
                // it with true to pause. The button color, icon and label follow the same flag.
                var isPaused = w.State == WorkerState.Paused;
                builder.OpenComponent<MudButton>(59);
                builder.AddComponentParameter(60, "Variant", Variant.Text);
                builder.AddComponentParameter(61, "Size", Size.Small);
                builder.AddComponentParameter(62, "Color", isPaused ? MudBlazor.Color.Primary : MudBlazor.Color.Warning);
                builder.AddComponentParameter(63, "StartIcon", isPaused ? Icons.Material.Filled.PlayArrow : Icons.Material.Filled.Pause);
                builder.AddComponentParameter(64, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPausedAsync(w, !isPaused)));
                builder.AddAttribute(65, "ChildContent", (RenderFragment)(t =>
                    t.AddContent(66, isPaused ? Loc["WorkersActionResume"] : Loc["WorkersActionPause"])));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The first snapshot is awaited before the loop starts, so the first render after
    /// initialization has data. The loop is started without being awaited, so initialization
    /// finishes and the page renders while the loop runs.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await RefreshAsync();
        _refreshCts = new CancellationTokenSource();
        _ = RefreshLoopAsync(_refreshCts.Token);
    }

    /// <summary>
    /// Ticks once per second until ct is canceled. WaitForNextTickAsync then throws
    /// OperationCanceledException, which is caught here, so the loop ends quietly on Dispose. The
    /// using declaration disposes the timer on exit.
    /// </summary>
    private async Task RefreshLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
                await RefreshAsync();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The snapshot call is wrapped in ErrorHandler.RunAsync along with the page title and an
    /// operation label. A null result becomes an empty list. StateHasChanged then re-renders, which
    /// matters because timer-driven calls are not started by a UI event.
    /// </summary>
    private async Task RefreshAsync()
    {
        var snap = await ErrorHandler.RunAsync(() => Task.FromResult(WorkerStatus.Snapshot()), Loc["WorkersPageTitle"], "Workers.RefreshAsync");
        _items = snap?.ToList() ?? new();
        StateHasChanged();
    }

    /// <summary>
    /// Pausing needs confirmation but resuming does not. The steps run in this order: confirm,
    /// resolve the actor, change the registry, write the audit entry, then refresh.
    /// </summary>
    private async Task SetPausedAsync(WorkerStatus worker, bool paused)
    {
        if (paused)
        {
            var confirmed = await ShowConfirmAsync(
                Loc["WorkersActionPause"],
                Loc["WorkersConfirmPause"],
                Loc["WorkersActionPause"]);
            if (!confirmed) return;
        }

        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        // The actor is the signed-in user's name, or an empty string when the identity carries
        // none.
        var actor = authState.User.Identity?.Name ?? "";

        var ok = await ErrorHandler.RunAsync(
            () => Task.FromResult(WorkerStatus.SetPaused(worker.Name, paused, actor)),
            Loc["WorkersPageTitle"],
            "Workers.SetPausedAsync");
        // Returns when RunAsync yields false, so no audit entry or refresh follows a change that
        // did not succeed.
        if (!ok) return;

        // A failed audit write is only logged as a warning. The pause or resume already applied in
        // the registry stays in place.
        try
        {
            await AuditLogService.LogAsync(
                paused ? "worker.pause" : "worker.resume",
                "worker",
                worker.Name);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to write worker audit entry");
        }

        // Refreshing here updates the button and the state at once, instead of waiting for the
        // next tick.
        await RefreshAsync();
    }

    /// <summary>
    /// Returns true only when the dialog closed without being canceled and returned boolean true as
    /// its data. Closing with the close button counts as a cancel. Backdrop clicks are turned off,
    /// so a stray click outside the dialog cannot dismiss it.
    /// </summary>
    private async Task<bool> ShowConfirmAsync(string title, string message, string confirmText)
    {
        var parameters = new DialogParameters
        {
            ["Message"] = message,
            ["ConfirmText"] = confirmText
        };
        var options = new DialogOptions
        {
            CloseButton = true,
            BackdropClick = false,
            MaxWidth = MaxWidth.Small,
            FullWidth = true
        };
        var dialog = await DialogService.ShowAsync<ConfirmDialog>(title, parameters, options);
        var result = await dialog.Result;
        return result is { Canceled: false, Data: true };
    }

    /// <summary>
    /// Running, Degraded and Stopped get their own colors, while Paused and any other state fall
    /// through to the default color.
    /// </summary>
    private static MudBlazor.Color StateColor(WorkerState state) => state switch
    {
        WorkerState.Running => MudBlazor.Color.Success,
        WorkerState.Degraded => MudBlazor.Color.Warning,
        WorkerState.Stopped => MudBlazor.Color.Error,
        _ => MudBlazor.Color.Default
    };

    /// <summary>
    /// For example, a report 90 seconds old fails the seconds check (90 is not below 60) and has
    /// TotalMinutes of 1.5, which shows as "1m"; 25 hours shows as "1d". Values are truncated
    /// toward zero. A timestamp in the future gives a negative delta and is clamped to "0s". The
    /// input is treated as UTC because it is subtracted from DateTime.UtcNow.
    /// </summary>
    private static string TimeAgo(DateTime utc)
    {
        var delta = DateTime.UtcNow - utc;
        if (delta.TotalSeconds < 60) return $"{Math.Max(0, (int)delta.TotalSeconds)}s";
        if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes}m";
        if (delta.TotalHours < 24) return $"{(int)delta.TotalHours}h";
        return $"{(int)delta.TotalDays}d";
    }

    /// <summary>
    /// Cancelling ends the refresh loop at its next wait. Both calls tolerate a null source when
    /// initialization never reached the point of starting the loop.
    /// </summary>
    public void Dispose()
    {
        _refreshCts?.Cancel();
        _refreshCts?.Dispose();
    }
}
