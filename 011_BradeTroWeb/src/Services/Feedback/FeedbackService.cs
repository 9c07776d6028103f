/*
 * Stores feedback submissions in a console_feedback table and tries to forward each new one to
 * a deployed ticketsystem instance. Every public method first calls EnsureSchemaAsync, which
 * creates the table once per service instance. It then opens a new connection from the
 * DefaultConnection string and picks SQLite or PostgreSQL SQL through
 * ControlPlaneDatabase.IsSqlite. SubmitAsync inserts the row and then calls RelayBestEffortAsync,
 * which publishes a JSON event; after a confirmed publish, MarkRelayedAsync sets the relayed flag.
 * ListAsync and UpdateStatusAsync read the stored rows and change their triage status.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using BradeTro.Web.Services.AppEvents;
using MelneVex.Platform.Services.AppStore;
using MelneVex.Platform.Services.Domain;

namespace BradeTro.Web.Services.Feedback;

/// <summary>
/// Hub-wide feedback channel. Feedback submitted from the UI is persisted to
/// BradeTro's OWN database and best-effort relayed to TicketSystem over
/// NATS (<c>melnevex.&lt;tsInstanceId&gt;.events.apphubcc.feedback.created</c>).
/// </summary>
public sealed class FeedbackService : IFeedbackService
{
    /// <summary>
    /// Valid triage statuses for a submission. "New" is the status a fresh
    /// submission starts with.
    /// </summary>
    public static readonly string[] Statuses = ["New", "UnderReview", "Planned", "Done", "Declined"];

    /// <summary>
    /// Web defaults apply camelCase to property names but leave dictionary keys as written, so the
    /// payload keys below go out unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions WireOpts = new(JsonSerializerDefaults.Web);

    private readonly string _cs;
    private readonly IAppInstanceRepository _instances;
    private readonly AppEventRelayPublisher _relay;
    private readonly ILogger<FeedbackService> _logger;
    /// <summary>
    /// The lock and _initialized together guard one-time table creation. The flag is set only after
    /// CREATE TABLE succeeds, so a failed attempt is retried on the next call.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);
    private bool _initialized;

    public FeedbackService(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        IAppInstanceRepository instances,
        AppEventRelayPublisher relay,
        ILogger<FeedbackService> logger)
    {
        // Read once at construction. A missing entry makes construction fail, rather than the
        // first query.
        _cs = configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");
        _instances = instances;
        _relay = relay;
        _logger = logger;
    }

    public async Task<FeedbackSubmission> SubmitAsync(string category, string summary, string message,
        string? page, string? userName)
    {
        // Only category and summary are required, and both are checked before any database work.
        // Message, page and userName may be null.
        if (string.IsNullOrWhiteSpace(category)) throw new ArgumentException("category is required");
        if (string.IsNullOrWhiteSpace(summary)) throw new ArgumentException("summary is required");

        // The GUID uses the hyphenated D format. It fills the UNIQUE event_id column and is also
        // sent as the payload's eventId.
        var eventId = Guid.NewGuid().ToString("D");
        // Taken once and shared by the stored row, the returned record and the relay payload, so
        // all three carry the same time.
        var createdAt = DateTime.UtcNow;

        await EnsureSchemaAsync();
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        // Both variants store status New and relayed false and return the new id: SQLite through
        // last_insert_rowid() in the same command, PostgreSQL through RETURNING id.
        cmd.CommandText = ControlPlaneDatabase.IsSqlite(_cs)
            ? """
                INSERT INTO console_feedback
                    (event_id, category, summary, message, page, user_name, status, created_at, relayed)
                    VALUES (@eid, @cat, @sum, @msg, @page, @user, 'New', @created, 0);
                SELECT last_insert_rowid();
              """
            : """
                INSERT INTO console_feedback
                    (event_id, category, summary, message, page, user_name, status, created_at, relayed)
                    VALUES (@eid, @cat, @sum, @msg, @page, @user, 'New', @created, false)
                    RETURNING id;
              """;
        AddParam(cmd, "@eid", eventId);
        AddParam(cmd, "@cat", category.Trim());
        AddParam(cmd, "@sum", summary.Trim());
        // A null message, page or user is stored as an empty string, not NULL. This matches the
        // NOT NULL constraint on message.
        AddParam(cmd, "@msg", message?.Trim() ?? "");
        AddParam(cmd, "@page", page ?? "");
        AddParam(cmd, "@user", userName ?? "");
        AddParam(cmd, "@created", createdAt);
        // Convert.ToInt64 normalizes whichever integer type the provider returns for the new id.
        var id = Convert.ToInt64(await cmd.ExecuteScalarAsync());

        // The record keeps page and userName as passed, possibly null, while the row holds "" for
        // them. A later ListAsync returns "" for those fields.
        var submission = new FeedbackSubmission(id, eventId, category.Trim(), summary.Trim(),
            message?.Trim() ?? "", page, userName, "New", createdAt, false);

        // The relay is awaited but handles its own errors, so SubmitAsync succeeds once the row is
        // written. The returned record always shows Relayed false, even if the relay then marks
        // the row.
        await RelayBestEffortAsync(submission);
        return submission;
    }

    public async Task<IReadOnlyList<FeedbackSubmission>> ListAsync(int limit = 200)
    {
        await EnsureSchemaAsync();
        var rows = new List<FeedbackSubmission>();
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        // Math.Max raises the limit to at least 1, so 0 or -5 become 1. Rows come newest first,
        // and id breaks ties between equal created_at values.
        cmd.CommandText = ControlPlaneDatabase.IsSqlite(_cs)
            ? "SELECT id, event_id, category, summary, message, page, user_name, status, created_at, relayed " +
              $"FROM console_feedback ORDER BY created_at DESC, id DESC LIMIT {Math.Max(1, limit)}"
            : "SELECT id, event_id, category, summary, message, page, user_name, status, created_at, relayed " +
              $"FROM console_feedback ORDER BY created_at DESC, id DESC LIMIT {Math.Max(1, limit)}";
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            rows.Add(new FeedbackSubmission(
                Id: Convert.ToInt64(r.GetValue(0)),
                EventId: r.IsDBNull(1) ? "" : r.GetString(1),
                Category: r.GetString(2),
                Summary: r.GetString(3),
                Message: r.GetString(4),
                Page: r.IsDBNull(5) ? null : r.GetString(5),
                UserName: r.IsDBNull(6) ? null : r.GetString(6),
                Status: r.GetString(7),
                CreatedAt: Convert.ToDateTime(r.GetValue(8)),
                Relayed: Convert.ToInt64(r.GetValue(9)) != 0));
        }
        return rows;
    }

    public async Task<bool> UpdateStatusAsync(long id, string status)
    {
        // The status must match one of the Statuses entries exactly, including case. For example,
        // "done" returns false without touching the database.
        if (!Statuses.Contains(status, StringComparer.Ordinal)) return false;
        await EnsureSchemaAsync();
        await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = ControlPlaneDatabase.IsSqlite(_cs)
            ? "UPDATE console_feedback SET status = @status WHERE id = @id"
            : "UPDATE console_feedback SET status = @status WHERE id = @id";
        AddParam(cmd, "@status", status);
        AddParam(cmd, "@id", id);
        // Also returns false when no row has this id, because zero rows are affected.
        return await cmd.ExecuteNonQueryAsync() > 0;
    }

    /// <summary>
    /// Relays the feedback as a NATS event to the installed TicketSystem
    /// instance. Best-effort: a missing relay target (TicketSystem not
    /// installed) or a publish failure leaves the row unrelayed — the
    /// submission is the source of truth.
    /// </summary>
    private async Task RelayBestEffortAsync(FeedbackSubmission submission)
    {
        try
        {
            var instances = await _instances.ListDeployedAsync();
            // The target is the first deployed instance whose AppId equals ticketsystem, ignoring
            // case. If there are several, list order decides.
            var target = instances.FirstOrDefault(i =>
                string.Equals(i.AppId, "ticketsystem", StringComparison.OrdinalIgnoreCase));
            if (target is null)
            {
                _logger.LogInformation(
                    "[Feedback] TicketSystem not installed — submission {Id} stays local-only", submission.Id);
                return;
            }

            // The target's instance id goes into the subject. For example, instance "ts1" gives
            // melnevex.ts1.events.apphubcc.feedback.created.
            var subject = $"melnevex.{target.InstanceId}.events.apphubcc.feedback.created";
            // Keys are sent as written. Top level carries the title and body. Inside data, message
            // holds the summary, details holds the full message, and every value is a string.
            var payload = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["eventId"] = submission.EventId,
                ["appId"] = "apphubcc",
                ["instanceId"] = "apphubcc",
                ["title"] = $"[MelneVexCC] {submission.Category}: {submission.Summary}",
                ["body"] = submission.Message,
                ["data"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["category"] = submission.Category,
                    ["message"] = submission.Summary,
                    ["details"] = submission.Message,
                    ["page"] = submission.Page ?? "",
                    ["user_id"] = submission.UserName ?? "",
                    ["created_at"] = submission.CreatedAt.ToString("o"),
                    ["feedback_id"] = submission.Id.ToString()
                }
            };
            var json = JsonSerializer.Serialize(payload, WireOpts);
            // Only a true result marks the row. A false result leaves relayed unset and logs
            // nothing.
            var ok = await _relay.PublishAsync(subject, json);
            if (ok)
            {
                await MarkRelayedAsync(submission.Id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Feedback] relay failed for submission {Id} (submission is persisted; NATS publish is best-effort)", submission.Id);
        }
    }

    /// <summary>
    /// Does not call EnsureSchemaAsync, because it is reached only after SubmitAsync has ensured
    /// the table. Its own failures are logged and swallowed, so an event can be published while its
    /// row stays unmarked.
    /// </summary>
    private async Task MarkRelayedAsync(long id)
    {
        try
        {
            await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = ControlPlaneDatabase.IsSqlite(_cs)
                ? "UPDATE console_feedback SET relayed = 1, relayed_at = @now WHERE id = @id"
                : "UPDATE console_feedback SET relayed = true, relayed_at = @now WHERE id = @id";
            AddParam(cmd, "@now", DateTime.UtcNow);
            AddParam(cmd, "@id", id);
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Feedback] failed to mark relayed for {Id}", id);
        }
    }

    private async Task EnsureSchemaAsync()
    {
        // The flag is checked once without the lock for the common case and again inside it, so
        // concurrent first callers create the table only once.
        if (_initialized) return;
        await _initLock.WaitAsync();
        try
        {
            if (_initialized) return;
            await using var conn = await ControlPlaneDatabase.OpenAsync(_cs);
            await using var cmd = conn.CreateCommand();
            // Column types differ by engine. SQLite uses INTEGER AUTOINCREMENT ids, TEXT
            // timestamps and 0/1 integers; PostgreSQL uses BIGSERIAL, TIMESTAMPTZ and BOOLEAN. The
            // conversions in ListAsync depend on these types.
            cmd.CommandText = ControlPlaneDatabase.IsSqlite(_cs)
                ? """
                  CREATE TABLE IF NOT EXISTS console_feedback (
                      id         INTEGER PRIMARY KEY AUTOINCREMENT,
                      event_id   TEXT NOT NULL UNIQUE,
                      category   TEXT NOT NULL,
                      summary    TEXT NOT NULL,
                      message    TEXT NOT NULL DEFAULT '',
                      page       TEXT,
                      user_name  TEXT,
                      status     TEXT NOT NULL DEFAULT 'New',
                      created_at TEXT NOT NULL,
                      relayed    INTEGER NOT NULL DEFAULT 0,
                      relayed_at TEXT
                  );
                  """
                : """
                  CREATE TABLE IF NOT EXISTS console_feedback (
                      id         BIGSERIAL PRIMARY KEY,
                      event_id   TEXT NOT NULL UNIQUE,
                      category   TEXT NOT NULL,
                      summary    TEXT NOT NULL,
                      message    TEXT NOT NULL DEFAULT '',
                      page       TEXT,
                      user_name  TEXT,
                      status     TEXT NOT NULL DEFAULT 'New',
                      created_at TIMESTAMPTZ NOT NULL,
                      relayed    BOOLEAN NOT NULL DEFAULT false,
                      relayed_at TIMESTAMPTZ
                  );
                  """;
            await cmd.ExecuteNonQueryAsync();
            _initialized = true;
            _logger.LogInformation("[Feedback] console_feedback ready");
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// Works through the IDbCommand interface, so one helper builds parameters for both the SQLite
    /// and the PostgreSQL commands. The value is assigned as given.
    /// </summary>
    private static void AddParam(IDbCommand cmd, string name, object? value)
    {
        var p = cmd.CreateParameter();
        p.ParameterName = name;
        p.Value = value;
        cmd.Parameters.Add(p);
    }
}

/// <summary>
/// A feedback submission as stored locally and shown to maintainers.
/// </summary>
public sealed record FeedbackSubmission(
    long Id,
    string EventId,
    string Category,
    string Summary,
    string Message,
    string? Page,
    string? UserName,
    string Status,
    DateTime CreatedAt,
    bool Relayed);
