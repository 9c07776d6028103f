/*
 * Persists backup jobs in one table of the control-plane database, which is SQLite or PostgreSQL
 * depending on the connection string. Every public method first awaits EnsureSchemaAsync, which
 * creates the table and adds the verify-outcome columns once per store instance, and then opens
 * its own connection for that call. Writes go through Bind, which supplies the same named
 * parameters for both insert and update. Reads go through Map, which turns a row back into a job
 * and converts database nulls in the three verify columns to null.
 */
using System.Data;
using System.Data.Common;
using MelneVex.Platform.Services.AppStore;
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Services.AppBackup;

/// <summary>ADO.NET store for <c>app_backup_jobs</c> (owner self-backup on/off + schedule).</summary>
public sealed class AppBackupJobStore : IAppBackupJobStore
{
    /// <summary>
    /// Read once from DefaultConnection; ControlPlaneDatabase.IsSqlite also uses it to pick the SQL
    /// dialect for the schema statements.
    /// </summary>
    private readonly string _cs;
    private readonly ILogger<AppBackupJobStore> _logger;
    /// <summary>
    /// Set only after every schema statement succeeds; if any of them throws, the flag stays false
    /// and the next call retries the whole setup.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Lets only one caller run the schema setup at a time, so concurrent first calls do not race
    /// each other.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public AppBackupJobStore(IConfiguration configuration, ILogger<AppBackupJobStore> logger)
    {
        _cs = configuration.GetConnectionString("DefaultConnection")
              ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
        _logger = logger;
    }

    public async Task EnsureSchemaAsync()
    {
        // Fast path that skips the lock once setup is done; the second check after WaitAsync
        // catches a caller that waited while another caller finished setup.
        if (_initialized) return;
        await _initLock.WaitAsync();
        try
        {
            if (_initialized) return;
            await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
            // The dialects differ only in column types: SQLite stores id and timestamps as TEXT
            // and the flag as INTEGER, while PostgreSQL uses UUID, TIMESTAMPTZ and BOOLEAN.
            var sql = ControlPlaneDatabase.IsSqlite(_cs)
                ? @"
                CREATE TABLE IF NOT EXISTS app_backup_jobs (
                    id                  TEXT PRIMARY KEY,
                    instance_id         TEXT NOT NULL,
                    display_name        TEXT NOT NULL,
                    schedule_time_local TEXT NOT NULL DEFAULT '02:00',
                    enabled             INTEGER NOT NULL DEFAULT 1,
                    target_ids          TEXT NOT NULL DEFAULT '',
                    created_at          TEXT NOT NULL DEFAULT (datetime('now')),
                    updated_at          TEXT NOT NULL DEFAULT (datetime('now'))
                );"
                : @"
                CREATE TABLE IF NOT EXISTS app_backup_jobs (
                    id                  UUID PRIMARY KEY,
                    instance_id         TEXT NOT NULL,
                    display_name        TEXT NOT NULL,
                    schedule_time_local TEXT NOT NULL DEFAULT '02:00',
                    enabled             BOOLEAN NOT NULL DEFAULT true,
                    target_ids          TEXT NOT NULL DEFAULT '',
                    created_at          TIMESTAMPTZ NOT NULL DEFAULT now(),
                    updated_at          TIMESTAMPTZ NOT NULL DEFAULT now()
                );";

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync();

            // Idempotent column adds for the auto-verify outcome. Each column is independent
            // so older DBs pick up only the missing ones.
            var isSqlite = ControlPlaneDatabase.IsSqlite(_cs);
            // The verify timestamp uses the same type as created_at and updated_at in each
            // dialect.
            var tsType = isSqlite ? "TEXT" : "TIMESTAMPTZ";
            foreach (var (col, type) in new[]
                     {
                         ("last_verified_at", tsType),
                         ("last_verify_status", "TEXT"),
                         ("last_verify_detail", "TEXT"),
                     })
            {
                try
                {
                    await using var alter = conn.CreateCommand();
                    // SQLite has no "ADD COLUMN IF NOT EXISTS" — just ADD COLUMN; the
                    // "already exists" failure on a re-run is swallowed below.
                    alter.CommandText = isSqlite
                        ? $"ALTER TABLE app_backup_jobs ADD COLUMN {col} {type};"
                        : $"ALTER TABLE app_backup_jobs ADD COLUMN IF NOT EXISTS {col} {type};";
                    // On SQLite, only an error whose message contains "duplicate column" is
                    // ignored; any other error, and any PostgreSQL error, leaves the method before
                    // _initialized is set.
                    await alter.ExecuteNonQueryAsync();
                }
                catch (Exception ex) when (isSqlite && ex.Message.Contains("duplicate column", StringComparison.OrdinalIgnoreCase))
                {
                    // already exists — migration-once, nothing to do.
                }
            }

            _initialized = true;
            _logger.LogInformation("[AppBackupJobStore] app_backup_jobs ready");
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// Writes the job exactly as given, including its Id, CreatedAt and UpdatedAt; the store
    /// generates none of them.
    /// </summary>
    public async Task<AppBackupJob> CreateAsync(AppBackupJob j)
    {
        await EnsureSchemaAsync();
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            INSERT INTO app_backup_jobs
                (id, instance_id, display_name, schedule_time_local, enabled, target_ids, created_at, updated_at,
                 last_verified_at, last_verify_status, last_verify_detail)
            VALUES (@id,@instanceId,@displayName,@schedule,@enabled,@targetIds,@created,@updated,
                    @lastVerifiedAt,@lastVerifyStatus,@lastVerifyDetail);";
        // Bind supplies all eleven parameters. Null verify fields become SQL NULL.
        Bind(cmd, j);
        await cmd.ExecuteNonQueryAsync();
        return j;
    }

    public async Task<AppBackupJob> UpdateAsync(AppBackupJob j)
    {
        await EnsureSchemaAsync();
        // Stamped in UTC before binding, so the returned job carries the same value that was
        // written.
        j.UpdatedAt = DateTime.UtcNow;
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        // created_at is not in the SET list, so the stored creation time stays even though Bind
        // supplies @created. An id with no row updates nothing and raises no error.
        cmd.CommandText = @"
            UPDATE app_backup_jobs SET
                instance_id=@instanceId, display_name=@displayName, schedule_time_local=@schedule,
                enabled=@enabled, target_ids=@targetIds, updated_at=@updated,
                last_verified_at=@lastVerifiedAt, last_verify_status=@lastVerifyStatus,
                last_verify_detail=@lastVerifyDetail
            WHERE id=@id;";
        Bind(cmd, j);
        await cmd.ExecuteNonQueryAsync();
        return j;
    }

    public async Task DeleteAsync(Guid id)
    {
        await EnsureSchemaAsync();
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        // Deleting an id that has no row affects nothing and is not reported.
        cmd.CommandText = "DELETE FROM app_backup_jobs WHERE id=@id";
        cmd.AddWithValue("id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<AppBackupJob?> GetAsync(Guid id)
    {
        await EnsureSchemaAsync();
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM app_backup_jobs WHERE id=@id";
        cmd.AddWithValue("id", id);
        await using var r = await cmd.ExecuteReaderAsync();
        // Returns the only row the primary key allows, or null when no job has that id.
        return await r.ReadAsync() ? Map(r) : null;
    }

    public async Task<List<AppBackupJob>> ListAsync()
    {
        await EnsureSchemaAsync();
        return await QueryListAsync("SELECT * FROM app_backup_jobs ORDER BY display_name");
    }

    public async Task<List<AppBackupJob>> ListEnabledAsync()
    {
        await EnsureSchemaAsync();
        return await QueryListAsync("SELECT * FROM app_backup_jobs WHERE enabled = true ORDER BY display_name");
    }

    /// <summary>
    /// Returns null for a null or blank id without opening a connection. Otherwise it loads every
    /// job and matches in memory, ignoring case; if several jobs match, the first by display_name
    /// wins.
    /// </summary>
    public async Task<AppBackupJob?> GetByInstanceAsync(string instanceId)
    {
        if (string.IsNullOrWhiteSpace(instanceId)) return null;
        await EnsureSchemaAsync();
        var all = await QueryListAsync("SELECT * FROM app_backup_jobs ORDER BY display_name");
        return all.FirstOrDefault(j => string.Equals(j.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Shared reader for the list queries; returns an empty list when no rows match.
    /// </summary>
    private async Task<List<AppBackupJob>> QueryListAsync(string sql)
    {
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<AppBackupJob>();
        while (await r.ReadAsync()) list.Add(Map(r));
        return list;
    }

    private static void Bind(DbCommand cmd, AppBackupJob j)
    {
        cmd.AddWithValue("id", j.Id);
        cmd.AddWithValue("instanceId", j.InstanceId);
        cmd.AddWithValue("displayName", j.DisplayName);
        cmd.AddWithValue("schedule", j.ScheduleTimeLocal);
        cmd.AddWithValue("enabled", j.Enabled);
        cmd.AddWithValue("targetIds", j.TargetIdsCsv);
        cmd.AddWithValue("created", j.CreatedAt);
        cmd.AddWithValue("updated", j.UpdatedAt);
        // Nullable values are boxed explicitly, so an absent value is passed as DBNull.Value and
        // the column receives SQL NULL.
        cmd.AddWithValue("lastVerifiedAt", j.LastVerifiedAt is { } lv ? (object)lv : DBNull.Value);
        cmd.AddWithValue("lastVerifyStatus", j.LastVerifyStatus ?? (object)DBNull.Value);
        cmd.AddWithValue("lastVerifyDetail", j.LastVerifyDetail ?? (object)DBNull.Value);
    }

    /// <summary>
    /// Columns are looked up by name, so the column order from SELECT * does not matter, even after
    /// the ALTERs append columns. The target_ids text is parsed back into a list by
    /// AppBackupJob.ParseTargetIds.
    /// </summary>
    private static AppBackupJob Map(DbDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        InstanceId = r.GetString(r.GetOrdinal("instance_id")),
        DisplayName = r.GetString(r.GetOrdinal("display_name")),
        ScheduleTimeLocal = r.GetString(r.GetOrdinal("schedule_time_local")),
        Enabled = r.GetBoolean(r.GetOrdinal("enabled")),
        TargetIds = AppBackupJob.ParseTargetIds(r.GetString(r.GetOrdinal("target_ids"))),
        CreatedAt = r.GetDateTime(r.GetOrdinal("created_at")),
        UpdatedAt = r.GetDateTime(r.GetOrdinal("updated_at")),
        LastVerifiedAt = r.IsDBNull(r.GetOrdinal("last_verified_at")) ? null : r.GetDateTime(r.GetOrdinal("last_verified_at")),
        LastVerifyStatus = r.IsDBNull(r.GetOrdinal("last_verify_status")) ? null : r.GetString(r.GetOrdinal("last_verify_status")),
        LastVerifyDetail = r.IsDBNull(r.GetOrdinal("last_verify_detail")) ? null : r.GetString(r.GetOrdinal("last_verify_detail")),
    };
}
