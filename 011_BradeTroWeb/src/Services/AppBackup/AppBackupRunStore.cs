/*
 * Persists backup run history in an app_backup_runs table that works on either SQLite or
 * PostgreSQL, chosen from the connection string. Every public method first calls
 * EnsureSchemaAsync, which creates the table and index once per store instance. Each call then
 * opens its own connection, runs one statement and disposes both. A run moves from 'running',
 * inserted by StartAsync, to 'success' or 'failed' through the Mark methods, and
 * MarkStaleRunsFailedAsync fails rows left 'running' too long. Reads map rows by column name
 * through Map.
 */
using System.Data.Common;
using MelneVex.Platform.Services.AppStore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Services.AppBackup;

public sealed class AppBackupRunStore : IAppBackupRunStore
{
    private readonly string _cs;
    private readonly ILogger<AppBackupRunStore> _logger;
    /// <summary>
    /// _initialized and _initLock form a double-checked guard, so the DDL runs at most once per
    /// instance even when calls race. The second check after WaitAsync stops a waiting caller from
    /// rerunning it.
    /// </summary>
    private bool _initialized;
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public AppBackupRunStore(IConfiguration configuration, ILogger<AppBackupRunStore> logger)
    {
        // A missing DefaultConnection leaves the store unconfigured; the constructor only logs a
        // warning and does not throw.
        _cs = configuration.GetConnectionString("DefaultConnection") ?? "";
        _logger = logger;
        if (string.IsNullOrWhiteSpace(_cs))
            _logger.LogWarning(
                "App Backups: ConnectionStrings:DefaultConnection is not set — the run store is disabled.");
    }

    private bool IsConfigured => !string.IsNullOrWhiteSpace(_cs);

    public async Task EnsureSchemaAsync()
    {
        if (_initialized) return;
        await _initLock.WaitAsync();
        try
        {
            if (_initialized) return;
            await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
            // SQLite has no UUID or TIMESTAMPTZ types, so ids and times are stored as TEXT there,
            // and the default-now clause also changes with the dialect.
            var sqlite = ControlPlaneDatabase.IsSqlite(_cs);
            var uuid = sqlite ? "TEXT" : "UUID";
            var ts = sqlite ? "TEXT" : "TIMESTAMPTZ";
            var now = sqlite ? "DEFAULT (datetime('now'))" : "DEFAULT now()";
            // The index on (job_id, started_at DESC) matches the filter and order used by
            // ListForJobAsync and the job_id lookup in StartAsync's guard.
            var sql = $@"
                CREATE TABLE IF NOT EXISTS app_backup_runs (
                    id           {uuid} PRIMARY KEY,
                    job_id       {uuid} NOT NULL,
                    instance_id  TEXT NOT NULL,
                    trigger      TEXT NOT NULL DEFAULT 'scheduled',
                    status       TEXT NOT NULL DEFAULT 'running',
                    started_at   {ts} NOT NULL {now},
                    finished_at  {ts} NULL,
                    error        TEXT NULL,
                    snapshot_dir TEXT NULL,
                    total_bytes  BIGINT NOT NULL DEFAULT 0,
                    steps_json   TEXT NOT NULL DEFAULT '[]'
                );
                CREATE INDEX IF NOT EXISTS ix_app_backup_runs_job
                    ON app_backup_runs (job_id, started_at DESC);";
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync();
            // This is set only after the DDL succeeds, so a failed attempt is retried by the next
            // caller.
            _initialized = true;
            _logger.LogInformation("[AppBackupRunStore] app_backup_runs ready");
        }
        finally { _initLock.Release(); }
    }

    /// <summary>Create a 'running' row. Throws if a job already has a run in flight.</summary>
    public async Task<AppBackupRun> StartAsync(Guid jobId, string instanceId, string trigger)
    {
        await EnsureSchemaAsync();
        // The row id is taken from the new run object, so the returned AppBackupRun carries the
        // same Id that the Mark methods later update by.
        var run = new AppBackupRun { JobId = jobId, InstanceId = instanceId, Trigger = trigger };
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        // Atomic single-flight guard: INSERT … SELECT … WHERE NOT EXISTS inserts
        // nothing when the job already has a 'running' row, so a manual Run Now and
        // the scheduler cannot both start a run for the same job.
        cmd.CommandText = @"
            INSERT INTO app_backup_runs (id, job_id, instance_id, trigger, status, started_at)
            SELECT @id, @jobId, @instanceId, @trigger, 'running', @now
            WHERE NOT EXISTS (SELECT 1 FROM app_backup_runs WHERE job_id = @jobId AND status = 'running');";
        cmd.AddWithValue("id", run.Id);
        cmd.AddWithValue("jobId", jobId);
        cmd.AddWithValue("instanceId", instanceId);
        cmd.AddWithValue("trigger", trigger);
        // started_at is bound from the UTC clock rather than left to the column default, so it is
        // the same kind of time that MarkStaleRunsFailedAsync compares against a UTC cutoff.
        cmd.AddWithValue("now", DateTime.UtcNow);
        var inserted = await cmd.ExecuteNonQueryAsync();
        // Zero affected rows means the NOT EXISTS guard found a running row for this job. In that
        // case no row is written, and the exception is the only signal.
        if (inserted == 0)
            throw new InvalidOperationException($"A run for job {jobId} is already in progress");
        return run;
    }

    public async Task MarkSuccessAsync(Guid runId, string? snapshotDir, long totalBytes, string stepsJson)
    {
        await EnsureSchemaAsync();
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        // Only the row with this id changes. An unknown runId updates nothing, and the method
        // still returns normally because the affected count is ignored.
        cmd.CommandText = @"
            UPDATE app_backup_runs
            SET status='success', finished_at=@finished, snapshot_dir=@dir, total_bytes=@bytes, steps_json=@steps
            WHERE id=@id;";
        cmd.AddWithValue("id", runId);
        cmd.AddWithValue("finished", DateTime.UtcNow);
        // A null snapshot directory is stored as SQL NULL, which Map reads back as null.
        cmd.AddWithValue("dir", (object?)snapshotDir ?? DBNull.Value);
        cmd.AddWithValue("bytes", totalBytes);
        cmd.AddWithValue("steps", stepsJson);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task MarkFailedAsync(Guid runId, string error, string stepsJson)
    {
        await EnsureSchemaAsync();
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        // snapshot_dir and total_bytes are left untouched, so a failed run keeps their defaults of
        // NULL and 0.
        cmd.CommandText = @"
            UPDATE app_backup_runs
            SET status='failed', finished_at=@finished, error=@error, steps_json=@steps
            WHERE id=@id;";
        cmd.AddWithValue("id", runId);
        cmd.AddWithValue("finished", DateTime.UtcNow);
        cmd.AddWithValue("error", error);
        cmd.AddWithValue("steps", stepsJson);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<AppBackupRun?> GetAsync(Guid runId)
    {
        await EnsureSchemaAsync();
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM app_backup_runs WHERE id=@id";
        cmd.AddWithValue("id", runId);
        await using var r = await cmd.ExecuteReaderAsync();
        // Returns null when no row has this id; id is the primary key, so at most one row matches.
        return await r.ReadAsync() ? Map(r) : null;
    }

    public async Task<List<AppBackupRun>> ListForJobAsync(Guid jobId, int limit = 20)
    {
        await EnsureSchemaAsync();
        // limit caps the rows; with the default of 20, only the newest twenty runs for the job
        // come back, newest first.
        return await QueryListAsync("SELECT * FROM app_backup_runs WHERE job_id=@jobId ORDER BY started_at DESC LIMIT @limit",
            cmd => { cmd.AddWithValue("jobId", jobId); cmd.AddWithValue("limit", limit); });
    }

    public async Task<List<AppBackupRun>> ListRecentAsync(int limit = 50)
    {
        await EnsureSchemaAsync();
        return await QueryListAsync("SELECT * FROM app_backup_runs ORDER BY started_at DESC LIMIT @limit",
            cmd => cmd.AddWithValue("limit", limit));
    }

    public async Task<int> MarkStaleRunsFailedAsync(TimeSpan olderThan)
    {
        // Unconfigured ⇒ no rows can exist; EnsureSchemaAsync would throw on
        // OpenAsync if we let this through.
        if (!IsConfigured) return 0;
        await EnsureSchemaAsync();
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            UPDATE app_backup_runs
            SET status='failed', finished_at=@finished, error='run interrupted (stale)'
            WHERE status='running' AND started_at < @cutoff;";
        cmd.AddWithValue("finished", DateTime.UtcNow);
        // Example: olderThan of 6 hours at 12:00 UTC gives a cutoff of 06:00 UTC, so only running
        // rows started before 06:00 are failed. The count of changed rows is returned.
        cmd.AddWithValue("cutoff", DateTime.UtcNow - olderThan);
        return await cmd.ExecuteNonQueryAsync();
    }

    private async Task<List<AppBackupRun>> QueryListAsync(string sql, Action<DbCommand> bind)
    {
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // bind adds the parameters that the SQL text names; it runs after CommandText is set and
        // before execution.
        bind(cmd);
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<AppBackupRun>();
        while (await r.ReadAsync()) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Columns are found by name with GetOrdinal, so the column order of SELECT * does not matter.
    /// The three nullable columns are checked with IsDBNull before they are read.
    /// </summary>
    private static AppBackupRun Map(DbDataReader r) => new()
    {
        Id = r.GetGuid(r.GetOrdinal("id")),
        JobId = r.GetGuid(r.GetOrdinal("job_id")),
        InstanceId = r.GetString(r.GetOrdinal("instance_id")),
        Trigger = r.GetString(r.GetOrdinal("trigger")),
        Status = r.GetString(r.GetOrdinal("status")),
        StartedAt = r.GetDateTime(r.GetOrdinal("started_at")),
        FinishedAt = r.IsDBNull(r.GetOrdinal("finished_at")) ? null : r.GetDateTime(r.GetOrdinal("finished_at")),
        Error = r.IsDBNull(r.GetOrdinal("error")) ? null : r.GetString(r.GetOrdinal("error")),
        SnapshotDir = r.IsDBNull(r.GetOrdinal("snapshot_dir")) ? null : r.GetString(r.GetOrdinal("snapshot_dir")),
        TotalBytes = r.GetInt64(r.GetOrdinal("total_bytes")),
        StepsJson = r.GetString(r.GetOrdinal("steps_json"))
    };
}
