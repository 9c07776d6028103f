/*
 * Describes backup destinations, checks each one's required fields, and stores them in the
 * app_backup_targets table, while each restic repository password lives in its own secrets file
 * named after the target's Id. Every public operation of AppBackupTargetStore first runs
 * EnsureSchemaAsync, which creates the table once per store instance, and then opens a fresh
 * connection for that call. Bind turns a target into named parameters shared by the insert and
 * update statements, and Map rebuilds a target from a result row. The password helpers and the
 * store never call each other, so keeping HasPassword and the secrets file in step is up to their
 * callers.
 */
using System.Data.Common;
using MelneVex.Platform.Services.AppStore;
using MelneVex.Platform.Services.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Services.AppBackup;

/// <summary>A configured backup destination.</summary>
public sealed class AppBackupTarget
{
    /// <summary>
    /// Each new instance gets a fresh Id here, and CreateAsync inserts whatever Id the object
    /// carries, so this value becomes the row's primary key unless the caller replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>local | smb | restic</summary>
    public string Type { get; set; } = "local";
    /// <summary>Local dir, UNC path (smb), or the restic repo path.</summary>
    public string? Path { get; set; }
    public string? RestUrl { get; set; }
    public string? RestUsername { get; set; }
    public string? S3Endpoint { get; set; }
    public string? S3AccessKey { get; set; }
    public string? S3SecretKey { get; set; }
    public string? S3Region { get; set; }
    public bool UsePathStyle { get; set; } = true;
    /// <summary>Retention — either keep-last or GFS.</summary>
    public int? KeepLast { get; set; }
    /// <summary>
    /// New targets start with 7 daily, 4 weekly and 3 monthly and leave KeepLast unset; targets
    /// read through Map take the stored values instead, NULLs included.
    /// </summary>
    public int? KeepDaily { get; set; } = 7;
    public int? KeepWeekly { get; set; } = 4;
    public int? KeepMonthly { get; set; } = 3;
    /// <summary>
    /// This is only a flag, written and read exactly as given; the password itself comes from
    /// AppBackupTargetSecrets.
    /// </summary>
    public bool HasPassword { get; set; }
    /// <summary>
    /// Set in UTC when the object is built; CreateAsync stores it, and UpdateAsync never changes
    /// created_at.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Validates the target's required fields for its type.</summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name)) throw new ArgumentException("Target name is required");
        // Type matching is exact and case-sensitive, so "Local" or "SMB" fall through to the
        // default branch and throw.
        switch (Type)
        {
            case "local" or "smb":
                if (string.IsNullOrWhiteSpace(Path))
                    throw new ArgumentException($"Target type '{Type}' requires Path");
                break;
            case "restic":
                // Any one of three shapes is enough. For example, Path "/srv/repo" with no
                // S3Endpoint counts as local. S3Endpoint with an empty Path fails both the s3 and
                // local checks and throws unless RestUrl is set. When RestUrl is set, no other
                // field is checked.
                var rest = !string.IsNullOrWhiteSpace(RestUrl);
                var s3 = !string.IsNullOrWhiteSpace(S3Endpoint) && !string.IsNullOrWhiteSpace(Path);
                var local = !string.IsNullOrWhiteSpace(Path) && string.IsNullOrWhiteSpace(S3Endpoint);
                if (!rest && !s3 && !local)
                    throw new ArgumentException(
                        "restic target requires RestUrl, or Path (local dir), or S3Endpoint+Path");
                break;
            default:
                throw new ArgumentException($"Unknown target type '{Type}' (local|smb|restic)");
        }
    }
}

/// <summary>
/// Restic repository password, kept out of app_backup_targets and stored as a
/// file in the canonical secrets store.
/// </summary>
public static class AppBackupTargetSecrets
{
    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens, so each target gets its own secret file
    /// name.
    /// </summary>
    public static string PasswordFileNameFor(Guid targetId) => $".appbackup-target-{targetId:N}-password";

    /// <summary>
    /// Existing password, or a fresh random one (base64) persisted to the canonical
    /// secrets file if the target has none yet.
    /// </summary>
    public static string ResolvePassword(
        IConfiguration config, Guid targetId, ILogger? logger = null)
    {
        var existing = PlatformSecrets.ReadCanonicalSecretFile(
            config, PasswordFileNameFor(targetId), logger);
        // A blank or whitespace-only stored value counts as missing and is replaced by a new
        // password.
        if (!string.IsNullOrWhiteSpace(existing)) return existing;
        // 32 bytes from the cryptographic generator encode to a 44-character base64 string that
        // ends in one '=' pad.
        var bytes = new byte[32];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        var b64 = Convert.ToBase64String(bytes);
        // The password is persisted before it is returned, so a later call for the same Id can
        // find it through the read above.
        PlatformSecrets.PersistSecretToCanonicalFile(
            config, PasswordFileNameFor(targetId), b64, logger);
        return b64;
    }

    /// <summary>
    /// Removes only the secrets file and leaves the table row alone, just as DeleteAsync leaves the
    /// file alone.
    /// </summary>
    public static void DeletePassword(IConfiguration config, Guid targetId, ILogger? logger = null)
        => PlatformSecrets.DeleteCanonicalSecretFile(
            config, PasswordFileNameFor(targetId), logger);
}

public interface IAppBackupTargetStore
{
    Task<AppBackupTarget> CreateAsync(AppBackupTarget t);
    Task<AppBackupTarget> UpdateAsync(AppBackupTarget t);
    Task DeleteAsync(Guid id);
    Task<AppBackupTarget?> GetAsync(Guid id);
    Task<List<AppBackupTarget>> ListAsync();
}

/// <summary>
/// DbCommand-based store for app_backup_targets. `has_password` records that a
/// target has a password configured; the value itself is not stored here.
/// </summary>
public sealed class AppBackupTargetStore : IAppBackupTargetStore
{
    /// <summary>
    /// Read once in the constructor; each operation opens its own connection from it.
    /// </summary>
    private readonly string _cs;
    private readonly ILogger<AppBackupTargetStore> _logger;
    /// <summary>
    /// Together with _initLock, this lets EnsureSchemaAsync finish its CREATE TABLE once per
    /// instance.
    /// </summary>
    private bool _initialized;
    private readonly SemaphoreSlim _initLock = new(1, 1);

    /// <summary>
    /// Throws when DefaultConnection is absent, so the store fails when it is built rather than on
    /// its first query.
    /// </summary>
    public AppBackupTargetStore(IConfiguration configuration, ILogger<AppBackupTargetStore> logger)
    {
        _cs = configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
        _logger = logger;
    }

    public async Task EnsureSchemaAsync()
    {
        // The fast path skips the semaphore once the table exists. The second check inside the
        // lock covers callers that queued up while another caller was creating the table.
        if (_initialized) return;
        await _initLock.WaitAsync();
        try
        {
            if (_initialized) return;
            await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
            // Column types depend on the engine: SQLite gets TEXT for the id and timestamp, with
            // datetime('now') as the default, while PostgreSQL gets UUID and TIMESTAMPTZ, with
            // now() as the default.
            var sqlite = ControlPlaneDatabase.IsSqlite(_cs);
            var idType = sqlite ? "TEXT" : "UUID";
            var ts = sqlite ? "TEXT" : "TIMESTAMPTZ";
            var now = sqlite ? "DEFAULT (datetime('now'))" : "DEFAULT now()";
            await using var cmd = conn.CreateCommand();
            // IF NOT EXISTS leaves an existing table as it is, so columns added to this statement
            // never reach databases created earlier.
            cmd.CommandText = $"""
                CREATE TABLE IF NOT EXISTS app_backup_targets (
                    id             {idType} PRIMARY KEY,
                    name           TEXT NOT NULL,
                    type           TEXT NOT NULL,
                    path           TEXT NULL,
                    rest_url       TEXT NULL,
                    rest_username  TEXT NULL,
                    s3_endpoint    TEXT NULL,
                    s3_access_key  TEXT NULL,
                    s3_secret_key  TEXT NULL,
                    s3_region      TEXT NULL,
                    use_path_style BOOLEAN NOT NULL DEFAULT true,
                    keep_last      INT NULL,
                    keep_daily     INT NULL,
                    keep_weekly    INT NULL,
                    keep_monthly   INT NULL,
                    has_password   BOOLEAN NOT NULL DEFAULT false,
                    created_at     {ts} NOT NULL {now}
                );
                """;
            await cmd.ExecuteNonQueryAsync();
            // Set only after the statement succeeds; if it throws, the flag stays false, the
            // finally block releases the lock, and the next call tries again.
            _initialized = true;
            _logger.LogInformation("[AppBackupTargetStore] app_backup_targets ready");
        }
        finally { _initLock.Release(); }
    }

    /// <summary>
    /// Returns the same instance it was given; Id and CreatedAt come from the object, not from the
    /// database.
    /// </summary>
    public async Task<AppBackupTarget> CreateAsync(AppBackupTarget t)
    {
        await EnsureSchemaAsync();
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO app_backup_targets
                (id, name, type, path, rest_url, rest_username, s3_endpoint, s3_access_key,
                 s3_secret_key, s3_region, use_path_style, keep_last, keep_daily, keep_weekly,
                 keep_monthly, has_password, created_at)
            VALUES (@id,@name,@type,@path,@restUrl,@restUser,@s3e,@s3k,@s3s,@s3r,@ups,@kl,@kd,@kw,@km,@hasPwd,@created);
            """;
        Bind(cmd, t);
        await cmd.ExecuteNonQueryAsync();
        return t;
    }

    /// <summary>
    /// Overwrites every column except id and created_at from t. The affected-row count is ignored,
    /// so an unknown Id completes without error and still returns t.
    /// </summary>
    public async Task<AppBackupTarget> UpdateAsync(AppBackupTarget t)
    {
        await EnsureSchemaAsync();
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE app_backup_targets SET
                name=@name, type=@type, path=@path, rest_url=@restUrl, rest_username=@restUser,
                s3_endpoint=@s3e, s3_access_key=@s3k, s3_secret_key=@s3s, s3_region=@s3r,
                use_path_style=@ups, keep_last=@kl, keep_daily=@kd, keep_weekly=@kw,
                keep_monthly=@km, has_password=@hasPwd
            WHERE id=@id;
            """;
        Bind(cmd, t);
        await cmd.ExecuteNonQueryAsync();
        return t;
    }

    /// <summary>
    /// Deleting an Id that has no row completes without any signal.
    /// </summary>
    public async Task DeleteAsync(Guid id)
    {
        await EnsureSchemaAsync();
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM app_backup_targets WHERE id=@id";
        cmd.AddWithValue("id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<AppBackupTarget?> GetAsync(Guid id)
    {
        await EnsureSchemaAsync();
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM app_backup_targets WHERE id=@id";
        cmd.AddWithValue("id", id);
        await using var r = await cmd.ExecuteReaderAsync();
        // Reads at most the first row, and an unknown Id gives null.
        return await r.ReadAsync() ? Map(r) : null;
    }

    public async Task<List<AppBackupTarget>> ListAsync()
    {
        await EnsureSchemaAsync();
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        // Rows come back sorted by name, and an empty table gives an empty list.
        cmd.CommandText = "SELECT * FROM app_backup_targets ORDER BY name";
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<AppBackupTarget>();
        while (await r.ReadAsync()) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Binds all seventeen parameters used by the insert; the update statement uses every one
    /// except created.
    /// </summary>
    private static void Bind(DbCommand cmd, AppBackupTarget t)
    {
        cmd.AddWithValue("id", t.Id);
        cmd.AddWithValue("name", t.Name);
        cmd.AddWithValue("type", t.Type);
        // Null optional values become DBNull.Value, which is how ADO.NET represents SQL NULL.
        cmd.AddWithValue("path", (object?)t.Path ?? DBNull.Value);
        cmd.AddWithValue("restUrl", (object?)t.RestUrl ?? DBNull.Value);
        cmd.AddWithValue("restUser", (object?)t.RestUsername ?? DBNull.Value);
        cmd.AddWithValue("s3e", (object?)t.S3Endpoint ?? DBNull.Value);
        cmd.AddWithValue("s3k", (object?)t.S3AccessKey ?? DBNull.Value);
        cmd.AddWithValue("s3s", (object?)t.S3SecretKey ?? DBNull.Value);
        cmd.AddWithValue("s3r", (object?)t.S3Region ?? DBNull.Value);
        cmd.AddWithValue("ups", t.UsePathStyle);
        cmd.AddWithValue("kl", (object?)t.KeepLast ?? DBNull.Value);
        cmd.AddWithValue("kd", (object?)t.KeepDaily ?? DBNull.Value);
        cmd.AddWithValue("kw", (object?)t.KeepWeekly ?? DBNull.Value);
        cmd.AddWithValue("km", (object?)t.KeepMonthly ?? DBNull.Value);
        cmd.AddWithValue("hasPwd", t.HasPassword);
        cmd.AddWithValue("created", t.CreatedAt);
    }

    /// <summary>
    /// Columns are found by name, so the order of SELECT * does not matter, and each nullable
    /// column is checked with IsDBNull before it is read. Because the initializer runs after the
    /// property defaults, a NULL keep_daily gives null rather than 7.
    /// </summary>
    private static AppBackupTarget Map(DbDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        Name = r.GetString(r.GetOrdinal("name")),
        Type = r.GetString(r.GetOrdinal("type")),
        Path = r.IsDBNull(r.GetOrdinal("path")) ? null : r.GetString(r.GetOrdinal("path")),
        RestUrl = r.IsDBNull(r.GetOrdinal("rest_url")) ? null : r.GetString(r.GetOrdinal("rest_url")),
        RestUsername = r.IsDBNull(r.GetOrdinal("rest_username")) ? null : r.GetString(r.GetOrdinal("rest_username")),
        S3Endpoint = r.IsDBNull(r.GetOrdinal("s3_endpoint")) ? null : r.GetString(r.GetOrdinal("s3_endpoint")),
        S3AccessKey = r.IsDBNull(r.GetOrdinal("s3_access_key")) ? null : r.GetString(r.GetOrdinal("s3_access_key")),
        S3SecretKey = r.IsDBNull(r.GetOrdinal("s3_secret_key")) ? null : r.GetString(r.GetOrdinal("s3_secret_key")),
        S3Region = r.IsDBNull(r.GetOrdinal("s3_region")) ? null : r.GetString(r.GetOrdinal("s3_region")),
        UsePathStyle = r.GetBoolean(r.GetOrdinal("use_path_style")),
        KeepLast = r.IsDBNull(r.GetOrdinal("keep_last")) ? null : r.GetInt32(r.GetOrdinal("keep_last")),
        KeepDaily = r.IsDBNull(r.GetOrdinal("keep_daily")) ? null : r.GetInt32(r.GetOrdinal("keep_daily")),
        KeepWeekly = r.IsDBNull(r.GetOrdinal("keep_weekly")) ? null : r.GetInt32(r.GetOrdinal("keep_weekly")),
        KeepMonthly = r.IsDBNull(r.GetOrdinal("keep_monthly")) ? null : r.GetInt32(r.GetOrdinal("keep_monthly")),
        HasPassword = r.GetBoolean(r.GetOrdinal("has_password")),
        CreatedAt = r.GetDateTime(r.GetOrdinal("created_at")),
    };
}
