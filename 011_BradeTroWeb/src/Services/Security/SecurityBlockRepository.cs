/*
 * Keeps temporary address blocks in the security_blocks table, one row per address, on SQLite or
 * PostgreSQL. A block is active while lifted_at is null and expires_at is later than the time the
 * caller passes. GetActiveByIpAsync and ListActiveAsync read only active rows, turning them into
 * SecurityBlock objects through MapFromReader. UpsertAsync writes or replaces an address's row,
 * and LiftAsync marks it lifted but keeps it in the table. Every public method first runs
 * EnsureSchemaAsync, then opens and disposes its own connection.
 */
using System.Data.Common;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Services.AppStore;

namespace BradeTro.Web.Services.Security;

public sealed class SecurityBlockRepository : ISecurityBlockRepository
{
    private readonly string _connectionString;
    private bool _initialized;
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public SecurityBlockRepository(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
    }

    /// <summary>
    /// Returns null when the address has no row, its row was lifted, or its block has expired. The
    /// expiry test is strict: a block expiring at 10:30 is found at 10:29 but not at 10:30.
    /// </summary>
    public async Task<SecurityBlock?> GetActiveByIpAsync(string ipAddress, DateTime nowUtc, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
            SELECT ip, reason, blocked_at, expires_at, strikes, lifted_at, lifted_by
            FROM security_blocks
            WHERE ip = @ip AND lifted_at IS NULL AND expires_at > @now";
        cmd.AddWithValue("@ip", ipAddress);
        cmd.AddWithValue("@now", nowUtc);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct) ? MapFromReader(reader) : null;
    }

    /// <summary>
    /// Because ip is the primary key, this either inserts a row or overwrites the address's
    /// existing row in full, strikes included. The caller must therefore pass the strike count it
    /// wants stored.
    /// </summary>
    public async Task UpsertAsync(SecurityBlock block, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // The two statements differ only in the letter case of the excluded row name, and isPg
        // chooses between them.
        cmd.CommandText = isPg
            ? @"
                INSERT INTO security_blocks (ip, reason, blocked_at, expires_at, strikes, lifted_at, lifted_by)
                VALUES (@ip, @reason, @blocked_at, @expires_at, @strikes, @lifted_at, @lifted_by)
                ON CONFLICT (ip) DO UPDATE SET
                    reason = EXCLUDED.reason,
                    blocked_at = EXCLUDED.blocked_at,
                    expires_at = EXCLUDED.expires_at,
                    strikes = EXCLUDED.strikes,
                    lifted_at = EXCLUDED.lifted_at,
                    lifted_by = EXCLUDED.lifted_by"
            : @"
                INSERT INTO security_blocks (ip, reason, blocked_at, expires_at, strikes, lifted_at, lifted_by)
                VALUES (@ip, @reason, @blocked_at, @expires_at, @strikes, @lifted_at, @lifted_by)
                ON CONFLICT (ip) DO UPDATE SET
                    reason = excluded.reason,
                    blocked_at = excluded.blocked_at,
                    expires_at = excluded.expires_at,
                    strikes = excluded.strikes,
                    lifted_at = excluded.lifted_at,
                    lifted_by = excluded.lifted_by";
        cmd.AddWithValue("@ip", block.IpAddress);
        cmd.AddWithValue("@reason", block.Reason);
        cmd.AddWithValue("@blocked_at", block.BlockedAtUtc);
        cmd.AddWithValue("@expires_at", block.ExpiresAtUtc);
        cmd.AddWithValue("@strikes", block.Strikes);
        // The lifted fields are always cleared. Upserting an address whose block was lifted
        // therefore makes it active again until the new expiry.
        cmd.AddWithValue("@lifted_at", (object?)null);
        cmd.AddWithValue("@lifted_by", (object?)null);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Changes only a row that has not been lifted yet, whether or not it has expired. Returns
    /// false when the address has no row or was already lifted, so a second lift leaves the first
    /// lifter and time in place.
    /// </summary>
    public async Task<bool> LiftAsync(string ipAddress, DateTime nowUtc, string liftedBy, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
            UPDATE security_blocks
            SET lifted_at = @now, lifted_by = @by
            WHERE ip = @ip AND lifted_at IS NULL";
        cmd.AddWithValue("@now", nowUtc);
        cmd.AddWithValue("@by", liftedBy);
        cmd.AddWithValue("@ip", ipAddress);
        var rows = await cmd.ExecuteNonQueryAsync(ct);
        return rows > 0;
    }

    public async Task<IReadOnlyList<SecurityBlock>> ListActiveAsync(DateTime nowUtc, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        var items = new List<SecurityBlock>();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // Ordered by expiry, so the blocks that end soonest come first.
        cmd.CommandText = @"
            SELECT ip, reason, blocked_at, expires_at, strikes, lifted_at, lifted_by
            FROM security_blocks
            WHERE lifted_at IS NULL AND expires_at > @now
            ORDER BY expires_at";
        cmd.AddWithValue("@now", nowUtc);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            items.Add(MapFromReader(reader));
        }
        return items;
    }

    private SecurityBlock MapFromReader(DbDataReader r)
    {
        var ip = r.GetString(0);
        var reason = r.GetString(1);
        var blockedAt = r.GetFieldValue<DateTime>(2);
        var expiresAt = r.GetFieldValue<DateTime>(3);
        // The strikes value is read as an object and then converted, so either provider's integer
        // type becomes an int; for example, a 64-bit 3 from SQLite becomes 3.
        var strikes = Convert.ToInt32(r.GetValue(4));
        // Both lifted fields are null on active rows, so each is checked with IsDBNull before it
        // is read.
        DateTime? liftedAt = r.IsDBNull(5) ? null : r.GetFieldValue<DateTime>(5);
        var liftedBy = r.IsDBNull(6) ? null : r.GetString(6);
        return SecurityBlock.Hydrate(ip, reason, blockedAt, expiresAt, strikes, liftedAt, liftedBy);
    }

    /// <summary>
    /// Recomputed from the connection string on every use. It is true for any connection string
    /// that ControlPlaneDatabase does not treat as SQLite.
    /// </summary>
    private bool isPg => !ControlPlaneDatabase.IsSqlite(_connectionString);

    /// <summary>
    /// Creates the table once per instance, using the same double-checked lock as the other
    /// repositories. A failed creation leaves _initialized false, so the next call retries.
    /// </summary>
    private async Task EnsureSchemaAsync(CancellationToken ct = default)
    {
        if (_initialized) return;
        await _initLock.WaitAsync(ct);
        try
        {
            if (_initialized) return;
            await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
            var isSqlite = ControlPlaneDatabase.IsSqlite(_connectionString);
            // SQLite stores the three timestamps as TEXT and PostgreSQL as TIMESTAMPTZ. The
            // strikes column defaults to 1 when a row omits it.
            var timestampType = isSqlite ? "TEXT" : "TIMESTAMPTZ";
            await ExecAsync(connection, $@"
                CREATE TABLE IF NOT EXISTS security_blocks (
                    ip          TEXT PRIMARY KEY,
                    reason      TEXT NOT NULL,
                    blocked_at  {timestampType} NOT NULL,
                    expires_at  {timestampType} NOT NULL,
                    strikes     INTEGER NOT NULL DEFAULT 1,
                    lifted_at   {timestampType} NULL,
                    lifted_by   TEXT NULL
                )");
            _initialized = true;
        }
        finally { _initLock.Release(); }
    }

    private static async Task ExecAsync(DbConnection connection, string sql)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync();
    }
}
