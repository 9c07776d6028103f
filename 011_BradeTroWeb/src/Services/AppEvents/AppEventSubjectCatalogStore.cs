/*
 * Catalogs which event types each app has sent, keeping one row per (app, event type) pair with a
 * running count and first/last seen times, and lists that catalog for display. Both public methods
 * first call EnsureSchemaAsync, which creates the table at most once per instance. Each call then
 * opens its own connection through ControlPlaneDatabase, so no connection is shared between calls.
 */
using System.Data.Common;
using MelneVex.Platform.Services.AppStore;

namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// Relational <see cref="IAppEventSubjectCatalogStore"/>. The
/// <c>(app_id, event_type)</c> primary key makes the upsert an atomic
/// <c>ON CONFLICT</c> so concurrent ingest writers can't double-count.
/// </summary>
public sealed class AppEventSubjectCatalogStore : IAppEventSubjectCatalogStore
{
    private readonly string _connectionString;
    private readonly Microsoft.Extensions.Logging.ILogger<AppEventSubjectCatalogStore> _logger;
    private readonly SemaphoreSlim _initLock = new(1, 1);
    private bool _initialized;

    public AppEventSubjectCatalogStore(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        Microsoft.Extensions.Logging.ILogger<AppEventSubjectCatalogStore> logger)
    {
        // "AppEvents" wins when both names are configured; if neither is present the constructor
        // throws, so a missing setting fails at construction rather than on the first write.
        _connectionString =
            configuration.GetConnectionString("AppEvents")
            ?? configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
        _logger = logger;
    }

    public async Task RecordAsync(string appId, string eventType, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // A first sighting inserts count 1 with both timestamps set to @now; later sightings hit
        // the primary-key conflict and only add one to count and move last_seen_at, so
        // first_seen_at keeps its original value (three calls give count 3).
        cmd.CommandText = @"
            INSERT INTO app_event_subjects
                (app_id, event_type, count, first_seen_at, last_seen_at)
            VALUES
                (@app_id, @event_type, 1, @now, @now)
            ON CONFLICT (app_id, event_type) DO UPDATE
                SET count = app_event_subjects.count + 1,
                    last_seen_at = @now";
        cmd.AddWithValue("@app_id", appId);
        cmd.AddWithValue("@event_type", eventType);
        // One UTC value fills both @now uses, so a newly inserted row has identical first and last
        // seen times.
        cmd.AddWithValue("@now", DateTime.UtcNow);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<AppEventSubjectRow>> ListAsync(CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // Rows are grouped by app, most frequent type first, with ties broken alphabetically by
        // event_type.
        cmd.CommandText = @"
            SELECT app_id, event_type, count, first_seen_at, last_seen_at
            FROM app_event_subjects
            ORDER BY app_id, count DESC, event_type";
        var rows = new List<AppEventSubjectRow>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            rows.Add(new AppEventSubjectRow(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetInt64(2),
                reader.GetDateTime(3),
                reader.GetDateTime(4)));
        }
        return rows;
    }

    private async Task EnsureSchemaAsync(CancellationToken ct)
    {
        // Unlocked fast path for every call after the first; the second check under the lock stops
        // concurrent first callers from each running the CREATE.
        if (_initialized) return;
        await _initLock.WaitAsync(ct);
        try
        {
            if (_initialized) return;
            await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
            var isSqlite = ControlPlaneDatabase.IsSqlite(_connectionString);
            // SQLite has no TIMESTAMPTZ type, so timestamps become TEXT there.
            var timestampType = isSqlite ? "TEXT" : "TIMESTAMPTZ";
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = $@"
                CREATE TABLE IF NOT EXISTS app_event_subjects (
                    app_id         TEXT NOT NULL,
                    event_type     TEXT NOT NULL,
                    count          BIGINT NOT NULL DEFAULT 0,
                    first_seen_at  {timestampType} NOT NULL,
                    last_seen_at   {timestampType} NOT NULL,
                    PRIMARY KEY (app_id, event_type)
                )";
            await cmd.ExecuteNonQueryAsync(ct);
            // Set only after the CREATE succeeds, so a failed or cancelled attempt leaves it false
            // and the next call retries.
            _initialized = true;
        }
        finally
        {
            // Released in finally so an exception during schema creation cannot leave later
            // callers waiting forever.
            _initLock.Release();
        }
    }
}
