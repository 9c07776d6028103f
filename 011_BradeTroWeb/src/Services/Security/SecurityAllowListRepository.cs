/*
 * Stores allowed address ranges in the security_allowlist table of the control database, on SQLite
 * or PostgreSQL. Every public method first calls EnsureSchemaAsync, which creates the table once
 * per repository instance. Each method then opens its own connection for a single command and
 * disposes it. Ranges are written in CidrRange's normalized text, matched on removal by exact
 * trimmed text, and parsed back when listed.
 */
using System.Data.Common;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Domain.ValueObjects;
using MelneVex.Platform.Services.AppStore;

namespace BradeTro.Web.Services.Security;

public sealed class SecurityAllowListRepository : ISecurityAllowListRepository
{
    private readonly string _connectionString;
    /// <summary>
    /// Set only after the table is created. It is read without the lock as a fast path, then
    /// checked again under it.
    /// </summary>
    private bool _initialized;
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public SecurityAllowListRepository(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
    }

    /// <summary>
    /// Adding a range whose normalized text is already stored does nothing and keeps the first
    /// row's note and time, because the cidr column is UNIQUE.
    /// </summary>
    public async Task AddAsync(CidrRange range, string? note, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
            INSERT INTO security_allowlist (id, cidr, note, created_at)
            VALUES (@id, @cidr, @note, @created_at)
            ON CONFLICT (cidr) DO NOTHING";
        cmd.AddWithValue("@id", Guid.NewGuid());
        cmd.AddWithValue("@cidr", range.Normalized);
        cmd.AddWithValue("@note", (object?)note ?? DBNull.Value);
        cmd.AddWithValue("@created_at", DateTime.UtcNow);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Returns true only if a row was deleted. The text is trimmed but not parsed, so it must equal
    /// the stored normalized form exactly.
    /// </summary>
    public async Task<bool> RemoveAsync(string cidrText, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM security_allowlist WHERE cidr = @cidr";
        cmd.AddWithValue("@cidr", cidrText.Trim());
        var rows = await cmd.ExecuteNonQueryAsync(ct);
        return rows > 0;
    }

    /// <summary>
    /// Rows come back oldest first. A stored cidr that CidrRange.TryParse rejects is skipped rather
    /// than failing the whole list.
    /// </summary>
    public async Task<IReadOnlyList<(CidrRange Range, string? Note, DateTime AddedAt)>> ListAsync(CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        var rows = new List<(CidrRange, string?, DateTime)>();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT cidr, note, created_at FROM security_allowlist ORDER BY created_at";
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            if (!CidrRange.TryParse(reader.GetString(0), out var range)) continue;
            rows.Add((range, reader.IsDBNull(1) ? null : reader.GetString(1), reader.GetFieldValue<DateTime>(2)));
        }
        return rows;
    }

    /// <summary>
    /// Double-checked creation: concurrent first calls wait on the semaphore, and only the first
    /// one creates the table. If creation throws, the flag stays false and the next call tries
    /// again.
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
            // SQLite gets TEXT for the id and timestamp columns, and PostgreSQL gets UUID and
            // TIMESTAMPTZ. The cidr column must stay UNIQUE for the ON CONFLICT (cidr) clause in
            // AddAsync to apply.
            var uuidType = isSqlite ? "TEXT" : "UUID";
            var timestampType = isSqlite ? "TEXT" : "TIMESTAMPTZ";
            await ExecAsync(connection, $@"
                CREATE TABLE IF NOT EXISTS security_allowlist (
                    id         {uuidType} PRIMARY KEY,
                    cidr       TEXT NOT NULL UNIQUE,
                    note       TEXT NULL,
                    created_at {timestampType} NOT NULL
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
