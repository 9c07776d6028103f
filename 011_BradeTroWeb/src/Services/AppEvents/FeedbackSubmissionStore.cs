/*
 * Persists feedback submissions in one feedback_submissions table keyed by source app id plus
 * feedback id, on Postgres or SQLite depending on the connection string. Every public method first
 * runs EnsureSchemaAsync, which creates the table and index once per instance under a lock, then
 * opens its own connection for a single command. UpsertSubmittedAsync records or refreshes a
 * submission, UpdateTicketAsync later moves its status and fills ticket details, and
 * ListBySubmitterAsync reads a submitter's newest rows back.
 */
using MelneVex.Platform.Services.AppStore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Data.Common;

namespace BradeTro.Web.Services.AppEvents;

/// <summary>
/// <see cref="IFeedbackSubmissionStore"/> over the control-plane database (Postgres or SQLite via
/// ControlPlaneDatabase + AddWithValue). The table is created lazily on first use.
/// </summary>
public sealed class FeedbackSubmissionStore : IFeedbackSubmissionStore
{
    private readonly string _connectionString;
    private readonly ILogger<FeedbackSubmissionStore> _logger;
    /// <summary>
    /// Set only after the CREATE statements succeed; read without the lock as a fast path and
    /// re-read under _initLock so concurrent first callers run the DDL once.
    /// </summary>
    private bool _initialized;
    private readonly SemaphoreSlim _initLock = new(1, 1);

    public FeedbackSubmissionStore(IConfiguration configuration, ILogger<FeedbackSubmissionStore> logger)
    {
        // The AppEvents connection string wins when present, otherwise DefaultConnection is used,
        // and the constructor throws if neither exists.
        _connectionString = configuration.GetConnectionString("AppEvents")
            ?? configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
        _logger = logger;
    }

    public async Task UpsertSubmittedAsync(FeedbackSubmission s, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // On a repeat of the same (source_app_id, feedback_id) only title, message, deep link,
        // submitter and updated_at change; status, ticket columns, source_instance_id and
        // created_at keep their stored values, so a replayed creation does not undo a ticket
        // update.
        cmd.CommandText = """
            INSERT INTO feedback_submissions
                (source_app_id, feedback_id, source_instance_id, submitter_user_id,
                 title, message, app_deep_link, status, ticket_deep_link,
                 ticket_number, ticket_instance_id, created_at, updated_at)
            VALUES
                (@source_app_id, @feedback_id, @source_instance_id, @submitter_user_id,
                 @title, @message, @app_deep_link, @status, NULL, NULL, NULL,
                 @now, @now)
            ON CONFLICT (source_app_id, feedback_id) DO UPDATE SET
                title = EXCLUDED.title,
                message = EXCLUDED.message,
                app_deep_link = EXCLUDED.app_deep_link,
                submitter_user_id = EXCLUDED.submitter_user_id,
                updated_at = @now
            """;
        cmd.AddWithValue("@source_app_id", s.SourceAppId);
        cmd.AddWithValue("@feedback_id", s.FeedbackId);
        cmd.AddWithValue("@source_instance_id", s.SourceInstanceId);
        cmd.AddWithValue("@submitter_user_id", s.SubmitterUserId);
        cmd.AddWithValue("@title", s.Title);
        cmd.AddWithValue("@message", (object?)s.Message ?? DBNull.Value);
        cmd.AddWithValue("@app_deep_link", (object?)s.AppDeepLink ?? DBNull.Value);
        // Enums are stored lower-cased, e.g. Submitted becomes "submitted", matching the column
        // default; reads parse them back case-insensitively.
        cmd.AddWithValue("@status", s.Status.ToString().ToLowerInvariant());
        cmd.AddWithValue("@now", DateTime.UtcNow);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<bool> UpdateTicketAsync(
        string sourceAppId,
        string feedbackId,
        FeedbackStatus status,
        string? ticketDeepLink,
        long? ticketNumber,
        string? ticketInstanceId,
        CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        // Status is always overwritten, but each ticket column is replaced only by a non-null
        // value, so a resolved update without a number leaves an earlier ticket number such as 42
        // in place.
        cmd.CommandText = """
            UPDATE feedback_submissions
               SET status = @status,
                   ticket_deep_link = COALESCE(@ticket_deep_link, ticket_deep_link),
                   ticket_number = COALESCE(@ticket_number, ticket_number),
                   ticket_instance_id = COALESCE(@ticket_instance_id, ticket_instance_id),
                   updated_at = @now
             WHERE source_app_id = @source_app_id AND feedback_id = @feedback_id
            """;
        cmd.AddWithValue("@status", status.ToString().ToLowerInvariant());
        cmd.AddWithValue("@ticket_deep_link", (object?)ticketDeepLink ?? DBNull.Value);
        cmd.AddWithValue("@ticket_number", (object?)ticketNumber ?? DBNull.Value);
        cmd.AddWithValue("@ticket_instance_id", (object?)ticketInstanceId ?? DBNull.Value);
        cmd.AddWithValue("@now", DateTime.UtcNow);
        cmd.AddWithValue("@source_app_id", sourceAppId);
        cmd.AddWithValue("@feedback_id", feedbackId);
        // True only when a row matched the key; false means no submission exists for this app and
        // feedback pair.
        return await cmd.ExecuteNonQueryAsync(ct) > 0;
    }

    /// <summary>
    /// Returns at most take rows, newest created_at first, served by the submitter index; an
    /// unknown submitter yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<FeedbackSubmission>> ListBySubmitterAsync(string submitterUserId, int take = 100, CancellationToken ct = default)
    {
        await EnsureSchemaAsync(ct);
        var rows = new List<FeedbackSubmission>();
        await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT source_app_id, feedback_id, source_instance_id, submitter_user_id,
                   title, message, app_deep_link, status, ticket_deep_link,
                   ticket_number, ticket_instance_id, created_at, updated_at
            FROM feedback_submissions
            WHERE submitter_user_id = @uid
            ORDER BY created_at DESC
            LIMIT @take
            """;
        cmd.AddWithValue("@uid", submitterUserId);
        cmd.AddWithValue("@take", take);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Ordinals follow the SELECT column order, so changing the column list means updating
            // every index here.
            rows.Add(new FeedbackSubmission(
                FeedbackId: reader.GetString(1),
                SourceAppId: reader.GetString(0),
                SourceInstanceId: reader.GetString(2),
                SubmitterUserId: reader.GetString(3),
                Title: reader.GetString(4),
                Message: reader.IsDBNull(5) ? null : reader.GetString(5),
                AppDeepLink: reader.IsDBNull(6) ? null : reader.GetString(6),
                Status: System.Enum.Parse<FeedbackStatus>(reader.GetString(7), ignoreCase: true),
                TicketDeepLink: reader.IsDBNull(8) ? null : reader.GetString(8),
                TicketNumber: reader.IsDBNull(9) ? null : reader.GetInt64(9),
                CreatedAtUtc: new DateTime(reader.GetDateTime(11).Ticks, DateTimeKind.Utc),
                UpdatedAtUtc: new DateTime(reader.GetDateTime(12).Ticks, DateTimeKind.Utc))
            {
                // TicketInstanceId is not a constructor parameter, so it is assigned through the
                // initializer.
                TicketInstanceId = reader.IsDBNull(10) ? null : reader.GetString(10),
            });
        }
        return rows;
    }

    private async Task EnsureSchemaAsync(CancellationToken ct)
    {
        if (_initialized) return;
        await _initLock.WaitAsync(ct);
        try
        {
            // Checked again after acquiring the lock because another caller may have finished
            // creating the schema while this one waited.
            if (_initialized) return;
            await using var connection = await ControlPlaneDatabase.OpenAsync(_connectionString, ct);
            // SQLite has no TIMESTAMPTZ, so timestamps become TEXT with a datetime('now') default
            // there, and TIMESTAMPTZ with NOW() on Postgres.
            var isSqlite = ControlPlaneDatabase.IsSqlite(_connectionString);
            var tsType = isSqlite ? "TEXT" : "TIMESTAMPTZ";
            var defaultNow = isSqlite ? "DEFAULT (datetime('now'))" : "DEFAULT NOW()";
            await using var cmd = connection.CreateCommand();
            // The composite primary key is what the upsert's ON CONFLICT clause targets, and the
            // (submitter_user_id, created_at DESC) index serves the list query; IF NOT EXISTS
            // makes rerunning harmless.
            cmd.CommandText = $"""
                CREATE TABLE IF NOT EXISTS feedback_submissions (
                    source_app_id      TEXT NOT NULL,
                    feedback_id        TEXT NOT NULL,
                    source_instance_id TEXT NOT NULL DEFAULT '',
                    submitter_user_id  TEXT NOT NULL DEFAULT '',
                    title              TEXT NOT NULL DEFAULT '',
                    message            TEXT NULL,
                    app_deep_link      TEXT NULL,
                    status             TEXT NOT NULL DEFAULT 'submitted',
                    ticket_deep_link   TEXT NULL,
                    ticket_number      BIGINT NULL,
                    ticket_instance_id TEXT NULL,
                    created_at         {tsType} NOT NULL {defaultNow},
                    updated_at         {tsType} NOT NULL {defaultNow},
                    PRIMARY KEY (source_app_id, feedback_id)
                );
                CREATE INDEX IF NOT EXISTS IX_feedback_submissions_submitter
                    ON feedback_submissions(submitter_user_id, created_at DESC);
                """;
            await cmd.ExecuteNonQueryAsync(ct);
            // If the command throws, this line is skipped and the next call retries schema
            // creation.
            _initialized = true;
            _logger.LogInformation("[FeedbackTracker] feedback_submissions table ensured.");
        }
        finally
        {
            // Released in finally so a failed or cancelled attempt does not leave later callers
            // blocked.
            _initLock.Release();
        }
    }
}
