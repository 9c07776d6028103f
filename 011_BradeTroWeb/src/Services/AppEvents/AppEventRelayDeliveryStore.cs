/*
 * Keeps one delivery counter row per source app and target instance pair in
 * app_event_relay_deliveries. RecordDeliveryAsync adds one to a pair's count and stamps the time,
 * and ListAsync returns every row, highest count first. Both methods call EnsureSchemaAsync first,
 * which creates the table once per store instance.
 */
using MelneVex.Platform.Services.AppStore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BradeTro.Web.Services.AppEvents;

/// <summary>SQL-backed delivery counters for the cross-app relay.</summary>
public sealed class AppEventRelayDeliveryStore : IAppEventRelayDeliveryStore
{
    private readonly string _connectionString;
    private readonly ILogger<AppEventRelayDeliveryStore> _logger;
    private bool _initialized;
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public AppEventRelayDeliveryStore(IConfiguration configuration, ILogger<AppEventRelayDeliveryStore> logger)
    {
        // Uses the "AppEvents" connection string when one is configured and falls back to
        // "DefaultConnection" otherwise.
        _connectionString =
            configuration.GetConnectionString("AppEvents")
            ?? configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
        _logger = logger;
    }

    public async Task RecordDeliveryAsync(string sourceAppId, string targetInstanceId, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);

        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // The first delivery for a pair inserts a count of 1, and each later one adds 1 inside the
        // same statement rather than reading and rewriting the count in code. For example, three
        // deliveries from app A to instance i1 leave delivered_count at 3.
        cmd.CommandText = """
            INSERT INTO app_event_relay_deliveries
                (source_app_id, target_instance_id, delivered_count, last_delivery_at)
            VALUES
                (@source_app_id, @target_instance_id, 1, @now)
            ON CONFLICT (source_app_id, target_instance_id) DO UPDATE
                SET delivered_count = app_event_relay_deliveries.delivered_count + 1,
                    last_delivery_at = @now
            """;
        cmd.AddWithValue("@source_app_id", sourceAppId);
        cmd.AddWithValue("@target_instance_id", targetInstanceId);
        // The same @now fills both the insert branch and the update branch, so last_delivery_at is
        // the same either way.
        cmd.AddWithValue("@now", DateTime.UtcNow);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<AppEventRelayDeliveryRow>> ListAsync(CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);

        var rows = new List<AppEventRelayDeliveryRow>();

        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // Sorted by delivered_count descending. Rows with equal counts come back in no defined
        // order.
        cmd.CommandText = """
            SELECT source_app_id, target_instance_id, delivered_count, last_delivery_at
            FROM app_event_relay_deliveries
            ORDER BY delivered_count DESC
            """;
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // GetInt64 matches the BIGINT column. last_delivery_at is a nullable column, so DBNull
            // maps to a null timestamp.
            rows.Add(new AppEventRelayDeliveryRow(
                SourceAppId: reader.GetString(0),
                TargetInstanceId: reader.GetString(1),
                DeliveredCount: reader.GetInt64(2),
                LastDeliveryAtUtc: reader.IsDBNull(3) ? null : reader.GetDateTime(3)
            ));
        }

        return rows;
    }

    private async Task EnsureSchemaAsync(CancellationToken ct)
    {
        if (_initialized) return;
        await _initLock.WaitAsync(ct);
        try
        {
            if (_initialized) return;

            await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
            var isPostgres = !ControlPlaneDatabase.IsSqlite(_connectionString);
            // The timestamp column is TIMESTAMPTZ on PostgreSQL and TEXT otherwise, with no
            // default, because RecordDeliveryAsync always supplies it.
            var tsType = isPostgres ? "TIMESTAMPTZ" : "TEXT";
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = $"""
                CREATE TABLE IF NOT EXISTS app_event_relay_deliveries (
                    source_app_id      TEXT NOT NULL,
                    target_instance_id TEXT NOT NULL,
                    delivered_count    BIGINT NOT NULL DEFAULT 0,
                    last_delivery_at   {tsType} NULL,
                    PRIMARY KEY (source_app_id, target_instance_id)
                )
                """;
            await cmd.ExecuteNonQueryAsync(ct);
            // Set only after the CREATE succeeds, so a failure is retried on the next call.
            _initialized = true;
        }
        finally
        {
            _initLock.Release();
        }
    }
}
