/*
 * Verifies an instance's newest backup snapshot by loading each declared PostgreSQL dump into a
 * scratch database inside a postgres container. VerifyLatestSnapshotAsync allows only one run per
 * instance at a time and hands off to VerifyCoreAsync. VerifyCoreAsync finds the snapshot, reads
 * the database list from the instance's .env, picks a container, then copies, restores and counts
 * tables for each database in order. Every exit path records its outcome on the job through
 * RecordAsync. Scratch databases and copied dump files are removed in a finally block whether the
 * run succeeds or not.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using MelneVex.Platform.Services.Container;
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Services.AppBackup;

/// <summary>
/// Verify-on-demand for an App's dumps. Takes the newest snapshot across
/// the job's local/SMB targets, copies every declared PG database's dump
/// into the App's own postgres container (or the shared one), and LOADS
/// it into a scratch database that is created and dropped per run. The
/// loaded database is what proves restorability; the running App is
/// never paused or restarted.
/// </summary>
public sealed class AppBackupVerifyService
{
    /// <summary>
    /// Scratch databases are named with this prefix, so a forgotten one
    /// can be found and swept.
    /// </summary>
    public const string ScratchPrefix = "melnevex_verify_";

    private readonly IAppBackupJobStore jobs;
    private readonly IAppBackupTargetStore targets;
    private readonly IAppBackupInstanceLocator locator;
    private readonly IInstancePathResolver paths;
    private readonly IDockerRuntimeService docker;
    private readonly ILogger<AppBackupVerifyService> logger;

    /// One verification per instance at a time: a second request
    /// while a run is still executing would collide on the scratch
    /// database names.
    private readonly ConcurrentDictionary<string, byte> _inFlight = new();

    public AppBackupVerifyService(
        IAppBackupJobStore jobs,
        IAppBackupTargetStore targets,
        IAppBackupInstanceLocator locator,
        IInstancePathResolver paths,
        IDockerRuntimeService docker,
        ILogger<AppBackupVerifyService> logger)
    {
        this.jobs = jobs;
        this.targets = targets;
        this.locator = locator;
        this.paths = paths;
        this.docker = docker;
        this.logger = logger;
    }

    public async Task<BackupVerifyResult> VerifyLatestSnapshotAsync(
        AppBackupJob job, CancellationToken ct = default)
    {
        // TryAdd fails when the instance id is already a key, so a second caller gets an exception
        // at once instead of waiting. Runs for different instances can still proceed in parallel.
        if (!_inFlight.TryAdd(job.InstanceId, 0))
        {
            throw new InvalidOperationException(
                $"A verification for instance {job.InstanceId} is already running");
        }
        try
        {
            return await VerifyCoreAsync(job, ct);
        }
        finally
        {
            // Removing the key in finally frees the instance even when VerifyCoreAsync throws, for
            // example when no postgres container is found.
            _inFlight.TryRemove(job.InstanceId, out _);
        }
    }

    private async Task<BackupVerifyResult> VerifyCoreAsync(
        AppBackupJob job, CancellationToken ct)
    {
        var steps = new List<string>();
        var stopwatch = Stopwatch.StartNew();

        var snapshot = await FindLatestSnapshotAsync(job, ct);
        if (snapshot is null)
        {
            const string nothing = "No restorable snapshot found (no local/SMB target has a snapshot for this instance)";
            steps.Add(nothing);
            await RecordAsync(job, BackupVerifyStatus.Failed, nothing, steps);
            return new BackupVerifyResult(BackupVerifyStatus.Failed, nothing, steps);
        }
        // The age shows whole hours plus the leftover minutes: an age of one day, two hours and
        // five minutes prints as "26h 5m".
        steps.Add($"snapshot: {snapshot.Value.Path} ({(int)snapshot.Value.Age.TotalHours}h {snapshot.Value.Age.Minutes}m old)");

        var composeDir = await paths.GetComposeDirAsync(job.InstanceId);
        // Errors from resolving the compose directory or reading .env happen before any try block,
        // so they reach the caller and nothing is recorded on the job.
        var env = AppBackupEnvFileReader.Read(Path.Combine(composeDir, ".env"));
        if (env.PgDatabases.Count == 0)
        {
            const string none = "The instance declares no PG databases — nothing to verify";
            steps.Add(none);
            await RecordAsync(job, BackupVerifyStatus.Failed, none, steps);
            return new BackupVerifyResult(BackupVerifyStatus.Failed, none, steps);
        }
        steps.Add($"declared databases: {string.Join(", ", env.PgDatabases)}");

        // The instance's own postgres container is preferred and the shared one is the fallback.
        // If neither exists the exception escapes unrecorded, because it is thrown before the try.
        var pg = await locator.FindOwnInfraContainerAsync(job.InstanceId, "postgres")
            ?? await locator.FindSharedInfraContainerAsync("postgres")
            ?? throw new InvalidOperationException("No postgres container found for verification.");

        var sanitized = Sanitize(job.InstanceId);
        var scratchDatabases = new List<string>();
        var containerDumps = new List<string>();
        var restored = 0;
        string? failureDetail = null;

        try
        {
            foreach (var database in env.PgDatabases)
            {
                // Names go into the cleanup lists before anything is created, so a failure partway
                // through still drops or removes whatever was made. dropdb --if-exists and rm -f
                // tolerate items that were never created.
                var scratchDb = ScratchDatabase(sanitized, database);
                scratchDatabases.Add(scratchDb);
                // The container path is built from the same sanitized parts as the scratch name,
                // so the per-instance guard also keeps these files from clashing.
                var inContainer = $"/tmp/melnevex_verify_{sanitized}_{Sanitize(database)}.sql.gz";
                containerDumps.Add(inContainer);

                // On the host the dump is expected at <snapshot>/postgres/<database>.sql.gz, using
                // the declared name unsanitized.
                var localDump = Path.Combine(snapshot.Value.Path, "postgres", database + ".sql.gz");
                if (!File.Exists(localDump))
                {
                    // The first failing database throws into the catch, and the remaining
                    // databases are not attempted.
                    throw new InvalidOperationException(
                        $"snapshot has no dump for '{database}' (expected {localDump})");
                }
                if (!await docker.CopyToContainerAsync(localDump, pg.Id, inContainer, ct))
                {
                    throw new InvalidOperationException(
                        $"copy of the '{database}' dump into the container failed");
                }

                await RestoreIntoScratchAsync(pg, scratchDb, inContainer, ct);
                restored++;

                var objectCount = await PublicTableCountAsync(pg.Id, scratchDb, ct);
                steps.Add($"{database}: loads cleanly into scratch ({objectCount} public tables)");
            }

            // This is reached only when every database loaded, so it reads like "3/3 databases
            // restorable".
            failureDetail = $"{restored}/{env.PgDatabases.Count} databases restorable";
            await RecordAsync(job, BackupVerifyStatus.Verified, failureDetail, steps);
            return new BackupVerifyResult(BackupVerifyStatus.Verified, failureDetail, steps);
        }
        catch (Exception ex)
        {
            // Any exception from the loop, including copy or restore errors, becomes a Failed
            // result instead of propagating.
            failureDetail = $"verification failed: {ex.Message}";
            steps.Add(failureDetail);
            await RecordAsync(job, BackupVerifyStatus.Failed, failureDetail, steps);
            return new BackupVerifyResult(BackupVerifyStatus.Failed, failureDetail, steps);
        }
        finally
        {
            // Cleanup runs after the result is computed. Each failure is only logged, so a cleanup
            // error never replaces the returned result.
            foreach (var scratchDb in scratchDatabases)
            {
                try
                {
                    await docker.ExecAsync(pg.Id,
                        $"sh -c 'dropdb -U postgres --if-exists {scratchDb}'", ct);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex,
                        "[BackupVerify] scratch database cleanup failed for {Scratch}", scratchDb);
                }
            }
            foreach (var dumpPath in containerDumps)
            {
                try
                {
                    await docker.ExecAsync(pg.Id, $"rm -f {dumpPath}", ct);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex,
                        "[BackupVerify] scratch dump cleanup failed for {File}", dumpPath);
                }
            }
            logger.LogInformation(
                "[BackupVerify] {Instance}: done in {Elapsed}ms — the running app was never touched",
                job.InstanceId, stopwatch.ElapsedMilliseconds);
        }
    }

    private async Task RestoreIntoScratchAsync(
        DockerContainerSummary pg, string scratchDb, string dumpInContainer, CancellationToken ct)
    {
        // Drop first too: a previous crashed run may have left one.
        await docker.ExecAsync(pg.Id, $"sh -c 'dropdb -U postgres --if-exists {scratchDb}'", ct);
        await docker.ExecAsync(pg.Id, $"sh -c 'createdb -U postgres {scratchDb}'", ct);

        // psql exit codes don't reliably say everything loaded, so
        // errors are searched in the output instead. ON_ERROR_STOP
        // still stops at the first one — the remainder is scratch.
        var output = await docker.ExecAsync(pg.Id,
            $"sh -c 'if gunzip -t {dumpInContainer} >/dev/null 2>&1; then gunzip -c {dumpInContainer} | psql -U postgres -d {scratchDb} -v ON_ERROR_STOP=1 2>&1 | tail -5; else echo ERROR: dump failed to decompress; fi'", ct);
        // The output holds only the last five lines, with stderr merged in. Because ON_ERROR_STOP
        // halts at the first error, that error lands among those final lines.
        if (output.Contains("ERROR", StringComparison.OrdinalIgnoreCase)
            || output.Contains("FATAL", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"the dump reported errors while loading: {output}");
        }
    }

    private async Task<string> PublicTableCountAsync(string pgContainerId, string scratchDb, CancellationToken ct)
    {
        // -t -A strips headers and alignment, so the returned string is the bare count as psql
        // prints it. It counts tables in the session's current schema.
        return await docker.ExecAsync(pgContainerId,
            $"sh -c 'psql -U postgres -d {scratchDb} -t -A -c \"SELECT count(*) FROM information_schema.tables WHERE table_schema = current_schema()\"'", ct);
    }

    private static string ScratchDatabase(string sanitizedInstance, string database)
        => ScratchPrefix + sanitizedInstance + "_" + Sanitize(database);

    /// <summary>
    /// Letters and digits are kept and every other character becomes an underscore, so "app-1.prod"
    /// becomes "app_1_prod". Database names go through it too.
    /// </summary>
    private static string Sanitize(string instanceId)
        => new string(instanceId.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

    /// <summary>
    /// The newest snapshot across the instance's local/SMB targets.
    /// Other target types are skipped.
    /// </summary>
    private async Task<(string Path, TimeSpan Age)?> FindLatestSnapshotAsync(
        AppBackupJob job, CancellationToken ct)
    {
        // Starting at MinValue means any parsed folder name beats it.
        var newestAt = DateTimeOffset.MinValue;
        string? newest = null;

        foreach (var targetId in job.TargetIds)
        {
            var target = await targets.GetAsync(targetId);
            // Unknown target ids, target types other than local or smb, and blank paths are
            // skipped without error.
            if (target is null || target.Type is not ("local" or "smb") || string.IsNullOrWhiteSpace(target.Path))
                continue;
            var instanceDir = Path.Combine(target.Path, job.InstanceId);
            if (!Directory.Exists(instanceDir)) continue;

            foreach (var dir in Directory.GetDirectories(instanceDir))
            {
                var name = Path.GetFileName(dir);
                // Only folder names that match the pattern exactly count, and they are read as
                // UTC; other folders are ignored. Because the comparison is strict, the first
                // folder found wins a tie across targets.
                if (DateTimeOffset.TryParseExact(name, "yyyyMMdd-HHmmss",
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
                    && at > newestAt)
                {
                    newestAt = at;
                    newest = dir;
                }
            }
        }

        // Age is measured against the current UTC time. The result is null only when no target had
        // a matching folder.
        return newest is null ? null : (newest, DateTimeOffset.UtcNow - newestAt);
    }

    private async Task RecordAsync(
        AppBackupJob job, BackupVerifyStatus status, string summary, List<string> steps)
    {
        // The job object is changed in memory before saving, so the caller sees the new state even
        // if saving fails.
        job.LastVerifiedAt = DateTime.UtcNow;
        // Every status other than Verified is stored as "failed".
        job.LastVerifyStatus = status == BackupVerifyStatus.Verified ? "verified" : "failed";
        job.LastVerifyDetail = summary;
        try
        {
            await jobs.UpdateAsync(job);
        }
        catch (Exception ex)
        {
            // A persistence failure is only logged, so verification still returns its result.
            logger.LogWarning(ex,
                "[BackupVerify] failed to persist verification state for {Instance}", job.InstanceId);
        }
        // The caller passes the same list that goes into the returned result, so this line always
        // ends up as its last step.
        steps.Add($"result: {job.LastVerifyStatus} — {summary}");
    }
}
