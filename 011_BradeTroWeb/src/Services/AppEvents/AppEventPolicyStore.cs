/*
 * Stores one relay mode per app id in the app_event_policies table and serves reads from an
 * in-memory dictionary of all rows, reloaded when it is older than 30 seconds. GetAsync and
 * ListAsync read through GetCacheAsync. SetAsync upserts one row and then clears the load
 * timestamp, so the next read reloads. Every database path first calls EnsureSchemaAsync, which
 * creates the table once per store instance. Apps with no row get AppEventPolicy.DefaultFor on
 * lookup but do not appear in ListAsync.
 */
using System.Data.Common;
using MelneVex.Platform.Services.AppStore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Services.AppEvents;

/// <summary>SQL-backed store for per-app relay policies.</summary>
public sealed class AppEventPolicyStore : IAppEventPolicyStore
{
    private readonly string _connectionString;
    private readonly ILogger<AppEventPolicyStore> _logger;

    private const int CacheSeconds = 30;
    private DateTime _cacheLoadedAtUtc = DateTime.MinValue;
    /// <summary>
    /// Keys are case-insensitive, so "MyApp" and "myapp" find the same entry. The whole dictionary
    /// is replaced on each reload rather than changed in place.
    /// </summary>
    private Dictionary<string, AppEventPolicy> _cache = new(StringComparer.OrdinalIgnoreCase);
    private bool _initialized;
    /// <summary>
    /// _initLock is a semaphore because schema setup awaits the database. _cacheLock is a plain
    /// lock that only guards the timestamp and the dictionary reference, and it is never held
    /// across an await.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);
    private readonly object _cacheLock = new();

    public AppEventPolicyStore(IConfiguration configuration, ILogger<AppEventPolicyStore> logger)
    {
        _connectionString = configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
        _logger = logger;
    }

    // ── IAppEventPolicyStore ────────────────────────────────────────────────

    public async Task<AppEventPolicy> GetAsync(string appId, CancellationToken ct = default)
    {
        // A null or blank appId returns a default policy without any database access. Null becomes
        // an empty AppId.
        if (string.IsNullOrWhiteSpace(appId))
            return AppEventPolicy.DefaultFor(appId ?? "");

        var all = await GetCacheAsync(ct);
        return all.TryGetValue(appId, out var p) ? p : AppEventPolicy.DefaultFor(appId);
    }

    public async Task SetAsync(string appId, AppEventPolicyMode mode, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);

        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // Upsert keyed on app_id: a second call for the same app overwrites the mode and timestamp
        // instead of adding a row.
        cmd.CommandText = """
            INSERT INTO app_event_policies (app_id, mode, updated_at)
            VALUES (@app_id, @mode, @updated)
            ON CONFLICT (app_id) DO UPDATE SET
                mode = EXCLUDED.mode,
                updated_at = @updated
            """;
        cmd.AddWithValue("@app_id", appId);
        // The mode is stored as the enum name text and read back with Enum.TryParse in
        // GetCacheAsync.
        cmd.AddWithValue("@mode", mode.ToString());
        cmd.AddWithValue("@updated", DateTime.UtcNow);
        await cmd.ExecuteNonQueryAsync(ct);

        // Invalidate cache so next read is fresh
        lock (_cacheLock) { _cacheLoadedAtUtc = DateTime.MinValue; }

        _logger.LogInformation("[AppEvents] policy for {AppId} set to {Mode}.", appId, mode);
    }

    public async Task<IReadOnlyList<AppEventPolicy>> ListAsync(CancellationToken ct = default)
    {
        var cache = await GetCacheAsync(ct);
        // Copies the values into a new list in dictionary enumeration order. No sorting is
        // applied.
        return cache.Values.ToList();
    }

    // ── Cache helpers ───────────────────────────────────────────────────────

    private async Task<Dictionary<string, AppEventPolicy>> GetCacheAsync(CancellationToken ct)
    {
        // The freshness check runs under the lock, but the lock is released before the database
        // load because a lock block cannot contain an await.
        lock (_cacheLock)
        {
            if (_cacheLoadedAtUtc != DateTime.MinValue &&
                DateTime.UtcNow - _cacheLoadedAtUtc < TimeSpan.FromSeconds(CacheSeconds))
                return _cache;
        }

        await EnsureSchemaAsync(ct);

        var loaded = new Dictionary<string, AppEventPolicy>(StringComparer.OrdinalIgnoreCase);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT app_id, mode, updated_at FROM app_event_policies ORDER BY updated_at";
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var appId = reader.GetString(0);
            // Mode text that does not parse falls back to AppEventPolicy.Default, which is
            // Enforce.
            var mode = Enum.TryParse<AppEventPolicyMode>(reader.GetString(1), out var m) ? m : AppEventPolicy.Default;
            var updatedAt = reader.GetDateTime(2);
            // Values read back with an unspecified Kind are relabelled as UTC without shifting the
            // clock time, matching the DateTime.UtcNow that SetAsync writes.
            if (updatedAt.Kind != DateTimeKind.Utc)
                updatedAt = DateTime.SpecifyKind(updatedAt, DateTimeKind.Utc);
            // Indexer assignment, so two rows whose app_id differs only by case collapse into one
            // entry, and the later row read wins. Rows are read oldest first, so the newest row wins.
            loaded[appId] = new AppEventPolicy(appId, mode, updatedAt);
        }

        // The new dictionary and its timestamp are published together under the lock.
        lock (_cacheLock)
        {
            _cache = loaded;
            _cacheLoadedAtUtc = DateTime.UtcNow;
        }

        return loaded;
    }

    private async Task EnsureSchemaAsync(CancellationToken ct = default)
    {
        if (_initialized) return;
        await _initLock.WaitAsync(ct);
        try
        {
            if (_initialized) return;

            await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
            var isPostgres = !ControlPlaneDatabase.IsSqlite(_connectionString);
            // PostgreSQL gets TIMESTAMPTZ with NOW(). Otherwise the column is TEXT with SQLite's
            // datetime('now'). Only these fixed literals are interpolated into the SQL.
            var tsType = isPostgres ? "TIMESTAMPTZ" : "TEXT";
            var tsDefault = isPostgres ? "DEFAULT NOW()" : "DEFAULT (datetime('now'))";
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = $"""
                CREATE TABLE IF NOT EXISTS app_event_policies (
                    app_id     TEXT PRIMARY KEY,
                    mode       TEXT NOT NULL,
                    updated_at {tsType} NOT NULL {tsDefault}
                );
                """;
            await cmd.ExecuteNonQueryAsync(ct);
            // Set only after CREATE succeeds, so a failed attempt is retried on the next call.
            _initialized = true;
            _logger.LogInformation("[AppEvents] app_event_policies table ensured.");
        }
        finally
        {
            _initLock.Release();
        }
    }
}
