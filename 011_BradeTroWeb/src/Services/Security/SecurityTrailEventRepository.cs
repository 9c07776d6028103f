/*
 * Persists security trail events in a single security_events table on the control-plane database,
 * Postgres or SQLite, picked from the connection string. Every public method first calls
 * EnsureSchemaAsync, which creates the table and its index once per instance behind a semaphore.
 * Each method then opens its own connection for one command. Failure streaks are read and cleared
 * by exact address and username pair, and rows older than a given span are deleted on request.
 * Kinds are stored as enum names and parsed back when listing.
 */
using System.Diagnostics.CodeAnalysis;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Services.AppStore;

namespace BradeTro.Web.Services.Security;

/// <summary>
/// Control-plane database implementation of <see cref="ISecurityTrailEventRepository"/> (Postgres
/// or SQLite). Mirrors the shape of the other repositories — lazy CREATE TABLE IF NOT EXISTS on
/// first use, cached initialization flag, hand-rolled SQL. The supporting index is created at init
/// time and spans the throttle's hot lookup path (per-pair failure scan).
/// </summary>
public sealed class SecurityTrailEventRepository : ISecurityTrailEventRepository
{
    private readonly string _connectionString;
    /// <summary>
    /// Set only after both DDL statements succeed; it is read without the lock as a fast path, then
    /// checked again under it.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Used as an async mutex so that concurrent first calls run the DDL once.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public SecurityTrailEventRepository(IConfiguration configuration)
    {
        // A missing connection string fails at construction rather than on the first query.
        _connectionString = configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
    }

    public async Task RecordAsync(SecurityTrailEvent securityEvent, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);

        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            INSERT INTO security_events (id, occurred_at, kind, ip, username, detail)
            VALUES (@id, @occurred_at, @kind, @ip, @username, @detail)
            """;
        cmd.AddWithValue("@id", securityEvent.Id);
        cmd.AddWithValue("@occurred_at", securityEvent.OccurredAtUtc);
        // Kind is stored as its enum name, the same text the streak queries compare against
        // ('AuthFailure') and ListRecentAsync parses back.
        cmd.AddWithValue("@kind", securityEvent.Kind.ToString());
        cmd.AddWithValue("@ip", securityEvent.IpAddress);
        // ADO.NET expects DBNull.Value, not a C# null, for a SQL NULL parameter.
        cmd.AddWithValue("@username", (object?)securityEvent.Username ?? DBNull.Value);
        cmd.AddWithValue("@detail", (object?)securityEvent.Detail ?? DBNull.Value);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<DateTime>> GetFailureTimesAsync(
        string ipAddress,
        string? username,
        DateTime sinceUtc,
        CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);

        var times = new List<DateTime>();

        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // The username test is one of two fixed fragments because '= NULL' never matches in SQL;
        // values still go in as parameters. With a null username, only rows stored without a name
        // are counted.
        cmd.CommandText = $"""
            SELECT occurred_at FROM security_events
            WHERE kind = 'AuthFailure' AND ip = @ip AND username {(username is null ? "IS NULL" : "= @username")}
              AND occurred_at >= @since
            """;
        cmd.AddWithValue("@ip", ipAddress);
        // @username is added only when the chosen fragment references it.
        if (username is not null) cmd.AddWithValue("@username", username);
        cmd.AddWithValue("@since", sinceUtc);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // There is no ORDER BY, so times arrive in whatever order the database returns them. The
        // since bound is inclusive.
        while (await reader.ReadAsync(ct))
        {
            times.Add(reader.GetFieldValue<DateTime>(0));
        }

        return times;
    }

    public async Task ClearFailureStreakAsync(string ipAddress, string? username, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);

        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // Uses the same null-aware username fragment as GetFailureTimesAsync but no time bound, so
        // the pair's whole streak is removed however old.
        cmd.CommandText = $"""
            DELETE FROM security_events
            WHERE kind = 'AuthFailure' AND ip = @ip AND username {(username is null ? "IS NULL" : "= @username")}
            """;
        cmd.AddWithValue("@ip", ipAddress);
        if (username is not null) cmd.AddWithValue("@username", username);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<SecurityTrailEvent>> ListRecentAsync(int take = 100, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);

        var list = new List<SecurityTrailEvent>();

        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // Newest first, capped at take, with every kind, address and user mixed together.
        cmd.CommandText = """
            SELECT id, occurred_at, kind, ip, username, detail
            FROM security_events
            ORDER BY occurred_at DESC
            LIMIT @take
            """;
        cmd.AddWithValue("@take", take);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Enum.Parse throws if a stored kind is not a current SecurityTrailKind name, which
            // aborts the whole listing.
            list.Add(new SecurityTrailEvent
            {
                Id = reader.GetGuid(0),
                OccurredAtUtc = reader.GetFieldValue<DateTime>(1),
                Kind = Enum.Parse<SecurityTrailKind>(reader.GetString(2)),
                IpAddress = reader.GetString(3),
                Username = reader.IsDBNull(4) ? null : reader.GetString(4),
                Detail = reader.IsDBNull(5) ? null : reader.GetString(5),
            });
        }

        return list;
    }

    public async Task DeleteOldAsync(TimeSpan olderThan, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);

        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM security_events WHERE occurred_at < @cutoff";

        // The cutoff comes from the system clock, not a TimeProvider. Only rows strictly older are
        // removed, so with a 30-day span a row stamped exactly 30 days ago stays.
        var cutoff = DateTime.UtcNow - olderThan;
        cmd.AddWithValue("@cutoff", cutoff);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task EnsureSchemaAsync(CancellationToken ct = default)
    {
        if (_initialized) return;

        await _initLock.WaitAsync(ct);
        try
        {
            // A waiter that queued while another call ran the DDL returns here without repeating
            // it.
            if (_initialized) return;

            await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
            var isSqlite = ControlPlaneDatabase.IsSqlite(_connectionString);
            // SQLite gets TEXT for both ids and timestamps; Postgres gets native UUID and
            // TIMESTAMPTZ.
            var idType = isSqlite ? "TEXT" : "UUID";
            var timestampType = isSqlite ? "TEXT" : "TIMESTAMPTZ";

            await ExecAsync(connection, $"""
                CREATE TABLE IF NOT EXISTS security_events (
                    id          {idType} PRIMARY KEY,
                    occurred_at {timestampType} NOT NULL,
                    kind        TEXT NOT NULL,
                    ip          TEXT NOT NULL,
                    username    TEXT NULL,
                    detail      TEXT NULL
                )
                """);

            // The (ip, username, kind, occurred_at) composite covers the live throttle lookup —
            // `WHERE ip = @ip AND username = @name AND kind = 'AuthFailure' AND occurred_at >= X`
            // — without the database ever having to scan the whole table.
            await ExecAsync(connection, """
                CREATE INDEX IF NOT EXISTS ix_security_events_pair
                    ON security_events (ip, username, kind, occurred_at)
                """);

            // Reached only if both statements succeeded. An exception skips this line, the finally
            // releases the lock, and the next call retries.
            _initialized = true;
        }
        finally
        {
            _initLock.Release();
        }
    }

    private static async Task ExecAsync(
        [SuppressMessage("Reliability", "CA2100:Review SQL queries for security vulnerabilities",
            Justification = "Commands below are literal DDL (CREATE TABLE / CREATE INDEX); " +
                            "no user input ever flows into them.")]
        System.Data.Common.DbConnection connection, string sql)
    {
        // Reuses the caller's open connection, so both DDL statements run on one connection.
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync();
    }
}
