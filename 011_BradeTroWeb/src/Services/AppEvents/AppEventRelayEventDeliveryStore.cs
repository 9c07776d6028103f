/*
 * Keeps a SQL ledger of relayed event deliveries and lists the newest ones. Both public methods
 * first call EnsureSchemaAsync, which creates the table once per store instance behind a flag and
 * a semaphore. RecordAsync inserts one row per event and target, ignores repeats of that pair, and
 * then, at most once an hour, deletes rows older than seven days. ListRecentAsync returns rows
 * newest first, up to the requested count. Every operation opens its own connection from a
 * connection string chosen once in the constructor.
 */
using System.Data.Common;
using MelneVex.Platform.Services.AppStore;
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// Durable ledger of events the relay has DELIVERED to a target instance
/// through an opted-in grant, so the Admin Web monitor can show
/// cross-app traffic BETWEEN apps: the platform's own event ledgers
/// (FlowEventStore) only see events emitted INSIDE the platform process,
/// so app↔app relay hops were invisible to every monitor.
///
/// One row per (event, target): if a single event fans out to two
/// grants/targets, each delivery is its own row. Retention-pruned the
/// same way the DLQ is.
/// </summary>
public sealed class AppEventRelayEventDeliveryStore : IAppEventRelayEventDeliveryStore
{
    private readonly string _connectionString;
    private readonly ILogger<AppEventRelayEventDeliveryStore> _logger;

    /// <summary>
    /// Set only after CREATE TABLE succeeds, so a failed creation is retried on the next call.
    /// </summary>
    private bool _initialized;
    private readonly SemaphoreSlim _initLock = new(1, 1);
    /// <summary>
    /// Starting at MinValue makes the first RecordAsync call on a new instance always run a prune.
    /// </summary>
    private DateTime _lastPruneUtc = DateTime.MinValue;
    /// <summary>
    /// Rows whose delivered_at is more than seven days before the prune time are deleted.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(7);

    public AppEventRelayEventDeliveryStore(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        ILogger<AppEventRelayEventDeliveryStore> logger)
    {
        // "AppEvents" takes precedence, and "DefaultConnection" is used only when it is absent.
        _connectionString = configuration.GetConnectionString("AppEvents")
            ?? configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
        _logger = logger;
    }

    public async Task RecordAsync(string eventId, string sourceAppId, string eventType,
        string targetInstanceId, string title, CancellationToken ct = default)
    {
        // The schema is ensured before inserting so that the first write to a fresh database does
        // not hit a missing table.
        await EnsureSchemaAsync(ct);
        await using (var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct))
        await using (var cmd = connection.CreateCommand())
        {
            // The conflict target is the table's primary key, so redelivering an event to the same
            // target keeps the first row and its original delivered_at, while delivering it to
            // another target adds a row.
            cmd.CommandText = @"
                INSERT INTO app_event_relay_event_deliveries
                    (event_id, source_app_id, event_type, target_instance_id, title, delivered_at)
                VALUES
                    (@event_id, @source_app_id, @event_type, @target_instance_id, @title, @now)
                ON CONFLICT (event_id, target_instance_id) DO NOTHING";
            cmd.AddWithValue("@event_id", eventId);
            cmd.AddWithValue("@source_app_id", sourceAppId);
            cmd.AddWithValue("@event_type", eventType);
            cmd.AddWithValue("@target_instance_id", targetInstanceId);
            // A null title is stored as an empty string to satisfy the NOT NULL column.
            cmd.AddWithValue("@title", title ?? "");
            // The timestamp comes from the application clock in UTC, and both pruning and the
            // recent-list ordering rely on it.
            cmd.AddWithValue("@now", DateTime.UtcNow);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        // Opportunistic prune — at most once an hour — so the table
        // stays bounded without a background service.
        if (DateTime.UtcNow - _lastPruneUtc > TimeSpan.FromHours(1))
        {
            // The stamp is moved before the delete runs, so a failed prune also waits an hour
            // before the next try. For example, after a prune at 10:00, records at 10:30 skip it
            // and a record at 11:01 prunes again.
            _lastPruneUtc = DateTime.UtcNow;
            // Prune errors, including cancellation through ct, are logged at debug level and
            // swallowed, so the insert that already succeeded is not reported as failed.
            try
            {
                await using var pruneConn = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
                await using var cmd = pruneConn.CreateCommand();
                cmd.CommandText = "DELETE FROM app_event_relay_event_deliveries WHERE delivered_at < @cutoff";
                // For example, a prune at noon deletes rows delivered before noon seven days
                // earlier.
                cmd.AddWithValue("@cutoff", DateTime.UtcNow - Retention);
                await cmd.ExecuteNonQueryAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "[AppEvents] relay event-delivery prune failed (non-fatal)");
            }
        }
    }

    public async Task<IReadOnlyList<AppEventRelayEventDeliveryRow>> ListRecentAsync(
        int take = 200, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        var rows = new List<AppEventRelayEventDeliveryRow>();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
            SELECT event_id, source_app_id, event_type, target_instance_id, title, delivered_at
            FROM app_event_relay_event_deliveries
            ORDER BY delivered_at DESC
            LIMIT @take";
        // The take value is bound straight into LIMIT without any clamping here.
        cmd.AddWithValue("@take", take);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // The ordinals follow the SELECT column order, and all of these columns are NOT NULL.
            rows.Add(new AppEventRelayEventDeliveryRow(
                EventId: reader.GetString(0),
                SourceAppId: reader.GetString(1),
                EventType: reader.GetString(2),
                TargetInstanceId: reader.GetString(3),
                Title: reader.GetString(4),
                DeliveredAtUtc: reader.GetDateTime(5)));
        }
        return rows;
    }

    /// <summary>
    /// The flag is checked once without the lock as a fast path and again inside the lock, so
    /// concurrent first callers create the table only once.
    /// </summary>
    private async Task EnsureSchemaAsync(CancellationToken ct)
    {
        if (_initialized)
            return;
        await _initLock.WaitAsync(ct);
        try
        {
            if (_initialized)
                return;
            await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
            var isSqlite = ControlPlaneDatabase.IsSqlite(_connectionString);
            // SQLite stores delivered_at as TEXT, and any other provider uses TIMESTAMPTZ.
            string Ts(string sqliteType) => isSqlite ? "TEXT" : "TIMESTAMPTZ";
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = $@"
                CREATE TABLE IF NOT EXISTS app_event_relay_event_deliveries (
                    event_id           TEXT NOT NULL,
                    source_app_id      TEXT NOT NULL,
                    event_type         TEXT NOT NULL,
                    target_instance_id TEXT NOT NULL,
                    title              TEXT NOT NULL DEFAULT '',
                    delivered_at       {Ts("TEXT")} NOT NULL,
                    PRIMARY KEY (event_id, target_instance_id)
                )";
            await cmd.ExecuteNonQueryAsync(ct);
            _initialized = true;
        }
        finally
        {
            // The release sits in finally so that a failed CREATE does not leave later callers
            // blocked on the semaphore.
            _initLock.Release();
        }
    }
}
