/*
 * Keeps relay grants in the app_event_relay_grants table and serves reads from an in-memory copy
 * that stays fresh for 30 seconds. Reads go through GetCacheAsync, which returns the cached list
 * while it is fresh and otherwise reloads every row, newest id first, then swaps the list in under
 * _cacheLock. Create, revoke and activate write straight to the database and then reset the load
 * time, so the next read reloads instead of waiting out the 30 seconds. Every path first runs
 * EnsureSchemaAsync, which creates the table once per instance, with column types chosen for
 * SQLite or PostgreSQL.
 */
using MelneVex.Platform.Services.AppStore;
using Npgsql;

namespace BradeTro.Web.Services.AppEvents;

/// <summary>Persists cross-app event relay grants in the control-plane database.</summary>
public sealed class AppEventRelayGrantStore : IAppEventRelayGrantStore
{
    /// <summary>
    /// Freshness window for the cached list; a grant written by another process is not seen here
    /// until the window runs out.
    /// </summary>
    private const int CacheSeconds = 30;

    /// <summary>
    /// Serialises table creation across concurrent first calls; the cache uses a plain lock instead
    /// because it is never held across an await.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);
    private readonly object _cacheLock = new();
    private readonly string _connectionString;
    private readonly ILogger<AppEventRelayGrantStore> _logger;
    private List<AppEventRelayGrant> _cache = [];
    /// <summary>
    /// DateTime.MinValue marks the cache as stale; it starts with that default, so the first read
    /// always loads from the database.
    /// </summary>
    private DateTime _cacheLoadedAtUtc;
    private bool _initialized;

    public AppEventRelayGrantStore(
        IConfiguration configuration,
        ILogger<AppEventRelayGrantStore> logger)
    {
        _connectionString = configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
        _logger = logger;
    }

    public async Task<IReadOnlyList<AppEventRelayGrant>> FindMatchesAsync(
        string? sourceAppId,
        string? eventType,
        CancellationToken ct = default)
    {
        var grants = await GetCacheAsync(ct);
        // Where builds a new list on each call, so callers never receive the shared cached list
        // itself.
        return grants.Where(g => g.Matches(sourceAppId, eventType)).ToList();
    }

    public async Task<IReadOnlyList<AppEventRelayGrant>> ListAsync(
        bool includeRevoked,
        CancellationToken ct = default)
    {
        var grants = await GetCacheAsync(ct);
        // Both branches copy, so callers cannot change the cached list; a grant counts as revoked
        // when RevokedAtUtc is set.
        return includeRevoked ? grants.ToList() : grants.Where(g => g.RevokedAtUtc is null).ToList();
    }

    public async Task CreateAsync(
        string sourceAppId,
        string eventTypeFilter,
        string targetInstanceId,
        string? createdBy,
        CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            INSERT INTO app_event_relay_grants
                (source_app_id, event_type_filter, target_instance_id, created_by, created_at)
            VALUES (@source_app_id, @event_type_filter, @target_instance_id, @created_by, @created_at)
            """;
        cmd.AddWithValue("@source_app_id", sourceAppId);
        cmd.AddWithValue("@event_type_filter", eventTypeFilter);
        cmd.AddWithValue("@target_instance_id", targetInstanceId);
        cmd.AddWithValue("@created_by", createdBy ?? "");
        cmd.AddWithValue("@created_at", DateTime.UtcNow);
        await cmd.ExecuteNonQueryAsync(ct);
        // Resetting the load time after the write makes the next read hit the database, so the new
        // grant shows up at once in this instance.
        InvalidateCache();
        _logger.LogInformation("[AppEvents] relay grant created: {SourceAppId} ({Filter}) -> {TargetInstanceId}.",
            sourceAppId, eventTypeFilter, targetInstanceId);
    }

    public async Task RevokeAsync(long id, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // An id that matches no row updates nothing and raises no error, and the cache is still
        // reset; revoking an already revoked grant moves revoked_at to the current time.
        cmd.CommandText = "UPDATE app_event_relay_grants SET revoked_at = @revoked WHERE id = @id";
        cmd.AddWithValue("@revoked", DateTime.UtcNow);
        cmd.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync(ct);
        InvalidateCache();
        _logger.LogInformation("[AppEvents] relay grant {GrantId} revoked.", id);
    }

    public async Task ActivateAsync(long id, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // Clearing revoked_at makes the grant pass ListAsync's active filter again.
        cmd.CommandText = "UPDATE app_event_relay_grants SET revoked_at = NULL WHERE id = @id";
        cmd.AddWithValue("@id", id);
        await cmd.ExecuteNonQueryAsync(ct);
        InvalidateCache();
        _logger.LogInformation("[AppEvents] relay grant {GrantId} re-activated.", id);
    }

    private void InvalidateCache()
    {
        lock (_cacheLock)
            _cacheLoadedAtUtc = DateTime.MinValue;
    }

    private async Task<List<AppEventRelayGrant>> GetCacheAsync(CancellationToken ct)
    {
        lock (_cacheLock)
        {
            // Example: loaded at 12:00:00, a read at 12:00:29 returns the cached list, while at
            // 12:00:30 the difference is no longer under 30 seconds and the table is read again.
            if (_cacheLoadedAtUtc != DateTime.MinValue &&
                DateTime.UtcNow - _cacheLoadedAtUtc < TimeSpan.FromSeconds(CacheSeconds))
            {
                return _cache;
            }
        }

        // The database read runs outside the lock because a lock cannot span an await; readers
        // that arrive together may each reload, and the last to finish sets the cache.
        await EnsureSchemaAsync(ct);
        var grants = new List<AppEventRelayGrant>();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT id, source_app_id, event_type_filter, target_instance_id,
                   created_at, created_by, revoked_at
            FROM app_event_relay_grants
            ORDER BY id DESC
            """;
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            grants.Add(new AppEventRelayGrant
            {
                Id = Convert.ToInt64(reader.GetValue(0)),
                SourceAppId = reader.GetString(1),
                EventTypeFilter = reader.GetString(2),
                TargetInstanceId = reader.GetString(3),
                CreatedAtUtc = DateTime.SpecifyKind(reader.GetDateTime(4), DateTimeKind.Utc),
                CreatedBy = reader.GetString(5),
                RevokedAtUtc = reader.IsDBNull(6) ? null : DateTime.SpecifyKind(reader.GetDateTime(6), DateTimeKind.Utc),
            });
        }

        lock (_cacheLock)
        {
            _cache = grants;
            _cacheLoadedAtUtc = DateTime.UtcNow;
        }
        return grants;
    }

    private async Task EnsureSchemaAsync(CancellationToken ct = default)
    {
        // The unlocked check lets calls after the first skip the semaphore; the repeated check
        // inside the lock stops a waiting caller from running the CREATE a second time.
        if (_initialized) return;
        await _initLock.WaitAsync(ct);
        try
        {
            if (_initialized) return;
            await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
            var isSqlite = ControlPlaneDatabase.IsSqlite(_connectionString);
            // The provider sets the id and timestamp types: SQLite gets an autoincrement integer
            // key and text timestamps, PostgreSQL a BIGSERIAL key and TIMESTAMPTZ.
            var autoId = isSqlite ? "INTEGER PRIMARY KEY AUTOINCREMENT" : "BIGSERIAL PRIMARY KEY";
            var ts = isSqlite ? "TEXT" : "TIMESTAMPTZ";
            var now = isSqlite ? "DEFAULT (datetime('now'))" : "DEFAULT NOW()";
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = $"""
                CREATE TABLE IF NOT EXISTS app_event_relay_grants (
                    id                 {autoId},
                    source_app_id      TEXT NOT NULL,
                    event_type_filter  TEXT NOT NULL,
                    target_instance_id TEXT NOT NULL,
                    created_at         {ts} NOT NULL {now},
                    created_by         TEXT NOT NULL DEFAULT '',
                    revoked_at         {ts} NULL
                );
                """;
            await cmd.ExecuteNonQueryAsync(ct);
            // Set only after the CREATE succeeds, so a failed attempt is tried again on the next
            // call.
            _initialized = true;
            _logger.LogInformation("[AppEvents] app_event_relay_grants table ensured.");
        }
        finally
        {
            // Runs on the early return and on exceptions too, so a failure never leaves later
            // callers blocked.
            _initLock.Release();
        }
    }
}
