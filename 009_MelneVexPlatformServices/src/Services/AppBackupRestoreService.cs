/*
 * Restores one app instance from a snapshot folder that holds a manifest.json and optional
 * postgres, minio and instance subfolders. RestoreAsync checks the snapshot, stops every container
 * of the instance, and then restores the parts in a fixed order: databases first, then buckets,
 * then the data and config trees. The containers are restarted in a finally block, so they come
 * back up even when a step throws. Databases are loaded into the instance's own Postgres
 * container, or into the shared one if it has none. Buckets are copied into the instance's own
 * MinIO container, or uploaded through the SDK.
 */
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Logging;
using Minio;
using Minio.DataModel.Args;

namespace MelneVex.Platform.Services.Services;

public sealed class AppBackupRestoreService : IAppBackupRestoreService
{
    private readonly IAppBackupInstanceLocator _locator;
    private readonly IInstancePathResolver _paths;
    private readonly IDockerRuntimeService _docker;
    private readonly ILogger<AppBackupRestoreService> _logger;

    public AppBackupRestoreService(
        IAppBackupInstanceLocator locator, IInstancePathResolver paths,
        IDockerRuntimeService docker, ILogger<AppBackupRestoreService> logger)
    {
        _locator = locator;
        _paths = paths;
        _docker = docker;
        _logger = logger;
    }

    /// <summary>
    /// Returns the human-readable step log only when every part succeeds. On failure the containers
    /// are still restarted and the exception reaches the caller.
    /// </summary>
    public async Task<List<string>> RestoreAsync(string instanceId, string snapshotDir, IProgress<string> progress, CancellationToken ct)
    {
        // Both checks run before any container is touched, so a wrong path leaves the instance
        // running.
        if (!Directory.Exists(snapshotDir))
            throw new ArgumentException($"Snapshot directory not found: {snapshotDir}");
        if (!File.Exists(Path.Combine(snapshotDir, "manifest.json")))
            throw new ArgumentException($"Not an MelneVex app backup snapshot (no manifest.json): {snapshotDir}");

        var steps = new List<string>();
        var containers = await _locator.ListInstanceContainersAsync(instanceId);
        // With no containers there is nothing to stop or restart, so an instance that has not been
        // installed is rejected here.
        if (containers.Count == 0)
            throw new ArgumentException($"Instance {instanceId} has no containers — install the app before restoring.");

        steps.Add($"Stopping {containers.Count} containers");
        foreach (var c in containers)
        {
            // A failed stop is only logged. The restore goes on even if that container is still
            // running.
            try { await _docker.StopContainerAsync(c.Id, 15, ct); }
            catch (Exception ex) { _logger.LogWarning(ex, "Stop failed for {Container}", c.Name); }
        }

        // Everything inside this try runs with the containers stopped, except an own Postgres
        // container that the database step starts. The finally below restarts them whatever
        // happens here.
        try
        {
            // -- Postgres (sql.gz → docker cp + drop/create + psql) ------------
            var pgDir = Path.Combine(snapshotDir, "postgres");
            if (Directory.Exists(pgDir))
            {
                var composeDir = await _paths.GetComposeDirAsync(instanceId);
                // The .env supplies the database-to-slot and slot-to-user maps used below. Missing
                // entries fall back to an empty string.
                var env = AppBackupEnvFileReader.Read(Path.Combine(composeDir, ".env"));
                foreach (var file in Directory.GetFiles(pgDir, "*.sql.gz"))
                {
                    var name = Path.GetFileName(file);
                    // The database name is the file name without its double extension. For
                    // example, "shop.sql.gz" gives "shop".
                    var db = name.EndsWith(".sql.gz", StringComparison.Ordinal)
                        ? name[..^".sql.gz".Length]
                        : Path.GetFileNameWithoutExtension(name);
                    // Recover the user→database mapping from .env so multi-
                    // tenant restore can regrant the right owner.
                    var pgUser = env.PgSlotByDatabase.GetValueOrDefault(db, "");
                    // Two lookups lead to the owner: the database gives a slot, and the slot gives
                    // a user. If either key is missing the owner stays empty, and
                    // RestoreDatabaseAsync then skips the ALTER OWNER and GRANT step.
                    var pgUserOwner = env.PgUserBySlot.GetValueOrDefault(pgUser, "");
                    progress?.Report($"Restoring database {db}");
                    await RestoreDatabaseAsync(instanceId, db, file, pgUserOwner, ct);
                    steps.Add($"Restored database {db}" + (pgUserOwner.Length > 0 ? $" (owner {pgUserOwner})" : ""));
                }
            }

            // -- MinIO (files → container cp or SDK PUTs) ----------------------
            var minioRoot = Path.Combine(snapshotDir, "minio");
            if (Directory.Exists(minioRoot))
            {
                var composeDir = await _paths.GetComposeDirAsync(instanceId);
                // The .env is read again here because the Postgres block may not have run. This
                // copy provides the MinIO endpoint and credentials for the SDK path.
                var env = AppBackupEnvFileReader.Read(Path.Combine(composeDir, ".env"));
                // Each direct subfolder of minio is one bucket, named after the folder.
                foreach (var bucketDir in Directory.GetDirectories(minioRoot))
                {
                    var bucket = Path.GetFileName(bucketDir);
                    progress?.Report($"Restoring bucket {bucket}");
                    await RestoreBucketAsync(instanceId, bucket, bucketDir, env, ct);
                    steps.Add($"Restored bucket {bucket}");
                }
            }

            // -- Instance dir (data/config trees) ------------------------------
            var instanceRoot = await _paths.GetInstanceRootAsync(instanceId);
            // Files are copied over the live tree with overwrite. Files that are in the instance
            // but not in the snapshot are kept.
            foreach (var sub in new[] { "data", "config" })
            {
                var src = Path.Combine(snapshotDir, "instance", sub);
                if (!Directory.Exists(src)) continue;
                progress?.Report($"Restoring instance {sub}/");
                CopyHelper.CopyDirectory(src, Path.Combine(instanceRoot, sub));
                steps.Add($"Restored instance {sub}/");
            }
        }
        finally
        {
            // This runs on success and on failure alike. A container that fails to start is only
            // logged, so a start error never hides an exception from the restore.
            steps.Add("Restarting containers");
            foreach (var c in containers)
            {
                try { await _docker.StartContainerAsync(c.Id, CancellationToken.None); }
                catch (Exception ex) { _logger.LogWarning(ex, "Start failed for {Container}", c.Name); }
            }
        }

        return steps;
    }

    /// <summary>
    /// Postgres restore steps:
    ///   1. DROP & CREATE the target database (fresh schema),
    ///   2. ALTER DATABASE … OWNER + GRANT on the public schema for the
    ///      recovered per-user PG login (so the app can read/write after restore),
    ///   3. docker cp the .sql.gz dump into the Postgres container and stream it
    ///      with `gunzip -c … | psql -v ON_ERROR_STOP=1 -d &lt;db&gt;`.
    /// </summary>
    private async Task RestoreDatabaseAsync(string instanceId, string database, string dumpPath, string ownerRole, CancellationToken ct)
    {
        // The instance's own Postgres container takes priority. Only when it has none does the
        // shared one get used.
        var own = await _locator.FindOwnInfraContainerAsync(instanceId, "postgres");
        var pg = own
                 ?? await _locator.FindSharedInfraContainerAsync("postgres")
                 ?? throw new InvalidOperationException("No postgres container found to restore into.");
        // The instance's own Postgres container was stopped with the others, so it has to be
        // running again, and accepting connections, before anything can be run inside it.
        if (own is not null)
        {
            await _docker.StartContainerAsync(own.Id, ct);
            await _docker.ExecAsync(own.Id,
                "sh -c 'for i in $(seq 30); do pg_isready -U postgres -q && break; sleep 1; done'", ct);
        }

        // Both values are put into shell commands, so any character outside letters, digits, "_",
        // "." and "-" stops the restore before anything is dropped. An empty owner passes the
        // check.
        AppBackupSliceCollector.EnsureSafeShellToken(database, "database name");
        AppBackupSliceCollector.EnsureSafeShellToken(ownerRole, "owner role");

        // 1. Drop + create
        await _docker.ExecAsync(pg.Id,
            $"sh -c 'dropdb -U postgres --if-exists {database}'", ct);
        // The dropdb call uses --if-exists, so a database that is missing on the target server
        // does not stop the create.
        await _docker.ExecAsync(pg.Id,
            $"sh -c 'createdb -U postgres {database}'", ct);

        // 2. Ensure the per-app PG user owns the database + has full access on public schema
        if (ownerRole.Length > 0)
        {
            await _docker.ExecAsync(pg.Id,
                $"sh -c \"psql -U postgres -d {database} -c 'ALTER DATABASE {database} OWNER TO {ownerRole}' " +
                $"-c 'GRANT ALL ON SCHEMA public TO {ownerRole}'\"", ct);
        }

        // 3. copy the dump in and run it through gunzip → psql with ON_ERROR_STOP=1
        var copied = await _docker.CopyToContainerAsync(dumpPath, pg.Id, "/tmp/melnevex_restore.sql.gz", ct);
        // At this point the database has already been dropped and recreated empty. If the copy
        // fails, that empty database is left in place.
        if (!copied)
            throw new InvalidOperationException($"docker cp of dump into {pg.Name} failed");
        try
        {
            // With ON_ERROR_STOP, psql stops at the first failing statement. Because stderr is
            // merged and only the last 20 lines are kept, the error text ends up in psqlOut.
            var psqlOut = await _docker.ExecAsync(pg.Id,
                $"sh -c 'if gunzip -t /tmp/melnevex_restore.sql.gz >/dev/null 2>&1; then gunzip -c /tmp/melnevex_restore.sql.gz | psql -U postgres -d {database} -v ON_ERROR_STOP=1 " +
                "2>&1 | tail -20; else echo ERROR: dump failed to decompress; fi'", ct);
            // The match ignores case, so any "error" text in the kept tail fails the restore,
            // including text inside restored data that psql echoes.
            if (psqlOut.Contains("ERROR", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"psql restore reported errors: {psqlOut}");
        }
        finally
        {
            // The temp dump is removed even when psql failed.
            await _docker.ExecAsync(pg.Id, "rm -f /tmp/melnevex_restore.sql.gz", ct);
        }
    }

    private async Task RestoreBucketAsync(
        string instanceId, string bucket, string bucketDir, AppBackupEnvFile env, CancellationToken ct)
    {
        var own = await _locator.FindOwnInfraContainerAsync(instanceId, "minio");
        if (own is not null)
        {
            // Combining with "." and trimming the dot gives the bucket folder with a trailing
            // separator; for example, ".../minio/photos" becomes ".../minio/photos/". It is copied
            // into /data/ of the instance's own MinIO container without clearing first.
            var ok = await _docker.CopyToContainerAsync(Path.Combine(bucketDir, ".").TrimEnd('.'), own.Id, "/data/", ct);
            if (!ok) throw new InvalidOperationException($"docker cp into {own.Name}:/data/ failed");
            return;
        }

        // The .env endpoint may name a shared service host. It is rewritten to loopback because
        // this code talks to MinIO from the host.
        var endpointUrl = InfraEndpointRewriter.Rewrite(env.MinioEndpoint);
        var (host, port, secure) = AppBackupSliceCollector.ParseEndpoint(endpointUrl);
        IMinioClient minio = new MinioClient()
            .WithEndpoint(host, port)
            .WithCredentials(env.MinioAccessKey, env.MinioSecretKey)
            .WithSSL(secure)
            .Build();

        // Clear the target bucket first (restore behaves as replacement).
        var toRemove = new List<string>();
        // Every existing key is gathered first and then removed in one batch, so after the upload
        // the bucket holds only the snapshot's objects.
        await foreach (var item in minio.ListObjectsEnumAsync(
            new ListObjectsArgs().WithBucket(bucket).WithRecursive(true), ct))
            toRemove.Add(item.Key);
        if (toRemove.Count > 0)
            await minio.RemoveObjectsAsync(new RemoveObjectsArgs().WithBucket(bucket).WithObjects(toRemove), ct);

        foreach (var file in Directory.EnumerateFiles(bucketDir, "*", SearchOption.AllDirectories))
        {
            // Object keys are paths relative to the bucket folder with "/" separators. For
            // example, "a\\b.png" on Windows becomes "a/b.png".
            var key = Path.GetRelativePath(bucketDir, file).Replace('\\', '/');
            await minio.PutObjectAsync(new PutObjectArgs()
                .WithBucket(bucket).WithObject(key).WithFileName(file)
                .WithContentType("application/octet-stream"), ct);
        }
    }
}
