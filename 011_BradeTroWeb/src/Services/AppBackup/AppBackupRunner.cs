/*
 * Runs one backup job end to end and records the outcome. RunJobAsync claims the app's instance id
 * in an in-process set and starts a run row. It then runs the pre-hook, collect and ship through
 * StepAsync, which times each step and appends it to a shared step list; missing-target warnings
 * and per-target ship results go straight onto that list. On success the list is saved with
 * MarkSuccessAsync. On any exception it is saved with MarkFailedAsync, a throttled alert goes out
 * and the exception is rethrown. In every case the post-hook runs, staging is deleted and the
 * claim is released.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Platform.Services.Services;

namespace BradeTro.Web.Services.AppBackup;

/// <summary>
/// Orchestrates one app backup: freeze, collect slices, ship to targets, thaw, and write a run
/// record. AppBackupJob <c>InstanceId</c> is the app's declared instance_id from its
/// AppManifest, so we stamp <c>x-app-instance-id</c> as-is on the collect call.
/// </summary>
public sealed class AppBackupRunner
{
    private readonly IAppBackupRunStore _runs;
    private readonly IAppBackupTargetStore _targets;
    private readonly IAppBackupSliceCollector _collector;
    private readonly IAppBackupHookExecutor _hooks;
    private readonly AppBackupShipper _shipper;
    private readonly IConfiguration _config;
    private readonly IOpsAlertSink? _alerts;
    private readonly ILogger<AppBackupRunner> _logger;

    /// <summary>
    /// Instance ids that have a run in progress in this runner; the byte value is unused, so the
    /// map acts as a set.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _inFlight = new();
    /// <summary>
    /// MinValue makes the first failure always alert.
    /// </summary>
    private DateTime _lastAlertUtc = DateTime.MinValue;

    public AppBackupRunner(IAppBackupRunStore runs, IAppBackupTargetStore targets,
        IAppBackupSliceCollector collector, IAppBackupHookExecutor hooks,
        AppBackupShipper shipper, IConfiguration config, ILogger<AppBackupRunner> logger,
        IOpsAlertSink? alerts = null)
    {
        _runs = runs;
        _targets = targets;
        _collector = collector;
        _hooks = hooks;
        _shipper = shipper;
        _config = config;
        _logger = logger;
        _alerts = alerts;
    }

    public async Task<AppBackupRun> RunJobAsync(AppBackupJob job, string trigger, CancellationToken ct)
    {
        // One run per app at a time — a second concurrent run would race the staging dir
        // and the snapshot ID space.
        if (!_inFlight.TryAdd(job.InstanceId, 0))
            throw new InvalidOperationException($"A backup for instance {job.InstanceId} is already running in this process");

        try
        {
            AppBackupRun? run = null;
            var steps = new List<AppBackupRunStep>();

            try
            {
                run = await _runs.StartAsync(job.Id, job.InstanceId, trigger);
                // With no MelneVex:DataPath set, staging is /data/backups/app-jobs/staging/ followed
                // by the run id as 32 hex digits without hyphens.
                var backupsRoot = Path.Combine(_config["MelneVex:DataPath"] ?? "/data", "backups", "app-jobs");
                var stagingRoot = Path.Combine(backupsRoot, "staging");
                var stagingDir = Path.Combine(stagingRoot, run.Id.ToString("N"));

                // 0) pre-backup freeze hook — runs FIRST (BEFORE staging is even created)
                //    so the app's databases are quiesced before we touch a single file.
                var (hookRan, hookOutput) = await StepAsync(steps, "pre-hook",
                    () => _hooks.RunHookAsync(job.InstanceId, pre: true, ct));
                // hookRan false only means no hook was declared. A hook that throws fails the run
                // through StepAsync and the catch below, and the finally still runs the post-hook.
                if (!hookRan)
                    _logger.LogInformation("No pre-backup hook declared for {Instance}", job.InstanceId);

                // 1) collect
                var collection = await StepAsync(steps, "collect", () => _collector.CollectAsync(job.InstanceId, stagingDir, ct));

                // 2) resolve target definitions
                var targets = new List<AppBackupTarget>();
                // Missing targets are recorded as warnings and skipped. For example, with three
                // ids and one missing, two targets ship and one warning step is added; the run
                // fails here only when none resolve.
                foreach (var id in job.TargetIds)
                {
                    var t = await _targets.GetAsync(id);
                    if (t == null) steps.Add(new AppBackupRunStep("resolve-targets", "warning", $"target {id} not found — skipped", 0));
                    else targets.Add(t);
                }
                if (targets.Count == 0)
                    throw new InvalidOperationException($"Job {job.DisplayName} has no resolvable targets — nothing to ship to.");

                // 3) ship
                var results = await StepAsync(steps, "ship",
                    () => _shipper.ShipAsync(_config, job.InstanceId, job.Id, collection.StagingDir, targets, ct));
                // Per-target entries carry 0 ms; the elapsed time for the whole ship is on the
                // "ship" step.
                foreach (var r in results)
                    steps.Add(new AppBackupRunStep("ship:" + r.TargetName, r.Status, r.Detail, 0));
                // A single failed target fails the whole run even if the others succeeded. The
                // message joins each failed target's name and detail with "; ".
                if (results.Any(r => r.Status == "failed"))
                    throw new InvalidOperationException("One or more targets failed: " +
                        string.Join("; ", results.Where(r => r.Status == "failed").Select(r => r.TargetName + ": " + r.Detail)));

                // The run keeps the snapshot folder of its first local/SMB target, which a restore
                // reads back; the staging folder is deleted below.
                var snapshotDir = results.FirstOrDefault(r => targets.Any(t => t.Id == r.TargetId && t.Type is "local" or "smb"))?.Detail;
                await _runs.MarkSuccessAsync(run.Id, snapshotDir, collection.TotalBytes, Serialize(steps));
                return run;
            }
            catch (Exception ex)
            {
                // A failure to mark the run row is only logged, so it cannot mask the original
                // error, which is rethrown.
                _logger.LogError(ex, "Backup run failed for {Instance}", job.InstanceId);
                // Sent before the run row is marked, so the alert goes out even if marking fails.
                await AlertThrottled(job, ex.Message);
                if (run != null)
                {
                    try { await _runs.MarkFailedAsync(run.Id, ex.Message, Serialize(steps)); }
                    catch (Exception markEx) { _logger.LogError(markEx, "Failed to mark the run row failed for {Instance}", job.InstanceId); }
                }
                // Rethrows with the original stack; the finally below still thaws and cleans up
                // first.
                throw;
            }
            finally
            {
                // CRITICAL: the app MUST be thawed even if collect/ship throws — never leave an
                // app frozen. Hook failure can't be "retried" here, but we surface it as an alert
                // so the operator knows to manually thaw rather than silently leaving the app frozen.
                try
                {
                    // Runs whether or not a pre-hook existed; thawed false means no post-hook is
                    // declared. Not given the run's token, so a cancelled run still thaws (the hook
                    // keeps its own time limit).
                    var (thawed, output) = await _hooks.RunHookAsync(job.InstanceId, pre: false, CancellationToken.None);
                    if (thawed) _logger.LogInformation("post-backup hook: {Output}", output);
                }
                catch (Exception thawEx)
                {
                    _logger.LogError(thawEx, "post-backup hook failed for {Instance} (data may be collected but the app may still be frozen)", job.InstanceId);
                    _alerts?.Notify("Backup thaw failed", $"Post-backup hook for {job.InstanceId} failed: {thawEx.Message} — the app may still be frozen.", OpsAlertSeverity.Error);
                }

                // Always clean up the staging dir — on success it's been shipped,
                // on failure it may be half-written. Either way, don't leak disk.
                if (run != null)
                {
                    // Rebuilds the same path as in the try, whose locals are out of scope here. It
                    // is only built when a run row exists, because the path depends on the run id.
                    var backupsRoot = Path.Combine(_config["MelneVex:DataPath"] ?? "/data", "backups", "app-jobs");
                    var stagingDir = Path.Combine(backupsRoot, "staging", run.Id.ToString("N"));
                    TryCleanupStaging(stagingDir);
                }
            }
        }
        finally
        {
            // Releases the claim even when starting the run, a hook or cleanup throws, so a later
            // run for this instance is not blocked.
            _inFlight.TryRemove(job.InstanceId, out _);
        }
    }

    /// <summary>
    /// Appends exactly one entry per call, success or failed with the exception message, and
    /// rethrows failures so the caller's catch decides the run's outcome.
    /// </summary>
    private async Task<T> StepAsync<T>(List<AppBackupRunStep> steps, string name, Func<Task<T>> step)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var result = await step();
            steps.Add(new AppBackupRunStep(name, "success", null, sw.ElapsedMilliseconds));
            return result;
        }
        catch (Exception ex)
        {
            steps.Add(new AppBackupRunStep(name, "failed", ex.Message, sw.ElapsedMilliseconds));
            throw;
        }
    }

    /// <summary>Failed runs of RunJobAsync — notify the operator via the alert sink, throttled to
    /// at most one notification per hour so a stuck job retrying on a short schedule doesn't
    /// alert-storm.</summary>
    private async Task AlertThrottled(AppBackupJob job, string message)
    {
        // One timestamp is shared by all jobs, so this runner sends at most one failure alert per
        // hour in total, not one per job.
        if (_alerts == null || (DateTime.UtcNow - _lastAlertUtc) < TimeSpan.FromHours(1)) return;
        _lastAlertUtc = DateTime.UtcNow;
        _alerts.Notify("App backup failed",
            $"Backup job '{job.DisplayName}' ({job.InstanceId}) failed: {message}",
            OpsAlertSeverity.Error);
        await Task.CompletedTask;
    }

    private static string Serialize(List<AppBackupRunStep> steps) => JsonSerializer.Serialize(steps);

    /// <summary>
    /// A missing directory is not an error. Delete failures are logged as warnings and never
    /// thrown, so cleanup cannot replace the run's result or its exception.
    /// </summary>
    private void TryCleanupStaging(string stagingDir)
    {
        try
        {
            if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, recursive: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Staging cleanup failed for {Dir}", stagingDir);
        }
    }
}
