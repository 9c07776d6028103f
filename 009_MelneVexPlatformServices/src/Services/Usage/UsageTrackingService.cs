/*
 * Counts how often each named operation runs per UTC day, keeping one row per operation and day in
 * usage_counters on SQLite or PostgreSQL. Every public method first calls EnsureSchemaAsync, which
 * creates the table once per instance, then opens its own connection and picks the SQL dialect
 * through ControlPlaneDatabase.IsSqlite. TrackAsync upserts a counter and only logs errors,
 * GetSinceAsync reads a window of days and lets errors propagate, and GetTrackingStartAsync
 * returns the earliest day or null.
 */
using System.Data;
using System.Data.Common;
using MelneVex.Platform.Services.AppStore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services.Usage;

/// <summary>
/// Origem dos números de uso: as operações rastreadas são marcadas aqui.
///
/// Uma linha por (operação, dia); atualização atômica com upsert.
/// </summary>
public sealed class UsageTrackingService : IUsageTrackingService
{
    private readonly string _connectionString;
    private readonly ILogger<UsageTrackingService> _logger;
    /// <summary>
    /// Set only after CREATE TABLE succeeds, so a failed attempt is retried on the next call.
    /// </summary>
    private bool _initialized;
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public UsageTrackingService(
        IConfiguration configuration,
        ILogger<UsageTrackingService> logger)
    {
        // A missing connection string fails at construction, not on the first tracking call.
        _connectionString = configuration.GetConnectionString("DefaultConnection")
              ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
        _logger = logger;
    }

    public async Task TrackAsync(string operation)
    {
        // Null or blank operation names are dropped without touching the database.
        if (string.IsNullOrWhiteSpace(operation)) return;
        try
        {
            await EnsureSchemaAsync();
            var isSqlite = ControlPlaneDatabase.IsSqlite(_connectionString);
            // The day key is the UTC date as yyyy-MM-dd text; SQLite stores it as is, so string
            // comparison in GetSinceAsync follows date order, and PostgreSQL casts it with ::date.
            var day = DateTime.UtcNow.ToString("yyyy-MM-dd");

            await using var conn = await ControlPlaneDatabase.OpenAsync(_connectionString, CancellationToken.None);
            await using var cmd = conn.CreateCommand();
            // The first call of a day inserts count 1, and later calls hit the primary key and add
            // one. The PostgreSQL form names usage_counters.count so the increment reads the
            // stored row, not the excluded one.
            cmd.CommandText = isSqlite
                ? """
                    INSERT INTO usage_counters (operation, day, count, last_used_at)
                    VALUES (@op, @day, 1, @now)
                    ON CONFLICT(operation, day) DO UPDATE SET count = count + 1, last_used_at = @now
                    """
                : """
                    INSERT INTO usage_counters (operation, day, count, last_used_at)
                    VALUES (@op, @day::date, 1, @now)
                    ON CONFLICT (operation, day) DO UPDATE SET count = usage_counters.count + 1, last_used_at = @now
                    """;
            AddParam(cmd, "@op", operation);
            AddParam(cmd, "@day", day);
            AddParam(cmd, "@now", DateTime.UtcNow);
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            // osservability, mai um buco que faça o build falhar
            _logger.LogWarning(ex, "[Usage] failed to track {Operation}", operation);
        }
    }

    public async Task<IReadOnlyList<UsageCounterRow>> GetSinceAsync(int days)
    {
        await EnsureSchemaAsync();
        // The window includes today: days = 7 subtracts 6, giving today and six earlier UTC days,
        // while days of 1, 0 or below clamp to today only.
        var since = DateTime.UtcNow.Date.AddDays(-Math.Max(0, days - 1)).ToString("yyyy-MM-dd");
        var rows = new List<UsageCounterRow>();
        await using var conn = await ControlPlaneDatabase.OpenAsync(_connectionString, CancellationToken.None);
        await using var cmd = conn.CreateCommand();
        // to_char turns the PostgreSQL date back into the yyyy-MM-dd text SQLite keeps, so both
        // return the same day format.
        cmd.CommandText = ControlPlaneDatabase.IsSqlite(_connectionString)
            ? "SELECT operation, day, count, last_used_at FROM usage_counters WHERE day >= @since ORDER BY operation, day"
            : "SELECT operation, to_char(day, 'YYYY-MM-DD') AS day, count, last_used_at FROM usage_counters WHERE day >= @since::date ORDER BY operation, day";
        AddParam(cmd, "@since", since);

        await using var r = await cmd.ExecuteReaderAsync();
        // The Convert calls accept either provider's types: INTEGER or BIGINT for count, text or
        // timestamp for last_used_at, which may be null.
        while (await r.ReadAsync())
            rows.Add(new UsageCounterRow(
                r.GetString(0),
                r.GetString(1),
                Convert.ToInt64(r.GetValue(2)),
                r.IsDBNull(3) ? null : Convert.ToDateTime(r.GetValue(3))));
        return rows;
    }

    public async Task<DateTime?> GetTrackingStartAsync()
    {
        try
        {
            await EnsureSchemaAsync();
            await using var conn = await ControlPlaneDatabase.OpenAsync(_connectionString, CancellationToken.None);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = ControlPlaneDatabase.IsSqlite(_connectionString)
                ? "SELECT MIN(day) FROM usage_counters"
                : "SELECT MIN(day) FROM usage_counters";
            var v = await cmd.ExecuteScalarAsync();
            if (v is null || v is DBNull) return null;
            // MIN(day) arrives as text or as a date depending on the provider; it is written as an
            // invariant-culture string and parsed so both yield a DateTime.
            return DateTime.Parse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Usage] failed to read tracking start");
            return null;
        }
    }

    /// <summary>
    /// The unlocked check skips the semaphore once ready; the locked check stops a caller that
    /// waited from running CREATE again. If CREATE throws, the flag stays false and the exception
    /// reaches the caller.
    /// </summary>
    private async Task EnsureSchemaAsync()
    {
        if (_initialized) return;
        await _initLock.WaitAsync();
        try
        {
            if (_initialized) return;
            await using var conn = await ControlPlaneDatabase.OpenAsync(_connectionString, CancellationToken.None);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = ControlPlaneDatabase.IsSqlite(_connectionString)
                ? """
                    CREATE TABLE IF NOT EXISTS usage_counters (
                        operation    TEXT NOT NULL,
                        day          TEXT NOT NULL,
                        count        INTEGER NOT NULL DEFAULT 0,
                        last_used_at TEXT,
                        PRIMARY KEY (operation, day)
                    );
                    """
                : """
                    CREATE TABLE IF NOT EXISTS usage_counters (
                        operation    TEXT NOT NULL,
                        day          DATE NOT NULL,
                        count        BIGINT NOT NULL DEFAULT 0,
                        last_used_at TIMESTAMPTZ,
                        PRIMARY KEY (operation, day)
                    );
                    """;
            await cmd.ExecuteNonQueryAsync();
            _initialized = true;
            _logger.LogInformation("[Usage] usage_counters ready");
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// Takes IDbCommand so one helper serves both providers; names keep the @ prefix used in the
    /// SQL.
    /// </summary>
    private static void AddParam(IDbCommand cmd, string name, object value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }
}
