/*
 * Stores rule violations for app events in one table on SQLite or PostgreSQL, and supports insert,
 * lookup by id, filtered listing, open counts, resolution and pruning. Every public method first
 * awaits EnsureSchemaAsync. On the first call per instance, that method creates the table and its
 * two indexes and prunes resolved rows older than 30 days. Each method then opens its own
 * connection through ControlPlaneDatabase.OpenAsync for a single command. Reason and Status are
 * stored as enum names, the counting and pruning SQL compares status to the literal 'Open', and
 * MapFromReader parses the names back.
 */
using MelneVex.Platform.Services.AppStore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Data.Common;

namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// SQLite/PostgreSQL-based repository for app event violations.
/// </summary>
public sealed class AppEventViolationRepository : IAppEventViolationRepository
{
    /// <summary>
    /// Read from the "AppEvents" connection string when present, otherwise from
    /// "DefaultConnection"; the constructor throws if neither is configured.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<AppEventViolationRepository> _logger;
    /// <summary>
    /// With _initialized, forms a check, lock, recheck sequence in EnsureSchemaAsync so that
    /// concurrent first calls run schema setup only once.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);
    /// <summary>
    /// Set only after every setup statement succeeds, so a failed setup is tried again on the next
    /// call.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// MapFromReader reads these columns by ordinal 0 to 12, so adding or reordering a column here
    /// requires the same change there.
    /// </summary>
    private const string SelectColumns = """
        SELECT id, event_id, app_id, instance_id_claimed, subject, reason,
               payload_json, error, status, occurred_at, created_at, resolved_at, resolution_note
        FROM app_event_violations
        """;

    public AppEventViolationRepository(
        IConfiguration configuration,
        ILogger<AppEventViolationRepository> logger)
    {
        _connectionString = configuration.GetConnectionString("AppEvents")
            ?? configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
        _logger = logger;
    }

    /// <summary>
    /// Inserts one row with resolved_at and resolution_note left NULL, keeping whatever Status the
    /// caller set.
    /// </summary>
    public async Task RecordAsync(AppEventViolation violation, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            INSERT INTO app_event_violations
                (id, event_id, app_id, instance_id_claimed, subject, reason,
                 payload_json, error, status, occurred_at, created_at)
            VALUES
                (@id, @event_id, @app_id, @instance_id_claimed, @subject, @reason,
                 @payload_json, @error, @status, @occurred_at, @created_at)
            """;
        cmd.AddWithValue("@id", violation.Id);
        cmd.AddWithValue("@event_id", violation.EventId);
        cmd.AddWithValue("@app_id", violation.AppId);
        cmd.AddWithValue("@instance_id_claimed", violation.InstanceIdClaimed);
        cmd.AddWithValue("@subject", violation.Subject);
        // Stored as the enum member name; a renamed member no longer parses in MapFromReader, and
        // old rows fall back to its default there.
        cmd.AddWithValue("@reason", violation.Reason.ToString());
        cmd.AddWithValue("@payload_json", violation.PayloadJson);
        // A null Error is sent as DBNull so that the column is written as SQL NULL.
        cmd.AddWithValue("@error", (object?)violation.Error ?? DBNull.Value);
        cmd.AddWithValue("@status", violation.Status.ToString());
        cmd.AddWithValue("@occurred_at", violation.OccurredAt);
        // created_at is taken from the application clock in UTC, not from the column default.
        cmd.AddWithValue("@created_at", DateTime.UtcNow);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<AppEventViolation?> GetAsync(Guid id, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
        SELECT id, event_id, app_id, instance_id_claimed, subject, reason,
               payload_json, error, status, occurred_at, created_at, resolved_at, resolution_note
        FROM app_event_violations WHERE id = @id
        """;
        cmd.AddWithValue("@id", id);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // id is the primary key, so at most one row matches; no matching row yields null.
        return await reader.ReadAsync(ct) ? MapFromReader(reader) : null;
    }

    /// <summary>
    /// Returns rows newest first by created_at, capped at take rows. A filter left null, or an
    /// appId that is null or empty, is not applied.
    /// </summary>
    public async Task<IReadOnlyList<AppEventViolation>> ListAsync(
        AppEventViolationStatus? status    = null,
        AppEventViolationReason? reason    = null,
        string?                  appId     = null,
        int                      take      = 200,
        CancellationToken        ct        = default)
    {
        await EnsureSchemaAsync(ct);
        var result = new List<AppEventViolation>();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);

        // Build WHERE clause from optional filters.
        var conditions = new List<string>();
        // Each condition added here needs its parameter bound further down under the same guard; a
        // condition without its bound parameter fails when the command runs.
        if (status.HasValue) conditions.Add("status = @status");
        if (reason.HasValue) conditions.Add("reason = @reason");
        if (!string.IsNullOrEmpty(appId)) conditions.Add("app_id = @app_id");

        await using var cmd = connection.CreateCommand();
        // Example: status Open and appId "a1" produce "... WHERE status = @status AND app_id =
        // @app_id ORDER BY created_at DESC LIMIT @take". With no filters, only ORDER BY and LIMIT
        // are appended.
        cmd.CommandText = SelectColumns +
            (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "") +
            " ORDER BY created_at DESC LIMIT @take";

        if (status.HasValue) cmd.AddWithValue("@status", status.Value.ToString());
        if (reason.HasValue) cmd.AddWithValue("@reason", reason.Value.ToString());
        if (!string.IsNullOrEmpty(appId)) cmd.AddWithValue("@app_id", appId);
        // A take of 0 returns an empty list.
        cmd.AddWithValue("@take", take);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            result.Add(MapFromReader(reader));

        return result;
    }

    /// <summary>
    /// Counts open rows per app_id. Apps with no open violations are absent from the result, not
    /// mapped to 0.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int>> CountOpenByAppAsync(
        CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT app_id, COUNT(*) FROM app_event_violations
            WHERE status = 'Open'
            GROUP BY app_id
            """;
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            result[reader.GetString(0)] = Convert.ToInt32(reader.GetValue(1));
        return result;
    }

    public async Task<int> CountOpenAsync(CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM app_event_violations WHERE status = 'Open'";
        var result = await cmd.ExecuteScalarAsync(ct);
        // COUNT(*) always yields one row, so an empty table gives 0 through the conversion.
        return result is not null ? Convert.ToInt32(result) : 0;
    }

    /// <summary>
    /// Changes a row only while it is still 'Open'. Resolving twice, or resolving an unknown id,
    /// returns false and leaves the first resolution's time and note in place.
    /// </summary>
    public async Task<bool> ResolveAsync(
        Guid                     id,
        AppEventViolationStatus  status,
        string?                  note,
        CancellationToken        ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            UPDATE app_event_violations
            SET status = @status, resolved_at = @resolved, resolution_note = @note
            WHERE id = @id AND status = 'Open'
            """;
        cmd.AddWithValue("@id", id);
        cmd.AddWithValue("@status", status.ToString());
        // The resolution time is the UTC clock at the moment of the call.
        cmd.AddWithValue("@resolved", DateTime.UtcNow);
        cmd.AddWithValue("@note", (object?)note ?? DBNull.Value);
        var affected = await cmd.ExecuteNonQueryAsync(ct);
        return affected > 0;
    }

    /// <summary>
    /// Deletes only resolved rows whose resolved_at is earlier than now minus olderThan; open rows
    /// and rows without resolved_at are kept. Example: with olderThan of 7 days, a run at noon
    /// removes rows resolved before noon seven days earlier.
    /// </summary>
    public async Task DeleteOldAsync(TimeSpan olderThan, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            DELETE FROM app_event_violations
            WHERE status != 'Open' AND resolved_at IS NOT NULL AND resolved_at < @cutoff
            """;
        cmd.AddWithValue("@cutoff", DateTime.UtcNow - olderThan);
        var deleted = await cmd.ExecuteNonQueryAsync(ct);
        // Logs only when rows were deleted, giving the count and the olderThan span.
        if (deleted > 0)
            _logger.LogInformation(
                "[AppEvents] pruned {Count} resolved violations older than {Cutoff}.", deleted, olderThan);
    }

    // -----------------------------------------------------------------------
    // Schema
    // -----------------------------------------------------------------------

    private async Task EnsureSchemaAsync(CancellationToken ct = default)
    {
        // Fast path for every call after setup. The check repeated after the lock catches a caller
        // that waited while another caller finished setup.
        if (_initialized) return;
        await _initLock.WaitAsync(ct);
        // The finally releases the lock on every path, including the early return at the recheck
        // and any failed statement.
        try
        {
            if (_initialized) return;
            await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
            // The provider sets the column types. SQLite gets TEXT for the id and timestamps and
            // datetime('now') as the created_at default; PostgreSQL gets UUID, TIMESTAMPTZ and
            // NOW().
            var sqlite = ControlPlaneDatabase.IsSqlite(_connectionString);
            var idType = sqlite ? "TEXT" : "UUID";
            var dateType = sqlite ? "TEXT" : "TIMESTAMPTZ";
            var now = sqlite ? "DEFAULT (datetime('now'))" : "DEFAULT NOW()";
            await ExecAsync(
                connection,
                $"""
                CREATE TABLE IF NOT EXISTS app_event_violations (
                    id                  {idType} PRIMARY KEY,
                    event_id            TEXT NOT NULL DEFAULT '',
                    app_id              TEXT NOT NULL,
                    instance_id_claimed TEXT NOT NULL DEFAULT '',
                    subject             TEXT NOT NULL DEFAULT '',
                    reason              TEXT NOT NULL,
                    payload_json        TEXT NOT NULL DEFAULT '',
                    error               TEXT NULL,
                    status              TEXT NOT NULL DEFAULT 'Open',
                    occurred_at         {dateType} NOT NULL,
                    created_at          {dateType} NOT NULL {now},
                    resolved_at         {dateType} NULL,
                    resolution_note     TEXT NULL
                );
                """,
                ct);
            // Both indexes end in created_at DESC to match the ordering in ListAsync, one for
            // status filters and one for app_id filters.
            await ExecAsync(
                connection,
                """
                CREATE INDEX IF NOT EXISTS IX_app_event_violations_status
                    ON app_event_violations(status, created_at DESC);
                """,
                ct);
            await ExecAsync(
                connection,
                """
                CREATE INDEX IF NOT EXISTS IX_app_event_violations_app
                    ON app_event_violations(app_id, created_at DESC);
                """,
                ct);
            // Prune resolved violations older than 30 days
            await ExecAsync(connection, """
                DELETE FROM app_event_violations
                WHERE status != 'Open' AND resolved_at IS NOT NULL AND resolved_at < @cutoff
                """,
                ct, p => p.AddWithValue("@cutoff", DateTime.UtcNow.AddDays(-30)));
            _initialized = true;
            _logger.LogInformation("[AppEvents] app_event_violations table ensured.");
        }
        finally { _initLock.Release(); }
    }

    private static async Task ExecAsync(
        DbConnection connection, string sql, CancellationToken ct, Action<DbCommand>? addParams = null)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        addParams?.Invoke(cmd);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Reads by fixed ordinals in SelectColumns order. Unknown reason text maps to
    /// VerificationFailed and unknown status text maps to Open instead of throwing. SpecifyKind
    /// labels each timestamp as UTC without converting its value.
    /// </summary>
    private static AppEventViolation MapFromReader(DbDataReader reader) => new()
    {
        Id                 = reader.GetGuid(0),
        EventId            = reader.GetString(1),
        AppId              = reader.GetString(2),
        InstanceIdClaimed  = reader.GetString(3),
        Subject            = reader.GetString(4),
        Reason             = Enum.TryParse<AppEventViolationReason>(reader.GetString(5), out var r)
                                 ? r : AppEventViolationReason.VerificationFailed,
        PayloadJson        = reader.GetString(6),
        Error              = reader.IsDBNull(7) ? null : reader.GetString(7),
        Status             = Enum.TryParse<AppEventViolationStatus>(reader.GetString(8), out var s)
                                 ? s : AppEventViolationStatus.Open,
        OccurredAt         = DateTime.SpecifyKind(reader.GetDateTime(9), DateTimeKind.Utc),
        CreatedAt          = DateTime.SpecifyKind(reader.GetDateTime(10), DateTimeKind.Utc),
        ResolvedAt         = reader.IsDBNull(11)
                                 ? null
                                 : DateTime.SpecifyKind(reader.GetDateTime(11), DateTimeKind.Utc),
        ResolutionNote     = reader.IsDBNull(12) ? null : reader.GetString(12),
    };
}
