/*
 * Turns one published app event into per-user inbox rows and a live push per row, and fronts the
 * repository for reading and updating those rows. IngestAsync first builds a case-insensitive
 * recipient set from direct user ids, team members and role holders. It then maps every recipient
 * to an InboxMessage in the New status, writes them in one batch through the repository, and only
 * after the write hands each row to the sink. The read and update methods share one rule: a blank
 * userId or an empty Guid short-circuits to an empty or no-op result without reaching the
 * repository.
 */
using MelneVex.Identity.Application.Common.Interfaces;

namespace BradeTro.Web.Services.Inbox;

/// <summary>
/// Concrete <see cref="IInboxService"/>. Resolves event recipients (userIds
/// directly, teamCodes via membership lookup when a resolver is registered,
/// roles via the IdP resolver), persists one row per recipient and pushes a
/// live notification over SignalR.
/// </summary>
public sealed class InboxService : IInboxService
{
    private readonly ILogger<InboxService> _logger;
    private readonly IInboxSink _sink;
    private readonly IInboxRepository _repository;
    /// <summary>
    /// Used only to open a short-lived scope per ingest, so optional team and role resolvers are
    /// fetched there and disposed afterwards rather than held by this service.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public InboxService(
        ILogger<InboxService> logger,
        IInboxSink sink,
        IInboxRepository repository,
        IServiceProvider serviceProvider)
    {
        _logger = logger;
        _sink = sink;
        _repository = repository;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Returns the count the repository reports for the batch write, or 0 when no recipient
    /// resolves. Exceptions from the repository or from a team resolver propagate to the caller;
    /// push tasks are discarded and not awaited.
    /// </summary>
    public async Task<int> IngestAsync(AppEventPayload evt, CancellationToken ct = default)
    {
        // Compute every recipient that should see this event.
        var recipients = await ResolveRecipientsAsync(evt, ct);
        if (recipients.Count == 0)
        {
            // This is the easiest place for a legacy app's per-user events to
            // disappear silently: the publisher sent them with no recipients.
            _logger.LogWarning(
                "[Inbox] event {EventId} from {AppId} {EventType} resolved to 0 " +
                "recipients (userIds={UserIds}, teamCodes={TeamCodes}, roles={Roles}).",
                evt.EventId, evt.AppId, evt.EventType,
                evt.Recipients.UserIds.Count, evt.Recipients.TeamCodes.Count,
                evt.Recipients.Roles.Count);
            return 0;
        }

        // OccurredAt is taken at offset zero, so it is treated as UTC, and the same value is
        // reused for every row and every push.
        var occurredAt = new DateTimeOffset(evt.OccurredAt, TimeSpan.Zero);

        // One row per recipient keeps "mark as read" semantically per-user and
        // avoids a join table with a single dimension other than recipient.
        var messages = recipients
            .Select(userId => new InboxMessage
            {
                Id = recipients.Count == 1 ? ParseGuidOrNew(evt.EventId) : Guid.NewGuid(),
                UserId = userId,
                AppId = evt.AppId,
                InstanceId = evt.InstanceId,
                EventType = evt.EventType,
                Title = evt.Title,
                Body = evt.Body,
                Severity = Enum.TryParse<InboxMessageSeverity>(evt.Severity, true, out var sev)
                    ? sev
                    : InboxMessageSeverity.FYI,
                DeepLink = evt.DeepLink,
                ActorId = evt.ActorId,
                ActorName = evt.ActorName,
                DedupKey = string.IsNullOrEmpty(evt.DedupKey) ? null : evt.DedupKey,
                Status = InboxMessageStatus.New,
                OccurredAt = occurredAt.UtcDateTime
            })
            .ToList();

        // A single recipient's row takes EventId as its Id when that is a non-empty Guid, whereas
        // a fan-out gives each recipient its own new Guid (the Id is the table's primary key, so
        // rows cannot share it). Severity is parsed
        // case-insensitively and falls back to FYI, and an empty DedupKey is stored as null. How
        // repeated rows are merged is left to UpsertBatchAsync.
        var touched = await _repository.UpsertBatchAsync(messages, ct);

        _logger.LogInformation(
            "[Inbox] event {EventId} ({AppId}/{EventType}) persisted to {Touched} inbox rows " +
            "(resolved to {RecipientCount} recipients, dedupKey={DedupKey}).",
            evt.EventId, evt.AppId, evt.EventType, touched,
            recipients.Count, evt.DedupKey ?? "(none)");

        // Live push via SignalR. Failures here are non-fatal; the row is in the
        // DB and the bell will pick it up on the next /notifications reload.
        foreach (var msg in messages)
        {
            // The returned task is discarded, so ingest does not wait for delivery and returns as
            // soon as all pushes are started; a null InstanceId is sent as an empty string.
            _ = _sink.PushToUserAsync(msg.UserId, new InboxMessagePush(
                MessageId: msg.Id,
                AppId: msg.AppId,
                InstanceId: msg.InstanceId ?? string.Empty,
                EventType: msg.EventType,
                Title: msg.Title,
                Body: msg.Body,
                Severity: msg.Severity,
                DeepLink: msg.DeepLink,
                ActorName: msg.ActorName,
                OccurredAt: occurredAt));
        }

        return touched;
    }

    /// <summary>
    /// Example: userIds ["a", " ", "B"] plus a team whose members are ["b", "c"] give {"a", "B",
    /// "c"}. The blank id is skipped and "b" is dropped as a case-insensitive duplicate of "B", so
    /// the spelling seen first (direct ids, then teams, then roles) is kept.
    /// </summary>
    private async Task<IReadOnlyCollection<string>> ResolveRecipientsAsync(
        AppEventPayload evt, CancellationToken ct)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1) direct userIds
        foreach (var u in evt.Recipients.UserIds)
        {
            if (!string.IsNullOrWhiteSpace(u)) set.Add(u);
        }

        // 2) team membership
        // The membership-resolver and role-resolver are looked up from a
        // request-free scope that is disposed once resolution is done.
        ITeamMembershipResolver? teamResolver = null;
        IRoleMembershipResolver? roleResolver = null;
        IServiceScope? scope = null;
        // The scope is created only when team codes or roles are present, so an event addressed
        // purely by user ids never touches the container.
        if (evt.Recipients.TeamCodes.Count > 0 || evt.Recipients.Roles.Count > 0)
        {
            scope = _serviceProvider.CreateScope();
            // GetService returns null for an unregistered resolver; the branches below then log
            // and skip that kind of recipient instead of failing the event.
            teamResolver = scope.ServiceProvider.GetService<ITeamMembershipResolver>();
            roleResolver = scope.ServiceProvider.GetService<IRoleMembershipResolver>();
        }
        try
        {
            if (evt.Recipients.TeamCodes.Count > 0)
            {
                if (teamResolver is null)
                {
                    _logger.LogWarning(
                        "[Inbox] event {EventId} has {Count} teamCodes but ITeamMembershipResolver is not registered. "
                            + "Dropping teamCode resolution.",
                        evt.EventId, evt.Recipients.TeamCodes.Count);
                }
                else foreach (var code in evt.Recipients.TeamCodes)
                {
                    // Codes are resolved one after another, and members are added unfiltered,
                    // unlike direct ids, which are checked for blanks.
                    var members = await teamResolver.GetMembersAsync(code, ct);
                    foreach (var m in members) set.Add(m);
                }
            }

            // 3) role membership (via IdP)
            if (evt.Recipients.Roles.Count > 0)
            {
                if (roleResolver is null)
                {
                    _logger.LogWarning(
                        "[Inbox] event {EventId} has {Count} roles but IRoleMembershipResolver is not registered. "
                            + "Dropping role resolution.",
                        evt.EventId, evt.Recipients.Roles.Count);
                }
                else foreach (var role in evt.Recipients.Roles)
                {
                    // App-scoped: forward the event's AppId and InstanceId so the
                    // IdP only counts role holders for the same app as the event.
                    var holders = await roleResolver.GetHoldersAsync(role, evt.AppId, evt.InstanceId, ct);
                    // Holders go into the same set, so a user reached by a direct id, a team and a
                    // role still gets a single row.
                    foreach (var h in holders) set.Add(h);
                }
            }
        }
        finally
        {
            // Disposed in finally so the scope and any resolvers it created are released even when
            // a team lookup throws.
            scope?.Dispose();
        }
        return set;
    }

    /// <summary>
    /// A blank userId yields an empty array without a repository call; status, take and appId are
    /// passed on unchanged.
    /// </summary>
    public Task<IReadOnlyList<InboxMessage>> ListAsync(
        string userId, InboxMessageStatus? status = null, int take = 100,
        string? appId = null, CancellationToken ct = default)
        => string.IsNullOrEmpty(userId)
            ? Task.FromResult<IReadOnlyList<InboxMessage>>(Array.Empty<InboxMessage>())
            : _repository.ListAsync(userId, status, take, appId, ct);

    public Task<IReadOnlyDictionary<string, IReadOnlyList<InboxMessage>>> GetRecentUnreadByAppAsync(
        string userId, int perAppTake, CancellationToken ct = default)
        => string.IsNullOrEmpty(userId)
            ? Task.FromResult<IReadOnlyDictionary<string, IReadOnlyList<InboxMessage>>>(
                new Dictionary<string, IReadOnlyList<InboxMessage>>())
            : _repository.ListRecentUnreadByAppAsync(userId, perAppTake, ct);

    public Task<InboxMessage?> GetAsync(Guid messageId, string userId, CancellationToken ct = default)
        => messageId == Guid.Empty || string.IsNullOrEmpty(userId)
            ? Task.FromResult<InboxMessage?>(null)
            : _repository.GetAsync(messageId, userId, ct);

    public Task<int> GetUnreadCountAsync(string userId, CancellationToken ct = default)
        => string.IsNullOrEmpty(userId) ? Task.FromResult(0) : _repository.GetUnreadCountAsync(userId, ct);

    public Task<IReadOnlyDictionary<string, int>> GetUnreadByAppAsync(string userId, CancellationToken ct = default)
        => string.IsNullOrEmpty(userId)
            ? Task.FromResult<IReadOnlyDictionary<string, int>>(new Dictionary<string, int>())
            : _repository.GetUnreadByAppAsync(userId, ct);

    /// <summary>
    /// Unlike the other reads this takes no userId, so it has no guard and always reaches the
    /// repository.
    /// </summary>
    public Task<IReadOnlyDictionary<string, DateTime>> GetLastSeenByAppAsync(CancellationToken ct = default)
        => _repository.GetLastSeenByAppAsync(ct);

    /// <summary>
    /// An empty Guid or a blank userId completes immediately as a no-op; GetAsync and ArchiveAsync
    /// use the same guard.
    /// </summary>
    public Task MarkAsReadAsync(Guid messageId, string userId, CancellationToken ct = default)
        => messageId == Guid.Empty || string.IsNullOrEmpty(userId)
            ? Task.CompletedTask
            : _repository.MarkAsReadAsync(messageId, userId, ct);

    public Task MarkAllAsReadAsync(string userId, CancellationToken ct = default)
        => string.IsNullOrEmpty(userId)
            ? Task.CompletedTask
            : _repository.MarkAllAsReadAsync(userId, ct);

    public Task ArchiveAsync(Guid messageId, string userId, CancellationToken ct = default)
        => messageId == Guid.Empty || string.IsNullOrEmpty(userId)
            ? Task.CompletedTask
            : _repository.ArchiveAsync(messageId, userId, ct);

    /// <summary>
    /// Example: "3f2504e0-4f89-11d3-9a0c-0305e82c3301" parses to that Guid, while null, "", "evt-1"
    /// or Guid.Empty each produce a fresh random Guid.
    /// </summary>
    private static Guid ParseGuidOrNew(string? id)
    {
        // Event ids are usually already Guids. If one is missing, empty or not
        // a Guid, mint a new one.
        return Guid.TryParse(id, out var g) && g != Guid.Empty ? g : Guid.NewGuid();
    }
}
