/*
 * Hosts the backup scheduler as a background service. On start it fails runs left 'running' for
 * over six hours, then ticks every minute. On each tick, for every enabled job whose HH:mm matches
 * the current local minute, it records today in _firedOn and starts the run without waiting for
 * it. RunNowAsync reuses the same error-logging wrapper for manual runs but awaits it.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Services.AppBackup;

/// <summary>
/// Scheduler: wakes once a minute, finds enabled jobs whose time-of-day has come,
/// and runs them. The in-memory "already fired today" map guards against
/// double-runs when the tick lands twice in the same minute.
/// </summary>
public sealed class AppBackupSchedulerWorker : BackgroundService
{
    private readonly IAppBackupJobStore _jobs;
    private readonly IAppBackupRunStore _runs;
    private readonly AppBackupRunner _runner;
    private readonly ILogger<AppBackupSchedulerWorker> _logger;
    /// <summary>
    /// Maps each job id to the local date it last fired. It lives in memory only, so it is empty
    /// after a restart.
    /// </summary>
    private readonly Dictionary<Guid, DateOnly> _firedOn = new();

    public AppBackupSchedulerWorker(IAppBackupJobStore jobs, IAppBackupRunStore runs,
        AppBackupRunner runner, ILogger<AppBackupSchedulerWorker> logger)
    {
        _jobs = jobs; _runs = runs; _runner = runner; _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // A failure here is logged and swallowed so the tick loop below still starts.
            var reaped = await _runs.MarkStaleRunsFailedAsync(TimeSpan.FromHours(6));
            if (reaped > 0) _logger.LogWarning("Marked {Count} stale backup runs as failed", reaped);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "App Backups: startup stale-run reap failed — scheduler will keep running");
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes first and waits until the next clock minute begins, so no job can
                // fire in the minute the service starts.
                // Cancellation during the wait surfaces as OperationCanceledException and ends the
                // loop.
                var untilNextMinute = TimeSpan.FromTicks(TimeSpan.TicksPerMinute - DateTime.Now.Ticks % TimeSpan.TicksPerMinute);
                await Task.Delay(untilNextMinute, stoppingToken);
                var today = DateOnly.FromDateTime(DateTime.Now);
                foreach (var job in await _jobs.ListEnabledAsync())
                {
                    stoppingToken.ThrowIfCancellationRequested();
                    if (!AppBackupSchedule.IsDue(job.ScheduleTimeLocal, DateTime.Now)) continue;
                    // A second tick within the same due minute finds today's date already recorded
                    // and skips the job.
                    if (_firedOn.TryGetValue(job.Id, out var last) && last == today) continue;
                    _firedOn[job.Id] = today;
                    // The task is discarded so one long backup does not hold up other jobs or the
                    // next tick. RunSafeAsync catches every exception, so the discarded task never
                    // faults.
                    _ = RunSafeAsync(job, "scheduled", stoppingToken);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _logger.LogError(ex, "Backup scheduler tick failed"); }
        }
    }

    /// <summary>Kick off a run outside the schedule (Run Now).</summary>
    public async Task RunNowAsync(Guid jobId, CancellationToken ct)
    {
        // An unknown id throws here, before RunSafeAsync, so the caller gets the ArgumentException
        // instead of a log entry.
        var job = await _jobs.GetAsync(jobId) ?? throw new ArgumentException($"Job {jobId} not found");
        await RunSafeAsync(job, "manual", ct);
    }

    private async Task RunSafeAsync(AppBackupJob job, string trigger, CancellationToken ct)
    {
        try
        {
            _logger.LogInformation("Starting {Trigger} backup for {Instance}", trigger, job.InstanceId);
            await _runner.RunJobAsync(job, trigger, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Trigger} backup for {Instance} failed", trigger, job.InstanceId);
        }
    }
}
