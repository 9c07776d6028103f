/*
 * Runs a background loop that polls each pending licence request task with the vendor, each on its
 * own backoff timer, and raises operator alerts once a task leaves Pending. Each pass opens a
 * fresh DI scope and lists the pending tasks through LicenseRequestTaskService. It then loads a
 * tracked copy of each task that is due and lets PollOnceAsync advance it. Per-request delays and
 * next-due times live in two in-memory dictionaries that only this loop touches, so they reset on
 * restart and are cleared whenever no task is pending. The sleep between passes comes from the
 * earliest next-due time.
 */
using MelneVex.Platform.Domain.Entities;

namespace BradeTro.Web.Services.Licensing;

/// <summary>
/// Background loop per design 067 BP-2.
/// </summary>
public sealed class LicenseRequestTaskPoller : BackgroundService
{
    /// <summary>
    /// Backoff bounds in seconds: a poll that changed the vendor status resets the delay to 1 s,
    /// each unchanged poll doubles it up to the 60 s ceiling, and the same ceiling caps the sleep
    /// between passes.
    /// </summary>
    private const int InitialDelaySeconds = 1;
    private const int MaxDelaySeconds = 60;
    /// <summary>
    /// Sleep used when no request has a scheduled next poll, for example when no task was pending
    /// on the last pass.
    /// </summary>
    private static readonly TimeSpan DefaultIdleInterval = TimeSpan.FromSeconds(5);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<LicenseRequestTaskPoller> _logger;
    /// <summary>
    /// Current backoff per request id, which NextBackoff doubles.
    /// </summary>
    private readonly Dictionary<string, TimeSpan> _delayByRequest = new();
    /// <summary>
    /// Earliest UTC time each request id may be polled again; an id missing here counts as due at
    /// once.
    /// </summary>
    private readonly Dictionary<string, DateTime> _nextPollByRequest = new();
    /// <summary>
    /// Task ids already alerted on, so a task that leaves Pending raises at most one alert for the
    /// life of the process.
    /// </summary>
    private readonly HashSet<int> _notifiedTaskIds = new();

    public LicenseRequestTaskPoller(IServiceScopeFactory scopeFactory, ILogger<LicenseRequestTaskPoller> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("[LicenseRequestTaskPoller] Started.");

        try
        {
            // Fixed 15 s head start before the first pass; cancellation during it ends the service
            // without polling.
            await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Any failure of a pass other than cancellation is logged, and the loop carries on
                // to the wait below, so the next pass retries.
                await PollDueTasksAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[LicenseRequestTaskPoller] Poll pass failed; will retry.");
            }

            try
            {
                var waitFor = NextPollWait();
                await Task.Delay(waitFor, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task PollDueTasksAsync(CancellationToken ct)
    {
        // A new scope per pass gives each pass its own LicenseRequestTaskService from that scope.
        using var scope = _scopeFactory.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<LicenseRequestTaskService>();
        // The alert service is optional: GetService yields null when it is not registered, and
        // Notify then skips the tray alerts.
        var notifications = scope.ServiceProvider.GetService<OpsAlerts.OpsAlertService>();

        var pending = await service.ListAsync(includeTerminal: false, ct);
        if (pending.Count == 0)
        {
            // With nothing pending, any leftover timers belong to finished tasks, so both maps are
            // emptied and the next wait falls back to the idle interval.
            _delayByRequest.Clear();
            _nextPollByRequest.Clear();
            return;
        }

        // Captured once for the due checks; the next due time below uses a fresh clock reading
        // taken after the poll.
        var now = DateTime.UtcNow;
        foreach (var task in pending)
        {
            if (!IsDue(task.RequestId, now))
                continue;

            // ListAsync returns untracked rows, so a tracked copy is loaded before PollOnceAsync
            // changes and saves it; a row gone in the meantime yields null and is skipped.
            var tracked = await service.FindTrackedByRequestIdAsync(task.RequestId, ct);
            if (tracked is null)
                continue;

            var wasPending = tracked.Status == LicenseRequestTaskStatus.Pending;
            // changed is true when the vendor status text moved since the previous poll, or after
            // a provisional activation.
            var changed = await service.PollOnceAsync(tracked, ct);

            // Any status other than Pending after the poll counts as finished, including the
            // Cancelled status PollOnceAsync sets after activating a provisional licence, which
            // therefore raises the stopped alert.
            if (wasPending && tracked.Status != LicenseRequestTaskStatus.Pending && !_notifiedTaskIds.Contains(tracked.Id))
            {
                _notifiedTaskIds.Add(tracked.Id);
                Notify(notifications, tracked);
            }

            if (tracked.Status == LicenseRequestTaskStatus.Pending)
            {
                // Example: a run of unchanged polls gives delays of 2, 4, 8, 16, 32 and then 60 s
                // (64 is capped), while a changed poll drops back to 1 s.
                var next = changed ? TimeSpan.FromSeconds(InitialDelaySeconds) : NextBackoff(task.RequestId);
                _delayByRequest[task.RequestId] = next;
                _nextPollByRequest[task.RequestId] = DateTime.UtcNow + next;
            }
            else
            {
                // Finished tasks drop their timers so they no longer shorten the wait in
                // NextPollWait.
                _delayByRequest.Remove(task.RequestId);
                _nextPollByRequest.Remove(task.RequestId);
            }
        }
    }

    /// <summary>
    /// Surface a finished license request in the admin's notification tray and as a
    /// NATS platform event. Best-effort: a notification failure must never fail the
    /// poll loop.
    /// </summary>
    private void Notify(OpsAlerts.OpsAlertService? notifications, LicenseRequestTask task)
    {
        // Everything here is wrapped, so an alert or publish error is only logged as a warning and
        // never reaches the poll pass.
        try
        {
            if (notifications is not null)
            {
                // Any other status adds no tray alert.
                switch (task.Status)
                {
                    case LicenseRequestTaskStatus.Completed:
                        notifications.AddAppAlert(
                            "License approved",
                            $"License request \"{task.DisplayName}\" was approved and activated on this server.",
                            OpsAlerts.OpsAlertSeverity.Success);
                        break;
                    case LicenseRequestTaskStatus.Failed:
                        notifications.AddAppAlert(
                            "License request failed",
                            $"License request \"{task.DisplayName}\" failed: {task.ErrorMessage ?? "unknown reason"}",
                            OpsAlerts.OpsAlertSeverity.Error);
                        break;
                    case LicenseRequestTaskStatus.Cancelled:
                        notifications.AddSystemAlert(
                            "License request stopped",
                            $"License request \"{task.DisplayName}\" was stopped.",
                            OpsAlerts.OpsAlertSeverity.Info);
                        break;
                }
            }

            // Fire-and-forget NATS CloudEvent for tenant backends + dashboards.
            var nats = _scopeFactory.CreateScope().ServiceProvider
                .GetService<OpsAlerts.PlatformEventsNatsPublisher>();
            // The publisher comes from a separate scope; when it is not registered, only the tray
            // alerts above are raised.
            if (nats is not null)
            {
                // Unlike the tray switch, every status other than Completed and Failed maps to the
                // Info "stopped" event.
                var (severity, title, message) = task.Status switch
                {
                    LicenseRequestTaskStatus.Completed =>
                        ("Success", "License approved", $"License request \"{task.DisplayName}\" was approved and activated."),
                    LicenseRequestTaskStatus.Failed =>
                        ("Error", "License request failed", $"License request \"{task.DisplayName}\" failed: {task.ErrorMessage ?? "unknown reason"}"),
                    _ =>
                        ("Info", "License request stopped", $"License request \"{task.DisplayName}\" was stopped."),
                };
                // The returned task is discarded, so the loop does not wait for the publish, and
                // only exceptions thrown before it returns reach the catch below.
                _ = nats.PublishAsync(new OpsAlerts.PlatformEvent
                {
                    Source = "apphubcc",
                    Category = "license",
                    Severity = severity,
                    Title = title,
                    Message = message,
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[LicenseRequestTaskPoller] Failed to push notification for task #{Id}", task.Id);
        }
    }

    private bool IsDue(string requestId, DateTime now)
    {
        // No scheduled time means the request has not been polled since it appeared or since the
        // maps were cleared, so it is due.
        if (!_nextPollByRequest.TryGetValue(requestId, out var due))
            return true;
        return now >= due;
    }

    private TimeSpan NextBackoff(string requestId)
    {
        // A request with no stored delay starts from 1 s, so its first unchanged poll waits 2 s.
        var current = _delayByRequest.TryGetValue(requestId, out var d) ? d : TimeSpan.FromSeconds(InitialDelaySeconds);
        return TimeSpan.FromSeconds(Math.Min(current.TotalSeconds * 2, MaxDelaySeconds));
    }

    private TimeSpan NextPollWait()
    {
        if (_nextPollByRequest.Count == 0)
            return DefaultIdleInterval;

        // Only the soonest due time matters, since each pass polls every request that is due by
        // then.
        var earliest = _nextPollByRequest.Values.Min();
        var wait = earliest - DateTime.UtcNow;
        // An overdue request gets a short 250 ms pause instead of a zero delay before the next
        // pass.
        if (wait <= TimeSpan.Zero)
            return TimeSpan.FromMilliseconds(250);
        if (wait > TimeSpan.FromSeconds(MaxDelaySeconds))
            return TimeSpan.FromSeconds(MaxDelaySeconds);
        return wait;
    }
}
