/*
 * Tracks one open incident per instance in a case-insensitive in-memory dictionary and mirrors
 * every change to the database through unawaited background tasks. Open and Resolve change the
 * cache under a lock, take a detached copy of the incident, and hand it to PersistAndEnqueueAsync,
 * which upserts the row and adds an outbox message in a single save on its own scope. A load
 * started by the constructor fills the cache with unresolved rows. Resolved incidents stay in the
 * dictionary until Open replaces them, so readers filter on ResolvedAtUtc, and every change raises
 * Changed.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Durable incident center backing service.
///
/// Behavior:
/// - Keyed by <c>InstanceId</c>: one open incident per instance at a time.
/// - Dual-write: in-memory cache (fast UI) + DB row (authoritative).
/// - <c>Open()</c> is idempotent per instance; it refreshes LastSeenUtc.
/// - <c>Resolve()</c> stamps ResolvedAtUtc and enqueues an outbox event.
///
/// IMPORTANT: All DB persistence is FIRE-AND-FORGET with its own scope.
/// Never awaited on RPC hot paths (inbound crash notifications).
/// </summary>
public sealed class IncidentService
{
    /// <summary>
    /// Longer outbox kinds are cut to this many characters, while the two kinds used here
    /// ("IncidentOpened", 14 characters, and "IncidentResolved", 16) pass unchanged.
    /// </summary>
    private const int MaxOutboxKindLen = 30;

    /// <summary>
    /// Each load or persist creates its own scope, so concurrent background tasks never share a
    /// DbContext.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<IncidentService> _logger;

    /// <summary>Raised whenever the open/resolved set changes. Subscribers must be thread-safe.</summary>
    public event Action? Changed;

    // Cache: open incidents only.
    private readonly ConcurrentDictionary<string, Incident> _open =
        new(StringComparer.OrdinalIgnoreCase);

    // Gate for composite read-then-mutate operations.
    private readonly object _gate = new();

    /// <summary>
    /// Constructs the service and kicks off asynchronous DB load for startup continuity.
    /// </summary>
    public IncidentService(IServiceScopeFactory scopeFactory, ILogger<IncidentService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        // The load is not awaited, so the constructor returns at once and callers may use the
        // service while the cache is still empty.
        _ = InitializeAsync();
    }

    /// <summary>
    /// Load non-resolved incidents from DB on startup and populate the cache.
    /// Fire-and-forget; startup continuity is desirable but never blocks the main service loop.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();
            
            var openIncidents = await db.Incidents
                .Where(i => i.ResolvedAtUtc == null)
                .ToListAsync();

            lock (_gate)
            {
                // Entries that Open added while the query was running are kept and take
                // precedence over loaded rows for the same instance. If two
                // unresolved rows share an InstanceId, the later one in the list wins.
                var added = _open.ToArray();
                _open.Clear();
                foreach (var inc in openIncidents)
                {
                    _open[inc.InstanceId] = inc;
                }
                foreach (var kv in added)
                {
                    _open[kv.Key] = kv.Value;
                }
            }

            // Raised after the lock is released, so listeners refresh from the loaded set.
            RaiseChanged();
        }
        catch (Exception ex)
        {
            // If DB unavailable at startup, the service still functions with an empty cache.
            _logger.LogWarning(ex, "[Incidents] failed to load open incidents from DB (will re-load lazily)");
        }
    }

    // ----------------------------------------------------------------- queries

    /// <summary>Returns a snapshot of all currently open incidents, newest-activity first.</summary>
    public IReadOnlyList<Incident> GetAllOpen()
    {
        lock (_gate)
        {
            // Resolved entries stay in the dictionary after Resolve, so they are filtered out
            // here. ToList gives callers a list that later changes do not reorder, though its
            // items are the live cached objects.
            return _open.Values
                .Where(i => !i.ResolvedAtUtc.HasValue)
                .OrderByDescending(i => i.LastSeenUtc)
                .ToList();
        }
    }

    /// <summary>Returns the open incident for <paramref name="instanceId"/>, or <c>null</c> if none.</summary>
    public Incident? GetOpen(string instanceId)
    {
        lock (_gate)
        {
            // Uses the same filter as GetAllOpen, so an instance whose incident was resolved
            // returns null. Keys ignore case, so "Web-1" and "web-1" share one entry.
            return _open.TryGetValue(instanceId, out var i) && !i.ResolvedAtUtc.HasValue ? i : null;
        }
    }

    // ------------------------------------------------------------------ mutations

    /// <summary>
    /// Opens a new incident for <paramref name="instanceId"/>, or refreshes the existing one if still open.
    /// Persists and enqueues an outbox event only when the incident is new or its kind/reason changed. Fire-and-forget.
    /// </summary>
    public Incident Open(string instanceId, IncidentKind kind, string? reasonCode,
                         string title, string? detail, int? exitCode, int restartCount,
                         string severity = "error")
    {
        lock (_gate)
        {
            // One timestamp serves both FirstSeenUtc and LastSeenUtc on a new incident, so the two
            // are equal at creation.
            var now = DateTime.UtcNow;
            var kindStr = kind.ToString();
            var isNewOrChanged = false;

            // A resolved entry left in the cache counts as absent and is replaced by a fresh
            // incident with a new FirstSeenUtc, so Resolve followed by Open for the same instance
            // starts a second incident.
            if (!_open.TryGetValue(instanceId, out var existing) || existing.ResolvedAtUtc.HasValue)
            {
                // New incident (or previous one was already resolved).
                existing = new Incident
                {
                    InstanceId = instanceId,
                    Kind = kindStr,
                    Severity = severity,
                    ReasonCode = reasonCode,
                    Title = title,
                    Detail = detail,
                    ExitCode = exitCode,
                    RestartCount = restartCount,
                    FirstSeenUtc = now,
                    LastSeenUtc = now,
                };
                _open[instanceId] = existing;
                isNewOrChanged = true;
            }
            else
            {
                // Refresh existing incident.
                isNewOrChanged = (existing.Kind != kindStr || existing.ReasonCode != reasonCode);
                // Only a change in Kind or ReasonCode marks the incident as changed. A repeat Open
                // with the same kind and reason but a new Title, Detail or RestartCount updates
                // the cached object and LastSeenUtc only, and nothing is written to the database.
                existing.Kind = kindStr;
                existing.Severity = severity;
                existing.ReasonCode = reasonCode;
                existing.Title = title;
                existing.Detail = detail;
                existing.ExitCode = exitCode;
                existing.RestartCount = restartCount;
                existing.LastSeenUtc = now;
            }

            // Persist to DB and enqueue event fire-and-forget, using a detached copy.
            if (isNewOrChanged)
            {
                // The copy separates the object handed to EF Core from the cached one, so later
                // edits under the lock do not touch what the background save reads. Open returns
                // before the save completes.
                _ = PersistAndEnqueueAsync(Copy(existing), "IncidentOpened");
            }

            // Raised on every call, including refreshes that were not persisted, because
            // LastSeenUtc changes each time.
            RaiseChanged();
            // The caller receives the cached object itself, not the persisted copy.
            return existing;
        }
    }

    /// <summary>
    /// Resolves the open incident for <paramref name="instanceId"/>.
    /// Stamps ResolvedAtUtc and enqueues an outbox event. Fire-and-forget.
    /// Returns true if an open incident was found and resolved; false otherwise.
    /// </summary>
    public bool Resolve(string instanceId, string? note = null)
    {
        lock (_gate)
        {
            if (_open.TryGetValue(instanceId, out var i) && !i.ResolvedAtUtc.HasValue)
            {
                // The entry is marked rather than removed, which is why the query methods check
                // ResolvedAtUtc.
                i.ResolvedAtUtc = DateTime.UtcNow;
                i.ResolvedNote = note;
                // Capture a snapshot before raising changed so subscribers see a consistent view.
                _ = PersistAndEnqueueAsync(Copy(i), "IncidentResolved");
                RaiseChanged();
                return true;
            }
            // Returns false both when the instance has no entry and when its incident is already
            // resolved, so a second Resolve raises no event and writes nothing.
            return false;
        }
    }

    // --------------------------------------------------------------- DB + Outbox persistence

    /// <summary>
    /// Persist incident to DB and enqueue outbox event, fire-and-forget with logged exceptions.
    /// Snapshot is a detached copy of the cached incident.
    /// </summary>
    private async Task PersistAndEnqueueAsync(Incident snapshot, string outboxKind)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<MelneVexDbContext>();

            // Upsert incident row.
            var existing = await db.Incidents
                .FirstOrDefaultAsync(i => i.Id == snapshot.Id);

            // The lookup is by Id, not InstanceId. A snapshot whose Id matches no row is inserted;
            // otherwise every column of the found row is overwritten from the snapshot.
            if (existing == null)
            {
                db.Incidents.Add(snapshot);
            }
            else
            {
                // Update all mutable fields from snapshot.
                db.Entry(existing).CurrentValues.SetValues(snapshot);
            }

            // Enqueue outbox event carrying the notification payload.
            db.OutboxMessages.Add(new OutboxMessage
            {
                Kind = outboxKind[..Math.Min(outboxKind.Length, MaxOutboxKindLen)],
                PayloadJson = JsonSerializer.Serialize(
                    new IncidentNotification(snapshot.InstanceId, snapshot.Title, snapshot.Detail, snapshot.Severity))
            });

            // Single SaveChanges: incident + outbox message land together.
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // Incident detection is observability; a write hiccup must NOT crash the caller.
            _logger.LogWarning(ex, "[Incidents] persist failed for {InstanceId} ({Kind})",
                snapshot.InstanceId, outboxKind);
        }
    }

    /// <summary>
    /// Copies every column, Id included, so the upsert can find the matching row by Id.
    /// </summary>
    private static Incident Copy(Incident src) => new Incident
    {
        Id = src.Id,
        InstanceId = src.InstanceId,
        Kind = src.Kind,
        Severity = src.Severity,
        ReasonCode = src.ReasonCode,
        Title = src.Title,
        Detail = src.Detail,
        ExitCode = src.ExitCode,
        RestartCount = src.RestartCount,
        FirstSeenUtc = src.FirstSeenUtc,
        LastSeenUtc = src.LastSeenUtc,
        ResolvedAtUtc = src.ResolvedAtUtc,
        ResolvedNote = src.ResolvedNote
    };

    private void RaiseChanged()
    {
        // A throwing subscriber is caught here, so Open and Resolve still return their result to
        // the caller.
        try { Changed?.Invoke(); } catch { /* subscriber errors must not propagate */ }
    }
}
