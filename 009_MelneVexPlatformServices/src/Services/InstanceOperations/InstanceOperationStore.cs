/*
 * Keeps a durable ledger of instance operations in either SQLite or PostgreSQL, chosen from the
 * connection string. Every public method first awaits EnsureSchemaAsync, which creates the table
 * and indexes once per store object. Each method then opens its own connection and runs one
 * parameterised statement. InsertAsync writes a whole row, UpdateAsync later changes only status,
 * heartbeat and finish time, and the readers turn rows back into InstanceOperation values through
 * the shared Map. Enum values are written in lower case so that the 'running' and 'expired'
 * literals in the queries and in the partial unique index match them.
 */
using System.Data.Common;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Services.AppStore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services.InstanceOperations;

/// <summary>
/// Persistent <c>InstanceOperation</c> ledger. Comparison columns are stored as UTC
/// DateTime, the SQLite/Postgres DDL is gated by <see cref="ControlPlaneDatabase.IsSqlite"/>,
/// and the schema is lazily initialised under a semaphore.
///
/// A partial unique index enforces "at most one running operation per instance" at
/// the database level.
/// </summary>
public sealed class InstanceOperationStore : IInstanceOperationStore
{
    /// <summary>
    /// Taken from "AppEvents" when present, else "DefaultConnection"; the constructor throws when
    /// neither is configured, so a store never exists without one.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<InstanceOperationStore> _logger;
    /// <summary>
    /// Set only after the DDL has run without error, so a failed attempt leaves it false and the
    /// next call tries again; read without the lock as a fast path.
    /// </summary>
    private bool _initialized;
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public InstanceOperationStore(IConfiguration configuration, ILogger<InstanceOperationStore> logger)
    {
        _connectionString = configuration.GetConnectionString("AppEvents")
            ?? configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
        _logger = logger;
    }

    public async Task<InstanceOperation?> GetRunningAsync(string instanceId, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // Sorting newest first and reading a single row returns the latest running operation; the
        // partial unique index leaves one candidate at most, and an instance with none yields
        // null.
        cmd.CommandText = """
            SELECT id, instance_id, operation, status, preserve_sso, keep_data,
                   job_id, started_by, started_at, heartbeat_at, finished_at
            FROM instance_operations
            WHERE instance_id = @id AND status = 'running'
            ORDER BY started_at DESC
            """;
        cmd.AddWithValue("@id", instanceId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct) ? Map(reader) : null;
    }

    public async Task<InstanceOperation?> GetLatestUnfinishedAsync(string instanceId, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // Unlike GetRunningAsync, rows with status 'expired' also count as unfinished, so this
        // returns the newest of either kind, or null when there are none.
        cmd.CommandText = """
            SELECT id, instance_id, operation, status, preserve_sso, keep_data,
                   job_id, started_by, started_at, heartbeat_at, finished_at
            FROM instance_operations
            WHERE instance_id = @id AND status IN ('running', 'expired')
            ORDER BY started_at DESC
            """;
        cmd.AddWithValue("@id", instanceId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct) ? Map(reader) : null;
    }

    public async Task InsertAsync(InstanceOperation operation, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            INSERT INTO instance_operations
                (id, instance_id, operation, status, preserve_sso, keep_data,
                 job_id, started_by, started_at, heartbeat_at, finished_at)
            VALUES
                (@id, @instance_id, @operation, @status, @preserve_sso, @keep_data,
                 @job_id, @started_by, @started_at, @heartbeat_at, @finished_at)
            """;
        // The id column is TEXT on SQLite and UUID on PostgreSQL, so the Guid is sent as its
        // string form only for SQLite; Map reads it back with GetGuid in both cases.
        cmd.AddWithValue("@id", ControlPlaneDatabase.IsSqlite(_connectionString) ? operation.Id.ToString() : (object)operation.Id);
        cmd.AddWithValue("@instance_id", operation.InstanceId);
        // Lower-casing turns the running status into 'running', the exact text the partial unique
        // index and the status filters compare against; Map parses case-insensitively on the way
        // back.
        cmd.AddWithValue("@operation", operation.Type.ToString().ToLowerInvariant());
        cmd.AddWithValue("@status", operation.Status.ToString().ToLowerInvariant());
        cmd.AddWithValue("@preserve_sso", operation.PreserveSsoIdentity);
        cmd.AddWithValue("@keep_data", operation.KeepData);
        cmd.AddWithValue("@job_id", (object?)operation.JobId ?? DBNull.Value);
        cmd.AddWithValue("@started_by", operation.StartedBy);
        // Storing UTC drops the offset; for example 14:00 at +02:00 is stored as 12:00, and Map
        // returns it as 12:00 at +00:00, the same instant.
        cmd.AddWithValue("@started_at", operation.StartedAt.UtcDateTime);
        cmd.AddWithValue("@heartbeat_at", operation.HeartbeatAt.UtcDateTime);
        cmd.AddWithValue("@finished_at", (object?)operation.FinishedAt?.UtcDateTime ?? DBNull.Value);
        // A second row with status running for an instance that already has one breaks the partial
        // unique index, so this call fails and nothing is inserted.
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task UpdateAsync(InstanceOperation operation, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // Only status, heartbeat_at and finished_at change; identity, flags, job and start fields
        // keep their inserted values. An id that matches no row updates nothing and raises no
        // error, since the affected-row count is ignored.
        cmd.CommandText = """
            UPDATE instance_operations
               SET status = @status, heartbeat_at = @heartbeat_at, finished_at = @finished_at
             WHERE id = @id
            """;
        cmd.AddWithValue("@status", operation.Status.ToString().ToLowerInvariant());
        cmd.AddWithValue("@heartbeat_at", operation.HeartbeatAt.UtcDateTime);
        cmd.AddWithValue("@finished_at", (object?)operation.FinishedAt?.UtcDateTime ?? DBNull.Value);
        cmd.AddWithValue("@id", ControlPlaneDatabase.IsSqlite(_connectionString) ? operation.Id.ToString() : (object)operation.Id);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<InstanceOperation>> ListByInstanceAsync(
        string instanceId, int take = 20, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        var rows = new List<InstanceOperation>();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // Returns the newest rows first, capped at take rows (20 by default); the index on
        // (instance_id, started_at DESC) matches this filter and order. An instance with no rows
        // gives an empty list.
        cmd.CommandText = """
            SELECT id, instance_id, operation, status, preserve_sso, keep_data,
                   job_id, started_by, started_at, heartbeat_at, finished_at
            FROM instance_operations
            WHERE instance_id = @id
            ORDER BY started_at DESC
            LIMIT @take
            """;
        cmd.AddWithValue("@id", instanceId);
        cmd.AddWithValue("@take", take);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) rows.Add(Map(reader));
        return rows;
    }

    public async Task<IReadOnlyList<InstanceOperation>> ListRecentAsync(int take = 100, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        var rows = new List<InstanceOperation>();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // Uses the same ordering across all instances with no filter, capped at take rows (100 by
        // default).
        cmd.CommandText = """
            SELECT id, instance_id, operation, status, preserve_sso, keep_data,
                   job_id, started_by, started_at, heartbeat_at, finished_at
            FROM instance_operations
            ORDER BY started_at DESC
            LIMIT @take
            """;
        cmd.AddWithValue("@take", take);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) rows.Add(Map(reader));
        return rows;
    }

    /// <summary>
    /// Column ordinals 0 to 10 follow the SELECT list shared by all four queries, so adding or
    /// reordering a column means changing them together. A null job_id or finished_at becomes null,
    /// and timestamps are read as UTC by attaching a zero offset.
    /// </summary>
    private static InstanceOperation Map(DbDataReader reader)
        => InstanceOperation.Rehydrate(
            Id: reader.GetGuid(0),
            InstanceId: reader.GetString(1),
            Type: Enum.Parse<InstanceOperationType>(reader.GetString(2), ignoreCase: true),
            Status: Enum.Parse<InstanceOperationStatus>(reader.GetString(3), ignoreCase: true),
            PreserveSsoIdentity: reader.GetBoolean(4),
            KeepData: reader.GetBoolean(5),
            JobId: reader.IsDBNull(6) ? null : reader.GetInt64(6),
            StartedBy: reader.GetString(7),
            StartedAt: new DateTimeOffset(reader.GetDateTime(8), TimeSpan.Zero),
            HeartbeatAt: new DateTimeOffset(reader.GetDateTime(9), TimeSpan.Zero),
            FinishedAt: reader.IsDBNull(10) ? null : new DateTimeOffset(reader.GetDateTime(10), TimeSpan.Zero));

    private async Task EnsureSchemaAsync(CancellationToken ct)
    {
        // This is a double check: the unlocked test skips the semaphore once the schema exists,
        // and the second test under the lock stops a waiter queued behind a successful run from
        // repeating the DDL.
        if (_initialized) return;
        await _initLock.WaitAsync(ct);
        try
        {
            if (_initialized) return;
            await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
            var isSqlite = ControlPlaneDatabase.IsSqlite(_connectionString);
            // SQLite has no UUID, timestamp or boolean column types, so it gets TEXT for ids and
            // times and INTEGER for flags, while PostgreSQL gets UUID, TIMESTAMPTZ and BOOLEAN.
            var idType = isSqlite ? "TEXT" : "UUID";
            var ts = isSqlite ? "TEXT" : "TIMESTAMPTZ";
            var boolType = isSqlite ? "INTEGER" : "BOOLEAN";
            var boolFalse = isSqlite ? "0" : "FALSE";
            await using var cmd = connection.CreateCommand();
            // All three statements go in one command and use IF NOT EXISTS, so rerunning them
            // after a restart or from another store object leaves existing tables and indexes
            // untouched.
            cmd.CommandText = $"""
                CREATE TABLE IF NOT EXISTS instance_operations (
                    id            {idType} PRIMARY KEY,
                    instance_id   TEXT NOT NULL,
                    operation     TEXT NOT NULL,
                    status        TEXT NOT NULL,
                    preserve_sso  {boolType} NOT NULL DEFAULT {boolFalse},
                    keep_data     {boolType} NOT NULL DEFAULT {boolFalse},
                    job_id        BIGINT NULL,
                    started_by    TEXT NOT NULL DEFAULT '',
                    started_at    {ts} NOT NULL,
                    heartbeat_at  {ts} NOT NULL,
                    finished_at   {ts} NULL
                );
                CREATE INDEX IF NOT EXISTS IX_instance_operations_instance
                    ON instance_operations(instance_id, started_at DESC);
                CREATE UNIQUE INDEX IF NOT EXISTS IX_instance_operations_running
                    ON instance_operations(instance_id) WHERE status = 'running';
            """;
            await cmd.ExecuteNonQueryAsync(ct);
            _initialized = true;
            _logger.LogInformation("[InstanceOperations] ledger table ensured.");
        }
        finally
        {
            // Released in finally so that a failed or cancelled DDL does not leave later callers
            // blocked on the semaphore.
            _initLock.Release();
        }
    }
}
