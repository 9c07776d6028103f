/*
 * Builds a staging folder for one app instance, either through the app's own backup endpoint or
 * from its Postgres databases, MinIO buckets and data and config folders. CollectAsync reads the
 * instance's .env to choose the mode. It then runs the dump, export and copy helpers in order and
 * finishes by writing manifest.json. In endpoint mode only the artifact the app returns is stored.
 * A database or bucket failure aborts the whole collection, while a missing instance root only
 * adds a warning. EnsureSafeShellToken and ParseEndpoint are also used by the restore service.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using MelneVex.Platform.Services.Container;
using Microsoft.Extensions.Logging;
using Minio;
using Minio.DataModel.Args;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Outcome of collecting one instance's backup slices into a staging directory.
/// </summary>
public sealed record AppBackupCollectionResult(
    string StagingDir,
    long TotalBytes,
    List<string> Warnings,
    List<(string Name, string Detail)> Steps);

public sealed class AppBackupSliceCollector : IAppBackupSliceCollector
{
    /// <summary>
    /// Allows only letters, digits, "_", "." and "-". Because of the "*", an empty string also
    /// matches.
    /// </summary>
    private static readonly Regex SafeShellToken = new("^[A-Za-z0-9_.-]*$", RegexOptions.CultureInvariant);

    private readonly IAppBackupInstanceLocator _locator;
    private readonly IInstancePathResolver _paths;
    private readonly IDockerRuntimeService _docker;
    private readonly IInstalledAppsService _installedApps;
    private readonly IHttpClientFactory _http;
    private readonly ILogger<AppBackupSliceCollector> _logger;

    public AppBackupSliceCollector(
        IAppBackupInstanceLocator locator,
        IInstancePathResolver paths,
        IDockerRuntimeService docker,
        IInstalledAppsService installedApps,
        IHttpClientFactory http,
        ILogger<AppBackupSliceCollector> logger)
    {
        _locator = locator;
        _paths = paths;
        _docker = docker;
        _installedApps = installedApps;
        _http = http;
        _logger = logger;
    }

    /// <summary>
    /// TotalBytes is the size of every file under the staging folder, manifest included. In
    /// endpoint mode it is only the artifact size.
    /// </summary>
    public async Task<AppBackupCollectionResult> CollectAsync(string instanceId, string stagingDir, CancellationToken ct)
    {
        Directory.CreateDirectory(stagingDir);
        var warnings = new List<string>();
        var steps = new List<(string, string)>();

        var composeDir = await _paths.GetComposeDirAsync(instanceId);
        var env = AppBackupEnvFileReader.Read(Path.Combine(composeDir, ".env"));

        // -- Endpoint mode: the app owns its backup logic ----------------------
        var endpoint = env.BackupEndpoint;
        // When the .env names a backup endpoint, nothing else is collected and no manifest.json is
        // written.
        if (endpoint is not null)
        {
            var zipSize = await CollectEndpointArchiveAsync(instanceId, endpoint, stagingDir, ct);
            steps.Add(("endpoint", $"{endpoint} → app-backup.artifact ({zipSize} bytes)"));
            return new AppBackupCollectionResult(stagingDir, zipSize, warnings, steps);
        }

        // -- Postgres ----------------------------------------------------------
        foreach (var db in env.PgDatabases)
        {
            try
            {
                var file = Path.Combine(stagingDir, "postgres", $"{db}.sql.gz");
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                await DumpPostgresAsync(instanceId, db, file, ct);
                steps.Add(("postgres", $"pg_dump {db} → {Path.GetFileName(file)}"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "pg_dump failed for {Instance}/{Db}", instanceId, db);
                // The exception is wrapped with the database name and rethrown, so one failed dump
                // ends the whole collection.
                throw new InvalidOperationException($"PostgreSQL dump of '{db}' failed: {ex.Message}", ex);
            }
        }

        // -- MinIO ---------------------------------------------------------------
        foreach (var bucket in env.MinioBuckets)
        {
            try
            {
                var dest = Path.Combine(stagingDir, "minio", bucket);
                var (mode, objCount) = await ExportBucketAsync(instanceId, bucket, dest, env, ct);
                steps.Add(("minio", $"{bucket}: {objCount} objects ({mode})"));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MinIO export failed for {Instance}/{Bucket}", instanceId, bucket);
                // A bucket failure ends the collection in the same way as a failed dump.
                throw new InvalidOperationException($"MinIO export of bucket '{bucket}' failed: {ex.Message}", ex);
            }
        }

        // -- Instance tree (config + data) ---------------------------------------
        var instanceRoot = await _paths.GetInstanceRootAsync(instanceId);
        if (Directory.Exists(instanceRoot))
        {
            var instanceDest = Path.Combine(stagingDir, "instance");
            foreach (var sub in new[] { "data", "config" })
            {
                var src = Path.Combine(instanceRoot, sub);
                if (!Directory.Exists(src)) continue;
                CopyHelper.CopyDirectory(src, Path.Combine(instanceDest, sub));
                steps.Add(("instance-dir", $"copied {sub}/"));
            }
        }
        else
        {
            // A missing instance root is not fatal. The backup goes on without the instance
            // folder.
            warnings.Add($"instance root not found: {instanceRoot}");
        }

        // -- Manifest --------------------------------------------------------------
        var manifest = new
        {
            format = "melnevex-app-backup/1",
            instanceId,
            collectedAtUtc = DateTime.UtcNow,
            postgresDatabases = env.PgDatabases,
            minioBuckets = env.MinioBuckets,
            level = env.BackupEndpoint is not null ? 2 : 0,
            preHookRan = env.BackupPreCommand is not null
        };
        // The manifest records which databases and buckets were listed in .env. Level is 2 when an
        // endpoint is set and 0 otherwise. preHookRan only shows whether a pre-command is
        // configured.
        await File.WriteAllTextAsync(
            Path.Combine(stagingDir, "manifest.json"),
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }), ct);

        var total = Directory.EnumerateFiles(stagingDir, "*", SearchOption.AllDirectories)
            .Sum(f => new FileInfo(f).Length);
        return new AppBackupCollectionResult(stagingDir, total, warnings, steps);
    }

    // -- Postgres: pg_dump | gzip inside the container, docker cp out -----------

    private async Task DumpPostgresAsync(string instanceId, string database, string outputPath, CancellationToken ct)
    {
        // Shared-apps mode uses the central melnevex-postgres container.
        var own = await _locator.FindOwnInfraContainerAsync(instanceId, "postgres");
        // The container is chosen the same way as on restore: the instance's own first, then the
        // shared one.
        var pg = own
                 ?? await _locator.FindSharedInfraContainerAsync("postgres")
                 ?? throw new InvalidOperationException("Neither an own postgres container nor the shared melnevex-postgres was found.");

        // The shared container is dumped as 'postgres'; an own container uses
        // its POSTGRES_USER (falling back to 'postgres').
        var pgUser = pg.Name.Contains("melnevex-postgres", StringComparison.OrdinalIgnoreCase)
            ? "postgres"
            : await ReadContainerEnvAsync(pg.Id, "POSTGRES_USER", "postgres");

        // Both values are placed inside a single-quoted sh -c string, and the check runs before
        // the first exec.
        EnsureSafeShellToken(pgUser, "database user");
        EnsureSafeShellToken(database, "database name");

        // Dump and gzip into a temp file inside the container, then docker cp out.
        await _docker.ExecAsync(pg.Id,
            $"sh -c 'pg_dump -U {pgUser} -d {database} --no-password | gzip > /tmp/melnevex_dump.sql.gz'", ct);

        // If the file is missing, "|| echo 0" makes the output "0". A zero or unparsable size
        // aborts the dump before the copy.
        var size = await _docker.ExecAsync(pg.Id, "stat -c %s /tmp/melnevex_dump.sql.gz 2>/dev/null || echo 0", ct);
        if (!long.TryParse(size.Trim(), out var bytes) || bytes == 0)
            throw new InvalidOperationException($"pg_dump produced an empty file for database '{database}'");

        try
        {
            var copied = await _docker.CopyFromContainerAsync(pg.Id, "/tmp/melnevex_dump.sql.gz", outputPath, ct);
            if (!copied)
                throw new InvalidOperationException($"docker cp failed for {pg.Name}:/tmp/melnevex_dump.sql.gz");
        }
        finally
        {
            // The temp file inside the container is removed even when docker cp fails.
            await _docker.ExecAsync(pg.Id, "rm -f /tmp/melnevex_dump.sql.gz", ct);
        }
    }

    private async Task<string> ReadContainerEnvAsync(string containerId, string key, string fallback)
    {
        // This call uses CancellationToken.None, so the caller's token cannot cancel it. If the
        // variable is unset or empty, the fallback is returned.
        var raw = await _docker.ExecAsync(containerId,
            $"printenv {key} 2>/dev/null || echo ''", CancellationToken.None);
        var trimmed = raw.Trim();
        return trimmed.Length == 0 ? fallback : trimmed;
    }

    /// <summary>
    /// A null value passes without a check and is returned as is. For example, "app_db-1" passes,
    /// while "a b" or "x;y" throws ArgumentException.
    /// </summary>
    internal static string EnsureSafeShellToken(string value, string what)
    {
        if (value is not null && !SafeShellToken.IsMatch(value))
            throw new ArgumentException($"Unsafe {what}: {value}");
        return value!;
    }

    // -- MinIO: container cp when container-managed, SDK otherwise ---------------

    private async Task<(string mode, int objectCount)> ExportBucketAsync(
        string instanceId, string bucket, string targetDir, AppBackupEnvFile env, CancellationToken ct)
    {
        var own = await _locator.FindOwnInfraContainerAsync(instanceId, "minio");
        if (own is not null)
        {
            Directory.CreateDirectory(targetDir);
            // The whole /data/ tree of the instance's MinIO container is copied into this bucket's
            // folder. Since no objects are counted, -1 is returned, and the step reads "-1 objects
            // (container-copy)".
            var ok = await _docker.CopyFromContainerAsync(own.Id, $"/data/.", targetDir, ct);
            if (!ok) throw new InvalidOperationException($"docker cp failed for {own.Name}:/data/.");
            return ("container-copy", -1);
        }

        Directory.CreateDirectory(targetDir);
        var endpointUrl = InfraEndpointRewriter.Rewrite(env.MinioEndpoint);
        var (host, port, secure) = ParseEndpoint(endpointUrl);
        IMinioClient minio = new MinioClient()
            .WithEndpoint(host, port)
            .WithCredentials(env.MinioAccessKey, env.MinioSecretKey)
            .WithSSL(secure)
            .Build();

        var count = 0;
        await foreach (var item in minio.ListObjectsEnumAsync(
            new ListObjectsArgs().WithBucket(bucket).WithRecursive(true), ct))
        {
            // Each key is turned into a local path that must stay inside targetDir. A key that
            // climbs out with ".." aborts the export.
            var dest = ResolveInsideDirectory(targetDir, item.Key.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            await minio.GetObjectAsync(new GetObjectArgs()
                .WithBucket(bucket).WithObject(item.Key)
                .WithCallbackStream(stream => CopyHelper.WriteStreamToFile(stream, dest)), ct);
            count++;
        }
        return ("sdk", count);
    }

    private static string ResolveInsideDirectory(string baseDir, string relative)
    {
        var root = Path.GetFullPath(baseDir);
        // The trailing separator prevents a sibling folder from matching. For example, with root
        // "/s/b", "/s/b2/x" fails the "/s/b/" prefix test, while "/s/b/x" passes.
        var rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, relative));
        if (!full.StartsWith(rootPrefix, StringComparison.Ordinal))
            throw new InvalidOperationException($"Object key resolves outside the export directory: {relative}");
        return full;
    }

    internal static (string Host, int Port, bool Secure) ParseEndpoint(string endpoint)
    {
        // new Uri throws on a relative or malformed string. If no port is given, the scheme's
        // default is used (80 for http, 443 for https), and only "https" turns on SSL.
        var uri = new Uri(endpoint);
        return (uri.Host, uri.Port, string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase));
    }

    // -- Endpoint mode: POST to the app's own API, save the returned zip into staging ---

    private async Task<long> CollectEndpointArchiveAsync(string instanceId, string endpoint, string stagingDir, CancellationToken ct)
    {
        var records = await _installedApps.ListAsync(ct);
        // The app's published host port comes from the installed-apps record, so an instance
        // missing from that registry cannot use endpoint mode.
        var record = records.FirstOrDefault(i => i.InstanceId == instanceId)
                     ?? throw new InvalidOperationException($"Instance {instanceId} not found in the installed-apps registry.");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 30-minute limit is linked to the caller's token, so either one cancels the POST and
        // the download.
        timeout.CancelAfter(TimeSpan.FromMinutes(30));

        var client = _http.CreateClient("app-backup");
        using var response = await client.PostAsync(
            new Uri($"http://127.0.0.1:{record.HostPort}{endpoint}"), content: null, timeout.Token);
        // A non-success status throws before any artifact file is created.
        response.EnsureSuccessStatusCode();

        var path = Path.Combine(stagingDir, "app-backup.artifact");
        await using var fs = File.Create(path);
        // The response body is streamed to disk without being buffered, and the returned size is
        // read back from the file.
        await response.Content.CopyToAsync(fs, timeout.Token);
        return new FileInfo(path).Length;
    }
}
