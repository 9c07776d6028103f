using MelneVex.Identity.Domain.Nats;
using MelneVex.Identity.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace MelneVex.Identity.Infrastructure.Services;

/// <summary>
/// Turns NATS presence polls into queryable connection-history rows.
/// One row per client name (the natural identity NATS provides); each
/// snapshot updates the last-seen data of known rows and flags a reconnect
/// for names that newly connected since the previous poll.
/// </summary>
public sealed class NatsClientSessionService(
    IdentityDbContext db,
    ILogger<NatsClientSessionService> logger)
{
    private readonly IdentityDbContext _db = db;
    private readonly ILogger<NatsClientSessionService> _logger = logger;

    /// <summary>
    /// Upsert every client in <paramref name="connections"/> against
    /// existing session rows, then save. New rows are created as first seen at
    /// <paramref name="observedAtUtc"/>. Existing rows are passed to
    /// <see cref="NatsClientSession.RecordSeen"/>, flagged as a reconnect when
    /// the name is in <paramref name="newlyConnectedNames"/>.
    /// </summary>
    public async Task RecordSnapshotAsync(
        IReadOnlyList<NatsConnectionInfo> connections,
        IReadOnlySet<string> newlyConnectedNames,
        DateTime observedAtUtc,
        CancellationToken ct = default)
    {
        // Empty snapshots are intentionally not used to flip rows to gone —
        // a single missed poll should not look like a mass-disconnect. The
        // retention sweep is the mechanism that closes long-dead sessions.
        if (connections.Select(c => c.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase).Count() == 0)
        {
            return;
        }

        // Index the existing rows by name once rather than re-querying the
        // DB inside the per-connection loop.
        var existing = await _db.NatsClientSessions.ToListAsync(ct);
        var byName = existing.ToDictionary(s => s.ClientName, s => s, StringComparer.OrdinalIgnoreCase);

        foreach (var c in connections)
        {
            var name = c.Name;
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var type = c.Type switch
            {
                NatsConnectionType.Platform   => "Platform",
                NatsConnectionType.App        => "App",
                _                             => "Unknown"
            };

            if (!byName.TryGetValue(name, out var session))
            {
                session = NatsClientSession.Create(name, type, c.RemoteAddress, observedAtUtc);
                _db.NatsClientSessions.Add(session);
                byName[name] = session;
                continue;
            }

            var isNewReconnect = newlyConnectedNames.Contains(name, StringComparer.OrdinalIgnoreCase);
            session.RecordSeen(type, c.RemoteAddress, observedAtUtc, isNewReconnect);
        }

        await _db.SaveChangesAsync(ct);
        _logger.LogDebug("[NATS] Recorded session snapshot: {Count} clients.", byName.Count);
    }

    /// <summary>Read the most recently seen rows, up to 500.</summary>
    public async Task<List<NatsClientSession>> GetSessionsAsync(CancellationToken ct = default)
        => await _db.NatsClientSessions
            .OrderByDescending(s => s.LastSeenAt)
            .Take(500)
            .ToListAsync(ct);

    /// <summary>
    /// Prune rows whose last-seen timestamp falls before the cutoff.
    /// </summary>
    public async Task<int> PruneAsync(TimeSpan retention, CancellationToken ct = default)
    {
        var cutoff = DateTime.UtcNow - retention;
        var stale = await _db.NatsClientSessions
            .Where(s => s.LastSeenAt < cutoff)
            .ToListAsync(ct);

        if (stale.Count == 0)
        {
            return 0;
        }

        _db.NatsClientSessions.RemoveRange(stale);
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("[NATS] Pruned {Count} stale client sessions (older than {Days}d).", stale.Count, retention.TotalDays);
        return stale.Count;
    }
}
