/*
 * IAppObjectStore with the package blobs in a MinIO bucket and their metadata in the app_packages
 * table of the control-plane database (SQLite or PostgreSQL, see AppPackageSchema). Objects are
 * keyed {appId}/{version}/package{ext}; the app icon lives at {appId}/icon. An upload reads the
 * package's manifest for its id and version, refuses a version that is already stored, and
 * becomes the app's current version.
 */
using System.Data.Common;
using System.Security.Cryptography;
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Minio;
using Minio.DataModel.Args;
using Minio.Exceptions;

namespace MelneVex.Platform.Services.AppStore;

/// <summary>
/// Versioned app package storage in MinIO with a relational catalogue.
/// </summary>
public sealed class AppObjectStore : IAppObjectStore
{
    private const string Columns =
        "id, app_id, version, sha256, size_bytes, manifest, is_current, minio_key, source, uploaded_by, uploaded_at";

    private readonly PackageParser _parser;
    private readonly ILogger<AppObjectStore> _logger;
    private readonly string _connectionString;
    private readonly string _bucket;
    private readonly Lazy<IMinioClient> _minio;

    public AppObjectStore(PackageParser parser, IConfiguration config, ILogger<AppObjectStore> logger)
    {
        _parser = parser;
        _logger = logger;
        _connectionString = config.GetConnectionString("DefaultConnection")
            ?? config["DATABASE_URL"]
            ?? "Data Source=/data/melnevex-controlplane.db";
        _bucket = config["AppStore:ObjectStore:Bucket"] ?? "melnevex-app-packages";
        var endpoint = config["AppStore:ObjectStore:Endpoint"] ?? "127.0.0.1:9000";
        var accessKey = config["AppStore:ObjectStore:AccessKey"];
        var secretKey = config["AppStore:ObjectStore:SecretKey"];
        var useSsl = bool.TryParse(config["AppStore:ObjectStore:UseSsl"], out var ssl) && ssl;
        _minio = new Lazy<IMinioClient>(() => new MinioClient()
            .WithEndpoint(endpoint)
            .WithCredentials(
                accessKey ?? PlatformSecrets.ResolveMinioRootUser(config, logger),
                secretKey ?? PlatformSecrets.ResolveMinioRootPassword(config, logger))
            .WithSSL(useSsl)
            .Build());
    }

    public async Task EnsureBucketAsync(CancellationToken ct = default)
    {
        await AppPackageSchema.EnsureSchemaAsync(_connectionString, _logger, ct);
        var minio = _minio.Value;
        if (!await minio.BucketExistsAsync(new BucketExistsArgs().WithBucket(_bucket), ct))
        {
            await minio.MakeBucketAsync(new MakeBucketArgs().WithBucket(_bucket), ct);
            _logger.LogInformation("[AppObjectStore] created bucket {Bucket}", _bucket);
        }
    }

    public async Task<AppPackage> UploadAsync(Stream tarball, string uploadedBy, string source, CancellationToken ct = default)
    {
        using var buffer = new MemoryStream();
        await tarball.CopyToAsync(buffer, ct);
        var bytes = buffer.ToArray();
        var ext = SniffExtension(bytes);

        // PackageParser reads manifests from files, so the upload is staged in a temp file.
        var staged = Path.Combine(Path.GetTempPath(), $"melnevex-upload-{Guid.NewGuid():N}{ext}");
        AppManifest? manifest;
        string manifestJson;
        try
        {
            await File.WriteAllBytesAsync(staged, bytes, ct);
            manifest = await _parser.ReadManifestAsync(staged);
            manifestJson = manifest is null ? "" : System.Text.Json.JsonSerializer.Serialize(manifest);
        }
        finally
        {
            File.Delete(staged);
        }
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.AppId) || string.IsNullOrWhiteSpace(manifest.Version))
            throw new PackageValidationException("Package has no readable manifest.json with appId and version.",
                new List<string> { "manifest.json missing or without appId/version" }, new List<string>());

        if (await GetVersionAsync(manifest.AppId, manifest.Version, ct) is not null)
            throw new AppVersionAlreadyExistsException(manifest.AppId, manifest.Version);

        var key = $"{manifest.AppId}/{manifest.Version}/package{ext}";
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        using (var upload = new MemoryStream(bytes))
        {
            await _minio.Value.PutObjectAsync(new PutObjectArgs()
                .WithBucket(_bucket).WithObject(key)
                .WithStreamData(upload).WithObjectSize(bytes.Length)
                .WithContentType(ext == ".zip" ? "application/zip" : ext == ".tar.gz" ? "application/gzip" : "application/x-tar"), ct);
        }

        await using var conn = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            await using (var clear = conn.CreateCommand())
            {
                clear.Transaction = tx;
                clear.CommandText = $"UPDATE app_packages SET is_current = {False} WHERE app_id = @app";
                clear.AddWithValue("@app", manifest.AppId);
                await clear.ExecuteNonQueryAsync(ct);
            }
            await using (var insert = conn.CreateCommand())
            {
                insert.Transaction = tx;
                insert.CommandText = IsSqlite
                    ? "INSERT INTO app_packages (app_id, version, sha256, size_bytes, manifest, is_current, minio_key, source, uploaded_by) VALUES (@app, @ver, @sha, @size, @manifest, 1, @key, @source, @by)"
                    : "INSERT INTO app_packages (app_id, version, sha256, size_bytes, manifest, is_current, minio_key, source, uploaded_by) VALUES (@app, @ver, @sha, @size, CAST(@manifest AS jsonb), true, @key, @source, @by)";
                insert.AddWithValue("@app", manifest.AppId);
                insert.AddWithValue("@ver", manifest.Version);
                insert.AddWithValue("@sha", sha);
                insert.AddWithValue("@size", (long)bytes.Length);
                insert.AddWithValue("@manifest", manifestJson);
                insert.AddWithValue("@key", key);
                insert.AddWithValue("@source", source);
                insert.AddWithValue("@by", uploadedBy);
                await insert.ExecuteNonQueryAsync(ct);
            }
            await tx.CommitAsync(ct);
        }
        _logger.LogInformation("[AppObjectStore] stored {App} v{Version} ({Bytes} bytes) as {Key}",
            manifest.AppId, manifest.Version, bytes.Length, key);
        return (await GetVersionAsync(manifest.AppId, manifest.Version, ct))!;
    }

    public async Task<Stream> DownloadVersionAsync(string appId, string version, CancellationToken ct = default)
    {
        var package = await GetVersionAsync(appId, version, ct)
            ?? throw new FileNotFoundException($"Version {version} of app {appId} is not stored.");
        return await DownloadObjectAsync(package.MinioKey, ct);
    }

    public async Task<Stream> DownloadCurrentAsync(string appId, CancellationToken ct = default)
    {
        var package = await GetCurrentAsync(appId, ct)
            ?? throw new FileNotFoundException($"App {appId} has no current package.");
        return await DownloadObjectAsync(package.MinioKey, ct);
    }

    public async Task<AppPackage?> GetVersionAsync(string appId, string version, CancellationToken ct = default) =>
        (await QueryAsync("WHERE app_id = @app AND version = @ver", ct, ("@app", appId), ("@ver", version))).FirstOrDefault();

    public async Task<AppPackage?> GetCurrentAsync(string appId, CancellationToken ct = default) =>
        (await QueryAsync($"WHERE app_id = @app AND is_current = {True}", ct, ("@app", appId))).FirstOrDefault();

    public async Task<IReadOnlyList<AppPackage>> ListVersionsAsync(string appId, CancellationToken ct = default) =>
        await QueryAsync("WHERE app_id = @app ORDER BY uploaded_at DESC, id DESC", ct, ("@app", appId));

    public async Task<IReadOnlyList<AppSummary>> ListAppsAsync(CancellationToken ct = default) =>
        (await QueryAsync($"WHERE is_current = {True} ORDER BY app_id", ct))
            .Select(p => new AppSummary(p.AppId, p))
            .ToList();

    public async Task<DeleteAppResult> DeleteAppAsync(string appId, CancellationToken ct = default)
    {
        var removedObjects = 0;
        var keys = new List<string>();
        await foreach (var item in _minio.Value.ListObjectsEnumAsync(
                           new ListObjectsArgs().WithBucket(_bucket).WithPrefix(appId + "/").WithRecursive(true), ct))
        {
            keys.Add(item.Key);
        }
        foreach (var key in keys)
        {
            await _minio.Value.RemoveObjectAsync(new RemoveObjectArgs().WithBucket(_bucket).WithObject(key), ct);
            removedObjects++;
        }

        await using var conn = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM app_packages WHERE app_id = @app";
        cmd.AddWithValue("@app", appId);
        var rows = await cmd.ExecuteNonQueryAsync(ct);
        _logger.LogInformation("[AppObjectStore] deleted {App}: {Rows} row(s), {Objects} object(s)", appId, rows, removedObjects);
        return new DeleteAppResult(rows, removedObjects);
    }

    public async Task<bool> DeleteVersionAsync(string appId, string version, CancellationToken ct = default)
    {
        var package = await GetVersionAsync(appId, version, ct);
        if (package is null) return false;
        await _minio.Value.RemoveObjectAsync(new RemoveObjectArgs().WithBucket(_bucket).WithObject(package.MinioKey), ct);

        await using var conn = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "DELETE FROM app_packages WHERE id = @id";
            cmd.AddWithValue("@id", package.Id);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        if (package.IsCurrent)
        {
            // The newest remaining version takes over as current.
            var next = (await ListVersionsAsync(appId, ct)).FirstOrDefault();
            if (next is not null)
            {
                await using var promote = conn.CreateCommand();
                promote.CommandText = $"UPDATE app_packages SET is_current = {True} WHERE id = @id";
                promote.AddWithValue("@id", next.Id);
                await promote.ExecuteNonQueryAsync(ct);
            }
        }
        return true;
    }

    public async Task<(Stream Content, string ContentType)> GetIconAsync(string appId, CancellationToken ct = default)
    {
        // A missing icon, or an object store that can't be reached, yields a null stream so the
        // caller can fall back to the icon file of the package folder.
        try
        {
            var stat = await _minio.Value.StatObjectAsync(new StatObjectArgs().WithBucket(_bucket).WithObject(IconKey(appId)), ct);
            return (await DownloadObjectAsync(IconKey(appId), ct), stat.ContentType);
        }
        catch (Exception ex) when (ex is MinioException or HttpRequestException or IOException)
        {
            _logger.LogDebug(ex, "[AppObjectStore] no stored icon for {App}", appId);
            return (null!, "");
        }
    }

    public async Task SetIconAsync(string appId, Stream content, long sizeBytes, string contentType, CancellationToken ct = default)
    {
        await _minio.Value.PutObjectAsync(new PutObjectArgs()
            .WithBucket(_bucket).WithObject(IconKey(appId))
            .WithStreamData(content).WithObjectSize(sizeBytes)
            .WithContentType(contentType), ct);
    }

    public async Task<bool> RemoveIconAsync(string appId, CancellationToken ct = default)
    {
        try
        {
            await _minio.Value.StatObjectAsync(new StatObjectArgs().WithBucket(_bucket).WithObject(IconKey(appId)), ct);
        }
        catch (MinioException)
        {
            return false;
        }
        await _minio.Value.RemoveObjectAsync(new RemoveObjectArgs().WithBucket(_bucket).WithObject(IconKey(appId)), ct);
        return true;
    }

    private bool IsSqlite => ControlPlaneDatabase.IsSqlite(_connectionString);
    private string True => IsSqlite ? "1" : "true";
    private string False => IsSqlite ? "0" : "false";

    private static string IconKey(string appId) => $"{appId}/icon";

    private async Task<Stream> DownloadObjectAsync(string key, CancellationToken ct)
    {
        var result = new MemoryStream();
        await _minio.Value.GetObjectAsync(new GetObjectArgs()
            .WithBucket(_bucket).WithObject(key)
            .WithCallbackStream(async (stream, token) => await stream.CopyToAsync(result, token)), ct);
        result.Position = 0;
        return result;
    }

    private async Task<List<AppPackage>> QueryAsync(string where, CancellationToken ct, params (string Name, object Value)[] parameters)
    {
        await using var conn = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {Columns} FROM app_packages {where}";
        foreach (var (name, value) in parameters) cmd.AddWithValue(name, value);
        var result = new List<AppPackage>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) result.Add(ReadRow(reader));
        return result;
    }

    private static AppPackage ReadRow(DbDataReader r) => new(
        Id: Convert.ToInt64(r.GetValue(0)),
        AppId: r.GetString(1),
        Version: r.GetString(2),
        Sha256: r.GetString(3),
        SizeBytes: Convert.ToInt64(r.GetValue(4)),
        ManifestJson: r.IsDBNull(5) ? null : r.GetValue(5).ToString(),
        IsCurrent: Convert.ToBoolean(r.GetValue(6)),
        MinioKey: r.GetString(7),
        Source: r.GetString(8),
        UploadedBy: r.GetString(9),
        UploadedAt: r.GetValue(10) switch
        {
            DateTime dt => new DateTimeOffset(DateTime.SpecifyKind(dt, DateTimeKind.Utc)),
            DateTimeOffset dto => dto,
            var other => DateTimeOffset.Parse(other.ToString()!, null, System.Globalization.DateTimeStyles.AssumeUniversal),
        });

    /// <summary>Archive extension from the leading magic bytes (zip, gzip, else plain tar).</summary>
    private static string SniffExtension(byte[] bytes)
    {
        if (bytes.Length >= 4 && bytes[0] == 'P' && bytes[1] == 'K' && bytes[2] == 3 && bytes[3] == 4) return ".zip";
        if (bytes.Length >= 2 && bytes[0] == 0x1F && bytes[1] == 0x8B) return ".tar.gz";
        return ".tar";
    }
}
