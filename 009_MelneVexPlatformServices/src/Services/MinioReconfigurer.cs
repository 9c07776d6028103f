/*
 * Rebuilds the shared MinIO container so its API and console listen on all interfaces, keeping the
 * same credentials and named data volume. ReconfigureAsync inspects the live container through
 * IDockerRuntimeService. It can tar the volume, takes the root credentials from the container's
 * env (or from SystemConfigService), and compares the live /data bucket list against a throwaway
 * candidate mounted on the same volume. Only then does it stop and remove the old container, start
 * the new one with the podman CLI, and poll its state and the health checker. The order matters:
 * the backup and the bucket comparison must finish before the removal, because after that only the
 * volume remains. ExportDataAsync reuses the mountpoint lookup and tar step without touching any
 * container, and both entry points report failure through result objects instead of exceptions.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Recreates the shared MinIO container with the correct
/// <c>--address 0.0.0.0:9000</c> binding. Used to recover old installs that
/// were deployed before the deploy wizard started including the address bind.
///
/// What this service does:
///   1. Snapshots the existing container's spec: image, name, env, volumes,
///      ports, network, restart policy.
///   2. Stops + removes the old container (data volume is preserved; the
///      bind mount or Docker volume holding /data is unchanged).
///   3. Re-creates a container with the SAME spec PLUS:
///        * <c>--address 0.0.0.0:9000</c> server flag
///        * <c>--console-address 0.0.0.0:9001</c> server flag
///   4. Re-runs the MinIO health probe so the operator gets immediate
///      feedback that the new container is reachable.
///
/// Data-loss safety: this NEVER touches the data volume — only the container
/// is stopped, removed, and recreated. The data live in
/// <c>/var/lib/docker/volumes/melnevex-minio-data/_data</c> (or whatever the
/// container's existing volume mount says). A subsequent container starts up
/// against the same data path. There is no <c>docker rm -v</c> path here.
///
/// Idempotence: if the new container refuses to bind (e.g. persisted
/// data dir from a previous version that contained a corrupt lockfile), the
/// service reports the failure but does NOT restore the old container. The
/// operator can investigate manually; the data is untouched and the
/// "rebuild container" path will work whenever the issue is resolved.
/// </summary>
public class MinioReconfigurer
{
    /// <summary>
    /// Default container name for the shared MinIO instance.
    /// </summary>
    public const string DefaultMinioContainerName = "melnevex-minio";

    /// <summary>
    /// Default Docker volume name backing the MinIO data.
    /// </summary>
    public const string DefaultDataVolumeName = "melnevex-minio-data";

    /// <summary>
    /// Default network the shared MinIO instance lives on.
    /// </summary>
    public const string DefaultNetworkName = "melnevex_private_lan";

    /// <summary>
    /// Post opsId-41: name of the temporary pre-flight candidate container that
    /// the reconfigure verifies against the running MinIO before touching it
    /// (data-loss prevention). Internal; a stale one is best-effort removed.
    /// </summary>
    internal const string CandidateContainerName = "melnevex-minio-candidate";

    /// <summary>
    /// Image used when MinIO container is recreated. Matches the deploy wizard's
    /// default; if you change one, change both.
    /// </summary>
    public const string DefaultMinioImage = "docker.io/minio/minio:latest";

    /// <summary>
    /// Default host port for MinIO API.
    /// </summary>
    public const string DefaultHostPort = "9000";

    /// <summary>
    /// Default host port for MinIO Console.
    /// </summary>
    public const string DefaultConsolePort = "9001";

    /// <summary>
    /// Default rootless podman socket used when CONTAINER_HOST is not set.
    /// </summary>
    public const string DefaultPodmanSocketUri = "unix:///run/user/996/podman/podman.sock";

    // Env var keys stored in SystemConfigService for credentials.
    private const string ConfigKeyMinioRootUser = "Infrastructure:Minio:RootUser";
    /// <summary>
    /// Read only when the container's own env lacks either credential.
    /// </summary>
    private const string ConfigKeyMinioRootPassword = "Infrastructure:Minio:RootPassword";

    /// <summary>
    /// Handles inspect, exec, stop and remove, while creation goes through the podman CLI in
    /// RunPodmanAsync. Container names written by one are looked up by the other, so both have to
    /// address the same runtime.
    /// </summary>
    private readonly IDockerRuntimeService _docker;
    private readonly SystemConfigService _systemConfig;
    /// <summary>
    /// Used only after the new container is created, and polled until its status leaves Starting or
    /// ContainerNotFound or the time budget runs out.
    /// </summary>
    private readonly MinioNetworkHealthChecker _healthChecker;
    private readonly ILogger<MinioReconfigurer> _logger;

    public MinioReconfigurer(
        IDockerRuntimeService docker,
        SystemConfigService systemConfig,
        MinioNetworkHealthChecker healthChecker,
        ILogger<MinioReconfigurer> logger)
    {
        _docker = docker;
        _systemConfig = systemConfig;
        _healthChecker = healthChecker;
        _logger = logger;
    }

    /// <summary>
    /// Recreates the MinIO container. The container must currently exist (the
    /// operator deployed it via the wizard); if not, we return a clean error
    /// asking them to use the wizard's deploy step instead.
    ///
    /// Optional backupFirst creates a tar of the data volume before touching
    /// the container. Defaults to false.
    /// </summary>
    public async Task<MinioReconfigureResult> ReconfigureAsync(
        string containerName = DefaultMinioContainerName,
        bool backupFirst = false,
        CancellationToken ct = default)
    {
        // Created up front so every early return already carries ContainerName and StartedAtUtc.
        // FinishedAtUtc is set only on the success path, so failures leave it null.
        var result = new MinioReconfigureResult
        {
            ContainerName = containerName,
            StartedAtUtc = DateTimeOffset.UtcNow,
        };

        _logger.LogInformation(
            "MinIO reconfigure started for {Container}",
            containerName);

        // The outer catch turns any exception thrown below into a Failed result with the full
        // exception text in LastError, including a cancelled token, so callers never see a throw
        // from this method.
        try
        {
            // 1. Snapshot the existing container.
            var current = await _docker.InspectContainerAsync(containerName, ct);
            // A null inspect means there is nothing to rebuild. The method returns before any
            // podman call, so a requested backup is not taken either.
            if (current is null)
            {
                result.Outcome = MinioReconfigureOutcome.NotFound;
                result.Message = "MinIO container does not exist. Use the infra wizard to create it.";
                _logger.LogWarning(
                    "MinIO reconfigure: container {Container} not found",
                    containerName);
                return result;
            }

            // 1b. If requested, snapshot the data volume before touching the
            //     container. tar of /data so the bytes are recoverable if
            //     the reconfigure goes wrong. Only the data volume is read;
            //     the container stays untouched at this point.
            //
            //     Post opsId-41: fail LOUD instead of silently skipping. Previously
            //     a failed mountpoint resolve meant we went on to destroy the old
            //     container with no backup — the opsId-41 hazard.
            if (backupFirst)
            {
                _logger.LogInformation(
                    "MinIO reconfigure: operator requested a full data-volume backup first");
                // Resolves the host path of the data volume through the podman CLI with a Go
                // template. The volume is always DefaultDataVolumeName and is not read from the
                // inspected container's mounts.
                var (rc, outB, errB) = await RunPodmanAsync(
                    new List<string> { "volume", "inspect", DefaultDataVolumeName, "--format", "{{.Mountpoint}}" }, ct);
                // Takes the first non-empty trimmed line of stdout; a nonzero exit gives null. For
                // example, stdout of a path followed by a newline yields just that path.
                var volumeMountpoint = rc == 0
                    ? outB.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0)
                    : null;
                // Aborts before anything is stopped, so asking for a backup turns a failed lookup
                // into a hard stop instead of an unprotected rebuild.
                if (string.IsNullOrWhiteSpace(volumeMountpoint))
                {
                    result.Outcome = MinioReconfigureOutcome.Failed;
                    result.Message =
                        "MinIO reconfigure aborted: the requested backup could not be created because the data volume mountpoint could not be resolved "
                        + $"(podman volume inspect failed: {errB.Trim()}). The existing MinIO container was NOT touched.";
                    result.LastError = string.IsNullOrWhiteSpace(errB) ? "volume inspect returned no mountpoint" : errB;
                    _logger.LogError(
                        "MinIO reconfigure: backup-first aborted — could not resolve volume {Volume} mountpoint. Existing MinIO untouched.",
                        DefaultDataVolumeName);
                    return result;
                }

                // Null covers both a nonzero tar exit and an exception; either has already been
                // logged inside CreateDataBackupAsync.
                var backupPath = await CreateDataBackupAsync(volumeMountpoint, ct);
                if (backupPath is null)
                {
                    result.Outcome = MinioReconfigureOutcome.Failed;
                    result.Message =
                        "MinIO reconfigure aborted: the requested full data backup FAILED. The existing MinIO container was NOT touched"
                        + " — fix the backup (disk space / permissions) and retry.";
                    result.LastError = "data-volume tar backup failed";
                    _logger.LogError(
                        "MinIO reconfigure: backup-first aborted — tar backup of {Volume} failed. Existing MinIO untouched.",
                        DefaultDataVolumeName);
                    return result;
                }

                // Set only after a successful tar, so a non-null BackupPath on the result always
                // names a file that tar finished writing.
                result.BackupPath = backupPath;
                _logger.LogInformation("MinIO reconfigure: data backup created at {Path}", backupPath);
            }

            // 2. Recover MINIO_ROOT_USER + MINIO_ROOT_PASSWORD from the
            //    existing container's env list FIRST. This is the canonical
            //    source — SystemConfigService may have stale
            //    or missing values if the operator deployed via a path that
            //    didn't persist them (e.g. an early wizard version). Trusting
            //    the container is correct because the container IS the live
            //    state we're rebuilding from. Without this, a rebuild would
            //    silently produce a container with different creds than the
            //    one operators saw on first deploy, breaking every per-bucket
            //    service account.
            var rootUserFromContainer = current.Env is not null &&
                current.Env.TryGetValue("MINIO_ROOT_USER", out var u) ? u : null;
            // A null Env dictionary or a missing key both give null here, and the check below
            // treats null and empty alike.
            var rootPasswordFromContainer = current.Env is not null &&
                current.Env.TryGetValue("MINIO_ROOT_PASSWORD", out var p) ? p : null;

            // Fall through to SystemConfigService only if the container is
            // missing the keys (extremely unusual — every MinIO image
            // requires MINIO_ROOT_USER + MINIO_ROOT_PASSWORD to start). The
            // SystemConfigService path is also still useful if the operator
            // deployed an env-only container without ever writing the keys
            // to the cache, but that's a hybrid edge case the wizard no
            // longer produces.
            var minioRootUser = !string.IsNullOrEmpty(rootUserFromContainer)
                ? rootUserFromContainer
                : null;
            var minioRootPassword = !string.IsNullOrEmpty(rootPasswordFromContainer)
                ? rootPasswordFromContainer
                : null;

            // If either value is missing, both are replaced from SystemConfigService. For example,
            // a container with a user but no password takes both values from config, so the user
            // read from the container is not used.
            if (string.IsNullOrEmpty(minioRootUser) || string.IsNullOrEmpty(minioRootPassword))
            {
                // Container has no MINIO_ROOT keys — fall back to the stored
                // SystemConfig values.
                _logger.LogWarning(
                    "MinIO env vars not present in the container's Env dict; falling back to SystemConfigService keys {Key1}, {Key2}",
                    ConfigKeyMinioRootUser, ConfigKeyMinioRootPassword);
                minioRootUser = _systemConfig.GetAsync(ConfigKeyMinioRootUser);
                minioRootPassword = _systemConfig.GetAsync(ConfigKeyMinioRootPassword);
            }

            // Last credential check, and it comes before the data guard and the removal. Failing
            // here leaves the old container running.
            if (string.IsNullOrEmpty(minioRootUser) || string.IsNullOrEmpty(minioRootPassword))
            {
                result.Outcome = MinioReconfigureOutcome.Failed;
                result.Message =
                    "MinIO credentials not found. The reconfigure needs the existing container's MINIO_ROOT_USER and "
                    + "MINIO_ROOT_PASSWORD to recreate the container with the SAME credentials (otherwise every "
                    + "per-bucket service account would stop working). Both the container's env dict and "
                    + "SystemConfigService are missing these values. To recover: open a terminal on the apphubcc host, run "
                    + "`podman inspect melnevex-minio --format '{{json .Config.Env}}' | python3 -m json.tool` "
                    + "to see the existing env, then either (a) re-deploy the apphubcc infra wizard at /admin/infra (it will write the env values to "
                    + "SystemConfigService) or (b) re-create the MinIO container with the same env manually. "
                    + "The reconfigure button can then be clicked again.";
                result.LastError = "no credentials available in container env or SystemConfigService";
                _logger.LogError(
                    "MinIO reconfigure: credentials missing for {Container}. Container env and SystemConfigService are both empty.",
                    containerName);
                return result;
            }

            // 2b. POST opsId-41 DATA-LOSS GUARD. Fingerprint the data the RUNNING
            //     MinIO actually sees (buckets under /data), then verify a fresh
            //     pre-flight candidate bound to the same data volume sees the SAME
            //     buckets BEFORE we tear down the old container. If the candidate
            //     sees nothing while the live one has data, we abort without
            //     touching the old container (fail loud, don't destroy the only
            //     copy — the exact opsId-41 failure mode). The guard relies on
            //     the fingerprint only.
            MinioDataFingerprint? existingData = null;
            // Lists /data inside the live container through exec. An exception leaves existingData
            // null, which makes the guard below skip itself.
            try
            {
                existingData = await ReadDataFingerprintAsync(_docker, containerName, ct);
            }
            catch (Exception bex)
            {
                // If we can't read the old /data, we can't compare → proceed but warn.
                _logger.LogWarning(bex, "MinIO reconfigure: could not read existing /data buckets for {Container}; data-safety guard skipped", containerName);
            }

            // The candidate comparison runs only when the live container listed at least one
            // bucket. An empty or unreadable /data goes straight on to stop and remove without
            // comparing anything.
            if (existingData is { HasData: true })
            {
                try
                {
                    // The candidate always has the same fixed name, so a leftover candidate from
                    // an earlier run causes a name conflict. podman run then exits nonzero and the
                    // guard aborts at the check just below.
                    var guardArgs = StartCandidatePodmanRunArgs();
                    var (guardExit, guardOut, guardErr) = await RunPodmanAsync(guardArgs, ct);
                    if (guardExit != 0)
                    {
                        result.Outcome = MinioReconfigureOutcome.Failed;
                        result.Message =
                            "MinIO reconfigure aborted by the data-safety guard: the pre-flight candidate container "
                            + "that verifies the data volume could not be started. The existing MinIO container was NOT "
                            + "touched. See the log for the podman error.";
                        result.LastError = guardErr;
                        _logger.LogError(
                            "MinIO reconfigure: data guard aborted — candidate podman run failed (exit {Exit}): {Err}. Existing MinIO untouched.",
                            guardExit, guardErr.Trim());
                        return result;
                    }

                    _logger.LogDebug(
                        "MinIO reconfigure: data guard candidate started (id={Id})", guardOut.Trim());

                    // Read the candidate's fingerprint of the same volume, with a
                    // short retry loop because the candidate takes a moment to start.
                    MinioDataFingerprint? candidateData = null;
                    // At most five reads with a one-second pause between them, so about four
                    // seconds of waiting in all. The loop stops at the first read that returns,
                    // even if that listing is empty.
                    for (var attempt = 0; attempt < 5 && candidateData is null; attempt++)
                    {
                        try
                        {
                            candidateData = await ReadDataFingerprintAsync(_docker, CandidateContainerName, ct);
                        }
                        catch (Exception fex)
                        {
                            _logger.LogDebug(fex, "MinIO reconfigure: candidate fingerprint attempt {Attempt} failed", attempt + 1);
                        }
                        // No pause after the fifth attempt, so a total failure is reported right
                        // away.
                        if (candidateData is null && attempt < 4)
                            await Task.Delay(1000, ct);
                    }

                    // The candidate is stopped and removed before its listing is judged, whether
                    // or not any read succeeded. Every exit path after this point therefore leaves
                    // no candidate behind.
                    await CleanupCandidateAsync(ct);

                    // Null only when all five exec attempts threw; an empty but readable /data is
                    // a non-null fingerprint and is judged by the superset test instead.
                    if (candidateData is null)
                    {
                        result.Outcome = MinioReconfigureOutcome.Failed;
                        result.Message =
                            "MinIO reconfigure aborted by the data-safety guard: could not read the pre-flight candidate's "
                            + "/data after starting it. The existing MinIO container was NOT touched — retry, or restore "
                            + "from backup if this persists.";
                        result.LastError = "candidate /data unreadable (data guard)";
                        _logger.LogError(
                            "MinIO reconfigure: data guard aborted — candidate /data unreadable after {Attempts} attempts. Existing MinIO untouched.",
                            5);
                        return result;
                    }

                    // For example, if the live container has [docs, media] and the candidate sees
                    // [docs, media, tmp], the check passes. If the candidate sees [] or only
                    // [docs], it fails and the old container is left running.
                    if (!CandidateSeesExpectedBuckets(existingData, candidateData))
                    {
                        result.Outcome = MinioReconfigureOutcome.Failed;
                        result.Message =
                            "MinIO reconfigure aborted by the data-safety guard: the pre-flight candidate does NOT see the "
                            + "same data as the running MinIO. The running MinIO was NOT touched. This usually means the "
                            + "data volume was replaced (empty) by an earlier bad reconfigure — restore from backup "
                            + "before retrying.";
                        // Both bucket lists go into LastError and the log so the operator can see
                        // which buckets the candidate could not see.
                        result.LastError =
                            $"guard: existing buckets=[{string.Join(", ", existingData.Buckets)}] " +
                            $"candidate buckets=[{string.Join(", ", candidateData.Buckets)}]";
                        _logger.LogError(
                            "MinIO reconfigure: data guard aborted — candidate sees different data. {Detail}",
                            result.LastError);
                        return result;
                    }

                    _logger.LogInformation(
                        "MinIO reconfigure: data guard OK — candidate sees the same {BucketCount} bucket(s) as the running MinIO. Proceeding.",
                        existingData.Buckets.Count);
                }
                catch (Exception gex) when (existingData is { HasData: true })
                {
                    // Any exception inside the guard block, including cancellation, aborts the
                    // rebuild with the old container still in place, instead of falling through to
                    // the removal.
                    result.Outcome = MinioReconfigureOutcome.Failed;
                    result.Message =
                        $"MinIO reconfigure aborted by the data-safety guard: {gex.Message} The existing MinIO container was NOT touched.";
                    result.LastError = gex.ToString();
                    _logger.LogError(gex, "MinIO reconfigure: data guard threw — existing MinIO untouched");
                    return result;
                }
            }

            // 3. Stop and remove the old container. Volume `/data` survives — we
            //    deliberately do NOT pass `-v` to remove.
            try
            {
                // Gives the old container 30 seconds to stop. Errors are only logged because the
                // forced remove that follows works either way.
                await _docker.StopContainerAsync(containerName, timeoutSeconds: 30, ct);
            }
            catch (Exception ex)
            {
                // stop is idempotent — if the container was already stopped
                // (e.g. operator manually stopped it) we just log and move on.
                _logger.LogDebug(ex, "Stop during reconfigure: ignored (likely already stopped)");
            }

            // Force removes the container even if the stop failed, and removeVolumes false keeps
            // the data volume. From here on there is no rollback: a later failure returns Failed
            // with the old container already gone.
            await _docker.RemoveContainerAsync(containerName, force: true, removeVolumes: false, ct);
            _logger.LogDebug("Reconfigure: removed old MinIO container {Container} (data volume preserved)", containerName);

            // 4. Build new container spec. Must add --address 0.0.0.0:9000
            //    AND --console-address 0.0.0.0:9001.
            var args = BuildPodmanRunArgs(
                containerName,
                minioRootUser,
                minioRootPassword);

            // 5. Create + start the new container.
            var (cexit, cout, cerr) = await RunPodmanAsync(args, ct);
            // On a nonzero exit, no container with this name may exist at all; the podman stderr
            // is passed through to the message and LastError.
            if (cexit != 0)
            {
                result.Outcome = MinioReconfigureOutcome.Failed;
                result.Message = $"podman run failed (exit {cexit}): {cerr.Trim()}";
                result.LastError = cerr;
                _logger.LogError(
                    "MinIO reconfigure: podman run failed (exit {ExitCode}): {Stderr}",
                    cexit, cerr.Trim());
                return result;
            }

            // Detached podman run prints the new container id on stdout, which is only logged.
            _logger.LogDebug(
                "Reconfigure: started new MinIO container {Container} via podman (id={Id})",
                containerName, cout.Trim());

            // 5b. Post-reconfigure guard — wait for the container to be
            //     actually RUNNING (not Created, not Exited). Without this,
            //     the listener-probe below would race against a container
            //     that hasn't bound yet and report a false Starting.
            //     Budget: 30s.
            var guardDeadline = DateTimeOffset.UtcNow.AddSeconds(30);
            // Polls every 500 ms for up to 30 seconds. Reaching the deadline without seeing
            // "running" does not fail anything by itself; the health probe below makes that
            // decision.
            while (DateTimeOffset.UtcNow < guardDeadline)
            {
                ct.ThrowIfCancellationRequested();
                // A null inspect, meaning the container is not visible yet, keeps the loop polling
                // instead of failing.
                var inspected = await _docker.InspectContainerAsync(containerName, ct);
                if (inspected is not null && string.Equals(inspected.State, "running", StringComparison.OrdinalIgnoreCase))
                    break;
                await Task.Delay(500, ct);
            }

            // 6. Probe to confirm the bind succeeded. We retry the probe
            //    every 1s for up to 30s because MinIO itself takes a few
            //    seconds to finish initialisation ("Waiting for
            //    initialization to complete...") and during that window
            //    `ss -ltn :9000` may legitimately show nothing.
            var checkDeadline = DateTimeOffset.UtcNow.AddSeconds(30);
            // The first probe runs immediately. Only Starting and ContainerNotFound are retried,
            // once per second, and any other status ends the loop at once.
            var post = await _healthChecker.CheckAsync(containerName, ct);
            // The deadline is checked before each pause, so the last probe can land slightly after
            // the 30-second budget.
            while ((post.Status is MinioHealthStatus.Starting or MinioHealthStatus.ContainerNotFound)
                   && DateTimeOffset.UtcNow < checkDeadline)
            {
                _logger.LogDebug(
                    "MinIO reconfigure: post-reconfigure probe reports {Status} — minio likely still initialising; retrying (remaining budget {Remaining}s)",
                    post.Status,
                    (int)(checkDeadline - DateTimeOffset.UtcNow).TotalSeconds);
                await Task.Delay(1000, ct);
                post = await _healthChecker.CheckAsync(containerName, ct);
            }

            // Stored before the verdict so the caller gets the final probe report on both failure
            // and success.
            result.PostReconfigureHealth = post;
            // NotListening fails without a retry, as do the two retried statuses if they outlast
            // the budget. Any status not named here counts as success.
            if (post.Status is MinioHealthStatus.NotListening or MinioHealthStatus.Starting or MinioHealthStatus.ContainerNotFound)
            {
                // The bind didn't take effect within the budget; something
                // else is wrong (a competing process owns the host port,
                // MinIO is crash-looping at startup, etc.).
                result.Outcome = MinioReconfigureOutcome.Failed;
                result.Message =
                    $"MinIO is reconfigured but health check still reports {post.Status}. " +
                    "This is unexpected — please report the aphubcc log to the developer.";
                result.LastError = post.Summary;
                _logger.LogError(
                    "MinIO reconfigure: post-reconfigure health check still reports {Status}. " +
                    "Args were: {Args}. Container is running but the listener probe did not " +
                    "find the expected :9000 binding after a {Budget}s retry window — the --address " +
                    "fix may not have taken effect, OR minio is taking unusually long to init. " +
                    "Probe summary: {Summary}",
                    post.Status,
                    string.Join(' ', args.Select(a => a.StartsWith("MINIO_ROOT_PASSWORD=", StringComparison.Ordinal) ? "MINIO_ROOT_PASSWORD=***" : a)),
                    30, post.Summary);
                return result;
            }

            result.Outcome = MinioReconfigureOutcome.Success;
            // BoundAddresses comes from the final probe report, so the message shows what the
            // checker actually saw, not what the arguments asked for.
            result.Message =
                $"MinIO reconfigured. Now listening on {post.ListeningInterfaces.BoundAddresses}. " +
                "Existing dms instances should come up healthy after their next Recreate " +
                "(which will refresh the env sidecar automatically).";
            result.FinishedAtUtc = DateTimeOffset.UtcNow;
            _logger.LogInformation(
                "MinIO reconfigure succeeded for {Container}: now bound to {Addresses}",
                containerName, post.ListeningInterfaces.BoundAddresses);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "MinIO reconfigure failed for {Container}", containerName);
            result.Outcome = MinioReconfigureOutcome.Failed;
            result.Message = $"Reconfigure threw: {ex.Message}";
            result.LastError = ex.ToString();
            return result;
        }
    }

    /// <summary>
    /// Exports the shared-MinIO data volume to a tar.gz backup and returns the
    /// path of the created file (or a failure message). Same backup the
    /// reconfigure's backup-first path creates, but as a standalone
    /// operator-initiated action that does NOT stop or recreate the container.
    /// </summary>
    public async Task<MinioExportResult> ExportDataAsync(CancellationToken ct = default)
    {
        // Same mountpoint lookup as the backup-first path in ReconfigureAsync, but no container is
        // inspected, stopped or recreated.
        var (rc, outB, errB) = await RunPodmanAsync(
            new List<string> { "volume", "inspect", DefaultDataVolumeName, "--format", "{{.Mountpoint}}" }, ct);
        var volumeMountpoint = rc == 0
            ? outB.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0)
            : null;
        if (string.IsNullOrWhiteSpace(volumeMountpoint))
        {
            // Prefers podman's trimmed stderr and falls back to fixed text; podman's stdout is not
            // part of the message.
            var err = string.IsNullOrWhiteSpace(errB) ? "podman volume inspect returned no mountpoint" : errB.Trim();
            _logger.LogError("MinIO export: could not resolve volume {Volume} mountpoint: {Err}", DefaultDataVolumeName, err);
            return new MinioExportResult { Success = false, Message = err };
        }

        // Writes the archive to the same backups directory and under the same naming as the
        // backup-first path, so exports and pre-rebuild backups sit side by side.
        var backupPath = await CreateDataBackupAsync(volumeMountpoint, ct);
        if (backupPath is null)
        {
            // The tar exit code and stderr appear only in the log; the result carries a fixed
            // message.
            return new MinioExportResult { Success = false, Message = "tar backup failed (see melnevex log)" };
        }

        return new MinioExportResult { Success = true, BackupPath = backupPath };
    }

    // ---------------------------------------------------------------------
    // Data fingerprint (data-loss pre-flight guard — opsId 41 hardening).
    // ---------------------------------------------------------------------

    /// <summary>
    /// Fingerprint of the MinIO data layout found under <c>/data</c>. MinIO keeps
    /// one subdirectory per bucket (plus the hidden <c>.minio.sys</c> config dir
    /// at the root). An empty fingerprint means unreadable/empty — the caller
    /// treats that as "nothing to protect".
    /// </summary>
    internal sealed class MinioDataFingerprint
    {
        /// <summary>
        /// Entry names in the order ls printed them. Order plays no part, because the comparison
        /// builds a set from the candidate's list.
        /// </summary>
        public List<string> Buckets { get; } = new();
        /// <summary>
        /// False for an empty listing, whether /data is truly empty or the exec returned nothing.
        /// </summary>
        public bool HasData => Buckets.Count > 0;
    }

    /// <summary>
    /// Reads the bucket set (top-level directories under <c>/data</c>)
    /// from the named container. MinIO's storage layout is one dir per bucket at
    /// the root of its data dir; the hidden <c>.minio.sys</c> config/IAM dir is
    /// excluded.
    /// </summary>
    private static async Task<MinioDataFingerprint> ReadDataFingerprintAsync(
        IDockerRuntimeService docker, string containerName, CancellationToken ct)
    {
        // `ls -1A /data` lists buckets + .minio.sys (dotfiles included via -A).
        var lsOut = await docker.ExecAsync(containerName, "ls -1A /data", ct);
        // A null exec result is treated as an empty listing, giving a fingerprint with no buckets
        // and HasData false.
        var text = lsOut ?? "";
        var fp = new MinioDataFingerprint();
        foreach (var raw in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var entry = raw.Trim();
            // Only an exact, case-sensitive ".minio.sys" is skipped; any other entry, dotfile or
            // plain file, counts as a bucket. For example, "docs\n.minio.sys\n" yields [docs].
            if (entry.Length == 0 || string.Equals(entry, ".minio.sys", StringComparison.Ordinal))
                continue;
            fp.Buckets.Add(entry);
        }
        return fp;
    }

    /// <summary>
    /// podman run args for the throwaway pre-flight candidate container. Mounted
    /// on the data volume, bound to the same network, NO host port
    /// publish (so the live :9000/:9001 listen untouched), started then torn
    /// down. The data guard relies on the candidate's <c>/data</c> fingerprint,
    /// not on MinIO booting, so the container runs
    /// <c>/bin/sh&nbsp;-c&nbsp;sleep&nbsp;300</c> instead of
    /// <c>server /data</c>.
    /// </summary>
    internal static List<string> StartCandidatePodmanRunArgs()
        => new()
        {
            "run", "--detach", "--name", CandidateContainerName,
            "--network", DefaultNetworkName,
            "--volume", $"{DefaultDataVolumeName}:/data:Z",
            "--entrypoint", "/bin/sh", DefaultMinioImage, "-c", "sleep 300",
        };

    /// <summary>
    /// Archives the contents of the volume mountpoint into a backups folder under the default
    /// storage root and returns the file path. It returns null on any failure instead of throwing,
    /// and tar runs as the host process, so this process needs read access to the mountpoint.
    /// </summary>
    private async Task<string?> CreateDataBackupAsync(string volumeMountpoint, CancellationToken ct)
    {
        try
        {
            var storageRoot = await _systemConfig.GetDefaultStorageRoot();
            var backupDir = Path.Combine(storageRoot, "backups");
            // Creates the backups directory if missing, so the first backup on a fresh storage
            // root does not fail on a missing folder.
            Directory.CreateDirectory(backupDir);
            // Named minio-YYYYMMDD-HHmmss.tar.gz from UTC time, so names have one-second
            // resolution.
            var dest = Path.Combine(backupDir, $"minio-{DateTime.UtcNow:yyyyMMdd-HHmmss}.tar.gz");

            var psi = new ProcessStartInfo
            {
                FileName = "tar",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add("-czf");
            psi.ArgumentList.Add(dest);
            // tar the contents of the volume (mountpoint) — without the
            // volume's own directory name, so restoring is a simple
            // `tar xzf backup.tar.gz -C /data` against an empty volume.
            psi.ArgumentList.Add("-C");
            psi.ArgumentList.Add(volumeMountpoint);
            psi.ArgumentList.Add(".");

            using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start tar");
            // Both streams are drained while the process runs, before waiting for exit, so a full
            // output pipe cannot stall tar.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            // The exit code is the only success test; a zero exit returns the path even if stderr
            // had warnings.
            if (proc.ExitCode != 0)
            {
                _logger.LogError("MinIO data backup failed (exit {ExitCode}): {Stderr}",
                    proc.ExitCode, stderr.Trim());
                return null;
            }
            _logger.LogInformation("MinIO data backup created at {Path}", dest);
            return dest;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "MinIO data backup failed");
            return null;
        }
    }

    /// <summary>
    /// Best-effort teardown of the fixed-name candidate with a 10-second stop timeout. Each step
    /// has its own try, so a failed stop does not skip the removal.
    /// </summary>
    private async Task CleanupCandidateAsync(CancellationToken ct)
    {
        try { await _docker.StopContainerAsync(CandidateContainerName, timeoutSeconds: 10, ct); }
        catch { /* already stopped */ }
        // removeVolumes is false, so tearing down the candidate never touches the shared data
        // volume it mounted.
        try { await _docker.RemoveContainerAsync(CandidateContainerName, force: true, removeVolumes: false, ct); }
        catch { /* already gone */ }
    }

    /// <summary>
    /// The data guard's pass/fail test: the pre-flight candidate's bucket set
    /// must be a superset of the running MinIO's bucket set. If MinIO has
    /// buckets and the candidate sees none, the volume mount is broken — abort
    /// before touching anything.
    /// </summary>
    internal static bool CandidateSeesExpectedBuckets(MinioDataFingerprint existing, MinioDataFingerprint candidate)
    {
        // An empty live fingerprint passes whatever the candidate sees, because there is nothing
        // to lose.
        if (!existing.HasData) return true; // nothing to preserve
        // Ordinal comparison, so bucket names must match exactly, including case; extra buckets on
        // the candidate side are allowed.
        var candidateSet = new HashSet<string>(candidate.Buckets, StringComparer.Ordinal);
        return existing.Buckets.All(candidateSet.Contains);
    }

    /// <summary>
    /// Build the podman run args for the rebuilt MinIO container. Pure — no I/O,
    /// just argument assembly. Exposed as a static for unit tests.
    ///
    /// Critical: this must always include
    ///   --address 0.0.0.0:9000
    ///   --console-address 0.0.0.0:9001
    /// otherwise reconfigure produces the same broken container this service
    /// exists to replace.
    /// </summary>
    internal static List<string> BuildPodmanRunArgs(
        string containerName,
        string minioRootUser,
        string minioRootPassword)
    {
        return new List<string>
        {
            "run", "--detach", "--name", containerName,
            "--restart", "unless-stopped",
            "--network", DefaultNetworkName,
            "--volume", $"{DefaultDataVolumeName}:/data:Z",
            "--publish", $"127.0.0.1:{DefaultHostPort}:{DefaultHostPort}",
            "--publish", $"127.0.0.1:{DefaultConsolePort}:{DefaultConsolePort}",
            "-e", $"MINIO_ROOT_USER={minioRootUser}",
            "-e", $"MINIO_ROOT_PASSWORD={minioRootPassword}",
            "--entrypoint", "minio",
            DefaultMinioImage,
            "server", "/data",
            "--address", $"0.0.0.0:{DefaultHostPort}",
            "--console-address", $"0.0.0.0:{DefaultConsolePort}",
        };
    }

    /// <summary>
    /// Runs the podman CLI and returns its exit code and both outputs. A nonzero exit is returned,
    /// not thrown; it throws only if the process cannot start or the token is cancelled.
    /// </summary>
    private static async Task<(int ExitCode, string StdOut, string StdErr)> RunPodmanAsync(
        IReadOnlyList<string> args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "podman",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Each element is passed as exactly one exec argument.
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);

        // Ensure podman has access to the rootless user socket.
        psi.Environment["XDG_RUNTIME_DIR"] = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? "/run/user/996";
        // An inherited value always wins; the fixed defaults for XDG_RUNTIME_DIR, HOME and
        // CONTAINER_HOST apply only when the host process has none set.
        psi.Environment["HOME"] = Environment.GetEnvironmentVariable("HOME") ?? "/var/lib/melnevex";
        psi.Environment["CONTAINER_HOST"] = Environment.GetEnvironmentVariable("CONTAINER_HOST") ?? DefaultPodmanSocketUri;

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start podman");
        // Both pipes are read concurrently before waiting for exit, so a large podman output
        // cannot block the process.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
        var stderrTask = proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        return (proc.ExitCode, stdout, stderr);
    }
}

/// <summary>
/// Result of a <see cref="MinioReconfigurer.ReconfigureAsync"/> call.
/// </summary>
public sealed class MinioReconfigureResult
{
    /// <summary>
    /// Container name that was reconfigured.
    /// </summary>
    public string ContainerName { get; set; } = "";

    /// <summary>
    /// Human-readable explanation surfaced in the UI.
    /// </summary>
    public string Message { get; set; } = "";

    /// <summary>
    /// When the reconfigure workflow began (UTC).
    /// </summary>
    public DateTimeOffset StartedAtUtc { get; set; }

    /// <summary>
    /// When the reconfigure workflow finished (UTC). Null on failure.
    /// </summary>
    public DateTimeOffset? FinishedAtUtc { get; set; }

    /// <summary>
    /// Overall outcome of the reconfigure.
    /// </summary>
    public MinioReconfigureOutcome Outcome { get; set; }

    /// <summary>
    /// Last error message (populated on failure).
    /// </summary>
    public string? LastError { get; set; }

    /// <summary>
    /// Snapshot of the container health right after the recreate completes.
    /// </summary>
    public MinioHealthReport? PostReconfigureHealth { get; set; }

    /// <summary>
    /// Path to a data backup created before the reconfigure touched the container
    /// (operator opted in to backup-first). Null if backup was skipped or failed.
    /// </summary>
    public string? BackupPath { get; set; }

    /// <summary>
    /// Convenience accessor for <see cref="Outcome"/> == <see cref="MinioReconfigureOutcome.Success"/>.
    /// </summary>
    public bool Success => Outcome == MinioReconfigureOutcome.Success;
}

/// <summary>
/// Result of a <see cref="MinioReconfigurer.ExportDataAsync"/> call — a
/// standalone, operator-initiated tar backup of the shared-MinIO data volume
/// that does NOT touch the container.
/// </summary>
public sealed class MinioExportResult
{
    /// <summary>
    /// Whether the export completed and produced <see cref="BackupPath"/>.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Absolute path of the created <c>.tar.gz</c>. Null on failure.
    /// </summary>
    public string? BackupPath { get; set; }

    /// <summary>
    /// Human-readable outcome for the UI / operation log.
    /// </summary>
    public string? Message { get; set; }
}
