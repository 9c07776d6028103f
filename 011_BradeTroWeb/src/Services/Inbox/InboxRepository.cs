/*
 * Stores and queries per-user inbox messages in one table on PostgreSQL or SQLite, chosen from the
 * connection string. Every public method first awaits EnsureSchemaAsync, which runs the idempotent
 * DDL once per instance. Each method then opens its own connection and runs a single parameterised
 * statement; only the batch upsert wraps several statements in a transaction. Status moves New to
 * Read to Archived, and the upsert can return any row to New. All SELECTs list the same sixteen
 * columns in the same order, because MapFromReader reads them by position.
 */
namespace BradeTro.Web.Services.Inbox;

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

using MelneVex.Identity.Application.Common.Interfaces;
using MelneVex.Platform.Services.AppStore;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

/// <summary>
/// PostgreSQL/SQLite-backed inbox repository. Uses raw ADO.NET
/// queries through <see cref="ControlPlaneDatabase"/> for speed —
/// inbox is polling-heavy and EF materialization isn't worth the
/// allocation cost.
/// </summary>
public sealed class InboxRepository : IInboxRepository
{
    /// <summary>
    /// Prefers the AppEvents connection string and falls back to DefaultConnection. The same string
    /// is reused for every call, and it also picks the SQL dialect.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<InboxRepository> _logger;
    /// <summary>
    /// Set only after the DDL has run without error. A failed attempt leaves it false, so the next
    /// caller tries again.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// A single-slot semaphore, so at most one caller runs the schema DDL at a time.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public InboxRepository(IConfiguration configuration, ILogger<InboxRepository> logger)
    {
        // If neither connection string is configured, construction fails here rather than on the
        // first query.
        _connectionString = configuration.GetConnectionString("AppEvents")
            ?? configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
        _logger = logger;
    }

    public async Task EnsureSchemaAsync()
    {
        // The fast path lets the many polling calls skip the semaphore once the schema exists.
        if (_initialized)
        {
            return;
        }

        await _initLock.WaitAsync();
        try
        {
            // Checked again after acquiring the lock. Callers that queued behind the first
            // initializer return here instead of re-running the DDL.
            if (_initialized)
            {
                return;
            }

            await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString);
            var isSqlite = ControlPlaneDatabase.IsSqlite(_connectionString);

            // SQLite has no native UUID or timestamptz type, so ids and timestamps are stored as
            // TEXT there. PostgreSQL gets UUID and TIMESTAMPTZ. The nowDefault fragment only backs
            // created_at, which UpsertBatchAsync always sets explicitly.
            string idType = isSqlite ? "TEXT" : "UUID";
            string timestampType = isSqlite ? "TEXT" : "TIMESTAMPTZ";
            string nowDefault = isSqlite ? "DEFAULT (datetime('now'))" : "DEFAULT NOW()";

            // Every statement uses IF NOT EXISTS, so running this batch against an existing table
            // is harmless. The partial unread index matches the literal status = 'New' filter used
            // by the count and list queries.
            var sql = $"""
                CREATE TABLE IF NOT EXISTS inbox_messages (
                    id            {idType} PRIMARY KEY,
                    user_id       TEXT NOT NULL,
                    app_id        TEXT NOT NULL,
                    instance_id   TEXT NULL,
                    event_type    TEXT NOT NULL,
                    title         TEXT NOT NULL,
                    body          TEXT NOT NULL,
                    severity      TEXT NOT NULL,
                    deep_link     TEXT NULL,
                    actor_id      TEXT NULL,
                    actor_name    TEXT NULL,
                    dedup_key     TEXT NULL,
                    status        TEXT NOT NULL DEFAULT 'New',
                    occurred_at   {timestampType} NOT NULL,
                    read_at       {timestampType} NULL,
                    created_at    {timestampType} NOT NULL {nowDefault}
                );
                CREATE INDEX IF NOT EXISTS IX_inbox_messages_user_unread
                    ON inbox_messages(user_id, status) WHERE status = 'New';
                CREATE INDEX IF NOT EXISTS IX_inbox_messages_user_occurred
                    ON inbox_messages(user_id, occurred_at DESC);
                CREATE INDEX IF NOT EXISTS IX_inbox_messages_dedup
                    ON inbox_messages(user_id, dedup_key)
                    WHERE dedup_key IS NOT NULL;
                CREATE INDEX IF NOT EXISTS IX_inbox_messages_app
                    ON inbox_messages(user_id, app_id, status);
                -- 2026-10-05: FULL unique index (no WHERE). The dedup upsert's
                -- ON CONFLICT (user_id, dedup_key) can only infer a target
                -- from a FULL unique index — the partial one below is NOT
                -- inferable, so every inbox fan-out with a dedup_key died as
                -- 'ON CONFLICT clause does not match any PRIMARY KEY or
                -- UNIQUE constraint' (ticketsystem ticket.created,
                -- 2026-10-05 21:51). Full is equivalent for NULLs: SQLite AND
                -- PostgreSQL treat NULLs as distinct in unique indexes, so
                -- rows without a dedup_key stay unlimited.
                CREATE UNIQUE INDEX IF NOT EXISTS IX_inbox_messages_user_dedup_unique
                    ON inbox_messages(user_id, dedup_key);
            """;

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync();

            _initialized = true;
            _logger.LogInformation("[Inbox] inbox_messages table ensured.");
        }
        finally
        {
            // Released in finally, so a failed DDL cannot leave later callers blocked on the
            // semaphore.
            _initLock.Release();
        }
    }

    public async Task<int> UpsertBatchAsync(IReadOnlyList<InboxMessage> messages, CancellationToken ct = default)
    {
        // An empty batch returns before the schema check or a connection is opened.
        if (messages.Count == 0)
        {
            return 0;
        }

        await EnsureSchemaAsync();

        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString);
        // All messages go in one transaction. If any statement throws, the catch rolls back the
        // whole batch, so callers never see a partial fan-out.
        await using var transaction = await connection.BeginTransactionAsync(ct);

        try
        {
            // Sums the affected-row counts: each fresh insert and each conflict update adds 1. Two
            // messages in one batch with the same user and dedup key therefore give 2, and the
            // second overwrites the first.
            var touched = 0;
            // Dedup-upsert: if a message with the same (user_id, dedup_key)
            // exists, bump occurred_at and mark it New again instead of
            // inserting a duplicate. Payload fields (title/body/severity)
            // are refreshed so the inbox shows the latest version.
            const string dedupUpsertSql = """
                INSERT INTO inbox_messages
                    (id, user_id, app_id, instance_id, event_type, title, body,
                     severity, deep_link, actor_id, actor_name, dedup_key,
                     status, occurred_at, read_at, created_at)
                VALUES
                    (@id, @user_id, @app_id, @instance_id, @event_type, @title, @body,
                     @severity, @deep_link, @actor_id, @actor_name, @dedup_key,
                     @status, @occurred_at, NULL, @created_at)
                ON CONFLICT (user_id, dedup_key)
                    DO UPDATE SET
                        title       = EXCLUDED.title,
                        body        = EXCLUDED.body,
                        severity    = EXCLUDED.severity,
                        deep_link   = EXCLUDED.deep_link,
                        actor_id    = EXCLUDED.actor_id,
                        actor_name  = EXCLUDED.actor_name,
                        instance_id = EXCLUDED.instance_id,
                        event_type  = EXCLUDED.event_type,
                        status      = 'New',  -- a new event wakes the message
                        occurred_at = EXCLUDED.occurred_at
                    WHERE inbox_messages.dedup_key IS NOT NULL
                """;

            // Each message gets its own command bound to the shared transaction. On conflict the
            // existing row keeps its id, app_id, created_at and read_at, so a re-awoken message
            // can be New while still carrying an older read_at.
            foreach (var m in messages)
            {
                await using var cmd = connection.CreateCommand();
                cmd.CommandText = dedupUpsertSql;
                cmd.Transaction = transaction;
                cmd.AddWithValue("@id", m.Id);
                cmd.AddWithValue("@user_id", m.UserId);
                cmd.AddWithValue("@app_id", m.AppId);
                // Optional fields are sent as DBNull when null, so the columns hold SQL NULL.
                cmd.AddWithValue("@instance_id", m.InstanceId ?? (object)System.DBNull.Value);
                cmd.AddWithValue("@event_type", m.EventType);
                cmd.AddWithValue("@title", m.Title);
                cmd.AddWithValue("@body", m.Body);
                // Severity and status are stored as enum names. MapFromReader parses them back,
                // and the literal 'New', 'Read' and 'Archived' filters elsewhere compare against
                // those names.
                cmd.AddWithValue("@severity", m.Severity.ToString());
                cmd.AddWithValue("@deep_link", m.DeepLink ?? (object)System.DBNull.Value);
                cmd.AddWithValue("@actor_id", m.ActorId ?? (object)System.DBNull.Value);
                cmd.AddWithValue("@actor_name", m.ActorName ?? (object)System.DBNull.Value);
                // An empty dedup key is stored as NULL as well. Since unique indexes treat NULLs
                // as distinct, such messages always insert and never merge with each other.
                cmd.AddWithValue("@dedup_key", string.IsNullOrEmpty(m.DedupKey) ? System.DBNull.Value : m.DedupKey);
                cmd.AddWithValue("@status", m.Status.ToString());
                cmd.AddWithValue("@occurred_at", m.OccurredAt);
                // created_at is stamped here in UTC on every insert. On a conflict update it is
                // not in the SET list, so the first creation time survives.
                cmd.AddWithValue("@created_at", System.DateTime.UtcNow);

                touched += await cmd.ExecuteNonQueryAsync(ct);
            }

            await transaction.CommitAsync(ct);
            return touched;
        }
        catch
        {
            // Rolls back everything inserted or updated earlier in this batch, then rethrows the
            // original exception.
            await transaction.RollbackAsync(ct);
            throw;
        }
    }

    public async Task<IReadOnlyList<InboxMessage>> ListAsync(
        string userId,
        InboxMessageStatus? status = null,
        int take = 100,
        string? appId = null,
        CancellationToken ct = default)
    {
        await EnsureSchemaAsync();

        var result = new List<InboxMessage>();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);

        // An explicit status replaces the default filter entirely. Passing Archived is the only
        // way this method returns archived rows.
        var whereClause = status.HasValue
            ? "WHERE user_id = @user_id AND status = @status"
            // Default: everything that still demands attention — unread AND
            // read-but-not-dismissed. Only explicitly archived/deleted rows
            // drop out (they need a direct .ById lookup). Read means "seen",
            // not "done" — in e2e tests a viewed ticket created→replied→
            // closed event burst lost its later events to the top-100 window
            // once auto-read landed.
            : "WHERE user_id = @user_id AND status IN ('New', 'Read')";

        // A null or empty appId means all apps. Example: status null and appId "crm" gives WHERE
        // user_id = @user_id AND status IN ('New', 'Read') AND app_id = @app_id.
        if (!string.IsNullOrEmpty(appId))
        {
            whereClause += " AND app_id = @app_id";
        }

        var sql = $"""
            SELECT id, user_id, app_id, instance_id, event_type, title, body,
                   severity, deep_link, actor_id, actor_name, dedup_key,
                   status, occurred_at, read_at, created_at
            FROM inbox_messages
            {whereClause}
            ORDER BY occurred_at DESC
            LIMIT @take
            """;

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.AddWithValue("@user_id", userId);
        if (status.HasValue)
        {
            cmd.AddWithValue("@status", status.Value.ToString());
        }

        // The parameters added here mirror the optional clauses in whereClause, so each
        // placeholder in the SQL always has a matching value.
        if (!string.IsNullOrEmpty(appId))
        {
            cmd.AddWithValue("@app_id", appId);
        }

        // The limit is bound as a parameter and applied after newest-first ordering, so the result
        // is the newest take rows that pass the filter.
        cmd.AddWithValue("@take", take);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(MapFromReader(reader));
        }

        return result;
    }

    public async Task<IReadOnlyDictionary<string, IReadOnlyList<InboxMessage>>>
        ListRecentUnreadByAppAsync(string userId, int perAppTake, CancellationToken ct = default)
    {
        await EnsureSchemaAsync();

        // Per-app top-N unread in one pass: the window function ranks each
        // app's unread rows newest-first, then we keep rn <= N. Ranking uses
        // ROW_NUMBER(), which both SQLite (3.25+) and PostgreSQL support, so a
        // single statement replaces one bounded query per visible app.
        var result = new Dictionary<string, IReadOnlyList<InboxMessage>>(System.StringComparer.OrdinalIgnoreCase);
        // An empty user or a non-positive take returns an empty dictionary without querying. The
        // schema check above has already run by this point.
        if (string.IsNullOrEmpty(userId) || perAppTake <= 0)
        {
            return result;
        }

        // Only New rows are ranked. Example: with perAppTake 3 and five unread rows for one app,
        // they get rn 1 to 5 newest first, and rows 1 to 3 are kept.
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT id, user_id, app_id, instance_id, event_type, title, body,
                   severity, deep_link, actor_id, actor_name, dedup_key,
                   status, occurred_at, read_at, created_at
            FROM (
                SELECT m.*,
                       ROW_NUMBER() OVER (PARTITION BY app_id ORDER BY occurred_at DESC) AS rn
                FROM inbox_messages m
                WHERE user_id = @user_id AND status = 'New'
            ) ranked
            WHERE rn <= @take
            ORDER BY app_id, occurred_at DESC
            """;
        cmd.AddWithValue("@user_id", userId);
        cmd.AddWithValue("@take", perAppTake);

        // Rows arrive grouped by app_id and newest first within each app, so appending in read
        // order keeps every bucket newest-first.
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var message = MapFromReader(reader);
            // The cast is valid because every bucket in this dictionary is created as a List just
            // below.
            if (result.TryGetValue(message.AppId, out var bucket))
            {
                ((List<InboxMessage>)bucket).Add(message);
            }
            else
            {
                result[message.AppId] = new List<InboxMessage> { message };
            }
        }

        return result;
    }

    public async Task<InboxMessage?> GetAsync(
        System.Guid messageId,
        string userId,
        CancellationToken ct = default)
    {
        await EnsureSchemaAsync();
        // An empty Guid or user id returns null without a query.
        if (messageId == System.Guid.Empty || string.IsNullOrEmpty(userId))
        {
            return null;
        }

        // Matching on both id and user_id means another user's message id also returns null. This
        // lookup ignores status, so archived rows are found too.
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT id, user_id, app_id, instance_id, event_type, title, body,
                   severity, deep_link, actor_id, actor_name, dedup_key,
                   status, occurred_at, read_at, created_at
            FROM inbox_messages
            WHERE id = @id AND user_id = @user_id
            """;
        cmd.AddWithValue("@id", messageId);
        cmd.AddWithValue("@user_id", userId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct)
            ? MapFromReader(reader)
            : null;
    }

    public async Task<int> GetUnreadCountAsync(string userId, CancellationToken ct = default)
    {
        await EnsureSchemaAsync();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM inbox_messages WHERE user_id = @user_id AND status = 'New'";
        cmd.AddWithValue("@user_id", userId);
        var result = await cmd.ExecuteScalarAsync(ct);
        // COUNT(*) comes back as a 64-bit integer from both providers, so it is converted to int.
        // A null scalar counts as 0.
        return result is null ? 0 : System.Convert.ToInt32(result);
    }

    public async Task<IReadOnlyDictionary<string, int>> GetUnreadByAppAsync(
        string userId,
        CancellationToken ct = default)
    {
        await EnsureSchemaAsync();
        // Apps with no unread messages have no entry, because GROUP BY emits only groups that have
        // rows. Keys ignore case, so two app_id values differing only in case end up under one
        // key, with the later row overwriting the earlier one.
        var result = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT app_id, COUNT(*) FROM inbox_messages
            WHERE user_id = @user_id AND status = 'New'
            GROUP BY app_id
            """;
        cmd.AddWithValue("@user_id", userId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result[reader.GetString(0)] = System.Convert.ToInt32(reader.GetValue(1));
        }

        return result;
    }

    public async Task<IReadOnlyDictionary<string, System.DateTime>> GetLastSeenByAppAsync(
        CancellationToken ct = default)
    {
        // This method takes no user id and counts rows of every status, archived included.
        await EnsureSchemaAsync();
        var result = new Dictionary<string, System.DateTime>(System.StringComparer.OrdinalIgnoreCase);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // One row per app — aggregate visibility for the top-centre app
        // switcher's recency sort. Spans all users (app-level signal).
        cmd.CommandText = """
            SELECT app_id, MAX(occurred_at) FROM inbox_messages
            GROUP BY app_id
            """;

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // The null check guards against a group whose MAX(occurred_at) is null, so such an app
            // simply gets no entry.
            if (!reader.IsDBNull(1))
            {
                // SpecifyKind only relabels the value as UTC without shifting it. That matches the
                // UTC values written by the upsert.
                result[reader.GetString(0)] = System.DateTime.SpecifyKind(reader.GetDateTime(1), System.DateTimeKind.Utc);
            }
        }

        return result;
    }

    public async Task<int> MarkAsReadAsync(
        System.Guid messageId,
        string userId,
        CancellationToken ct = default)
    {
        await EnsureSchemaAsync();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // The status = 'New' guard makes repeat calls return 0 and keep the first read_at. It also
        // means an archived message is never pulled back to Read.
        cmd.CommandText = """
            UPDATE inbox_messages SET status = 'Read', read_at = @read_at
            WHERE id = @id AND user_id = @user_id AND status = 'New'
            """;
        cmd.AddWithValue("@id", messageId);
        cmd.AddWithValue("@user_id", userId);
        cmd.AddWithValue("@read_at", System.DateTime.UtcNow);
        // Returns 1 when the user's message was New, and 0 when it is unknown, belongs to someone
        // else, or is no longer New.
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<int> MarkAllAsReadAsync(string userId, CancellationToken ct = default)
    {
        await EnsureSchemaAsync();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // One read_at value is shared by every message marked in this call, across all of the
        // user's apps. The return value is how many messages were New.
        cmd.CommandText = """
            UPDATE inbox_messages SET status = 'Read', read_at = @read_at
            WHERE user_id = @user_id AND status = 'New'
            """;
        cmd.AddWithValue("@user_id", userId);
        cmd.AddWithValue("@read_at", System.DateTime.UtcNow);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<int> ArchiveAsync(System.Guid messageId, string userId, CancellationToken ct = default)
    {
        await EnsureSchemaAsync();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // There is no status guard, so New and Read messages both archive and read_at is left
        // unchanged. A later upsert with the same dedup key sets the row back to New.
        cmd.CommandText = """
            UPDATE inbox_messages SET status = 'Archived'
            WHERE id = @id AND user_id = @user_id
            """;
        cmd.AddWithValue("@id", messageId);
        cmd.AddWithValue("@user_id", userId);
        return await cmd.ExecuteNonQueryAsync(ct);
    }

    private static InboxMessage MapFromReader(DbDataReader reader)
    {
        // Columns are read by ordinal, so every SELECT in this class must keep this exact column
        // order. An unrecognised severity falls back to Information and an unrecognised status to
        // New, rather than throwing.
        return new InboxMessage
        {
            Id = reader.GetGuid(0),
            UserId = reader.GetString(1),
            AppId = reader.GetString(2),
            InstanceId = reader.IsDBNull(3) ? null : reader.GetString(3),
            EventType = reader.GetString(4),
            Title = reader.GetString(5),
            Body = reader.GetString(6),
            Severity = System.Enum.TryParse<InboxMessageSeverity>(reader.GetString(7), out var sev) ? sev : InboxMessageSeverity.FYI,
            DeepLink = reader.IsDBNull(8) ? null : reader.GetString(8),
            ActorId = reader.IsDBNull(9) ? null : reader.GetString(9),
            ActorName = reader.IsDBNull(10) ? null : reader.GetString(10),
            DedupKey = reader.IsDBNull(11) ? null : reader.GetString(11),
            Status = System.Enum.TryParse<InboxMessageStatus>(reader.GetString(12), out var st) ? st : InboxMessageStatus.New,
            OccurredAt = System.DateTime.SpecifyKind(reader.GetDateTime(13), System.DateTimeKind.Utc),
            ReadAt = reader.IsDBNull(14) ? null : System.DateTime.SpecifyKind(reader.GetDateTime(14), System.DateTimeKind.Utc),
            CreatedAt = System.DateTime.SpecifyKind(reader.GetDateTime(15), System.DateTimeKind.Utc),
        };
    }
}
