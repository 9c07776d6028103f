/*
 * Stores denied address ranges in the security_denylist table, each with an optional note and the
 * name of whoever added it, on SQLite or PostgreSQL. Each public method runs EnsureSchemaAsync
 * before opening its own short-lived connection. Ranges are stored as CidrRange's normalized text
 * and come back, oldest first, as SecurityDenyListEntry objects.
 */
using System.Data.Common;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Domain.Interfaces;
using MelneVex.Platform.Domain.ValueObjects;
using MelneVex.Platform.Services.AppStore;

namespace BradeTro.Web.Services.Security;

public sealed class SecurityDenyListRepository : ISecurityDenyListRepository
{
    private readonly string _connectionString;
    private bool _initialized;
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public SecurityDenyListRepository(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
    }

    /// <summary>
    /// A range whose normalized text is already stored is left untouched, keeping the first row's
    /// note, creator and time. The UNIQUE cidr column is what makes ON CONFLICT (cidr) apply.
    /// </summary>
    public async Task AddAsync(CidrRange range, string? note, string? createdBy, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
            INSERT INTO security_denylist (id, cidr, note, created_by, created_at)
            VALUES (@id, @cidr, @note, @created_by, @created_at)
            ON CONFLICT (cidr) DO NOTHING";
        // A new id is generated on every call, even when the insert is then skipped as a
        // duplicate.
        cmd.AddWithValue("@id", Guid.NewGuid());
        cmd.AddWithValue("@cidr", range.Normalized);
        cmd.AddWithValue("@note", (object?)note ?? DBNull.Value);
        cmd.AddWithValue("@created_by", (object?)createdBy ?? DBNull.Value);
        cmd.AddWithValue("@created_at", DateTime.UtcNow);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// The trimmed text is compared with the stored normalized form without parsing it. Surrounding
    /// spaces therefore don't matter, but any other spelling of the same range matches nothing.
    /// Returns true only if a row was deleted.
    /// </summary>
    public async Task<bool> RemoveAsync(string cidrText, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM security_denylist WHERE cidr = @cidr";
        cmd.AddWithValue("@cidr", cidrText.Trim());
        var rows = await cmd.ExecuteNonQueryAsync(ct);
        return rows > 0;
    }

    public async Task<IReadOnlyList<SecurityDenyListEntry>> ListAsync(CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        var items = new List<SecurityDenyListEntry>();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT id, cidr, note, created_by, created_at FROM security_denylist ORDER BY created_at";
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // A row whose cidr no longer parses is skipped rather than failing the whole list.
            if (!CidrRange.TryParse(reader.GetString(1), out var range)) continue;
            // Columns are read by position, so the reads must follow the SELECT order: id, cidr,
            // note, created_by, created_at.
            items.Add(new SecurityDenyListEntry
            {
                Id = reader.GetGuid(0),
                Range = range,
                Note = reader.IsDBNull(2) ? null : reader.GetString(2),
                CreatedBy = reader.IsDBNull(3) ? null : reader.GetString(3),
                CreatedAtUtc = reader.GetFieldValue<DateTime>(4),
            });
        }
        return items;
    }

    /// <summary>
    /// Double-checked creation: the unlocked check skips the semaphore once the table exists, and
    /// the check under the lock stops a second waiter from repeating the work. If creation throws,
    /// the flag stays false and the next call retries.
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
            var uuidType = isSqlite ? "TEXT" : "UUID";
            var timestampType = isSqlite ? "TEXT" : "TIMESTAMPTZ";
            await ExecAsync(connection, $@"
                CREATE TABLE IF NOT EXISTS security_denylist (
                    id         {uuidType} PRIMARY KEY,
                    cidr       TEXT NOT NULL UNIQUE,
                    note       TEXT NULL,
                    created_by TEXT NULL,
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
