/*
 * Builds and edits one user's portal layout from two tables: zone rows that are named groups, and
 * per-target preference rows that hold pin state, pinned order, zone membership, zone order and
 * launch history. Every query filters on the caller's userId, and an empty userId short-circuits
 * before any database access. Writers load or create a tracked preference row through
 * GetOrCreateAsync, change it, then call SaveChangesAsync themselves. GetForUserAsync folds all of
 * a user's rows into one snapshot of recents, pinned items, zone assignments and zone orders.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Owns the signed-in user's Portal organization:
/// in-portal app/bookmark zones plus per-app pin & last-launch state.
///
/// Reads are no-tracking; writes go through the single shared
/// <see cref="MelneVexDbContext"/>.
///
/// Ownership is enforced in every query by filtering on the caller's
/// userId — a zone or preference row can never be read or mutated
/// through another user's id.
/// </summary>
public sealed class PortalAppPreferenceService
{
    /// <summary>Zone names render as a strip title — keep them tidy.</summary>
    public const int ZoneNameMaxLength = 60;

    /// <summary>
    /// Shared context whose change tracker holds rows from GetOrCreateAsync until the calling
    /// method saves.
    /// </summary>
    private readonly MelneVexDbContext _db;
    private readonly ILogger<PortalAppPreferenceService> _logger;

    public PortalAppPreferenceService(
        MelneVexDbContext db,
        ILogger<PortalAppPreferenceService> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Reads the full organization snapshot for one user: the ordered
    /// zones plus every preference row.
    /// </summary>
    public async Task<PortalPreferenceSnapshot> GetForUserAsync(
        Guid userId, CancellationToken ct = default)
    {
        if (userId == Guid.Empty)
        {
            return PortalPreferenceSnapshot.Empty;
        }

        // Zones are ordered by DisplayOrder, and Name breaks ties, so two zones with the same
        // order always come back in the same sequence.
        var zones = await _db.PortalZones.AsNoTracking()
            .Where(z => z.UserId == userId)
            .OrderBy(z => z.DisplayOrder)
            .ThenBy(z => z.Name)
            .ToListAsync(ct);

        // All of the user's preference rows are loaded once, and the four projections below are
        // built in memory from this single list.
        var prefs = await _db.PortalAppPreferences.AsNoTracking()
            .Where(p => p.UserId == userId)
            .ToListAsync(ct);

        // Most recent launch comes first; rows never launched are left out. Equal timestamps fall
        // back to case-insensitive AppId order.
        var recents = prefs
            .Where(p => p.LastLaunchedAt.HasValue)
            .OrderByDescending(p => p.LastLaunchedAt)
            .ThenBy(p => p.AppId, StringComparer.OrdinalIgnoreCase)
            .Select(p => p.AppId)
            .ToList();

        // Example: pinned orders 2, 1 and 2 for ids "b", "c" and "A" give "c", "A", "b".
        var pinned = prefs
            .Where(p => p.Pinned)
            .OrderBy(p => p.PinnedOrder)
            .ThenBy(p => p.AppId, StringComparer.OrdinalIgnoreCase)
            .Select(p => p.AppId)
            .ToList();

        // Only honour assignments to zones that still exist. A preference
        // row can dangle if a zone is deleted out-of-band.
        var liveZoneIds = zones.Select(z => z.Id).ToHashSet();

        // Keys are compared case-insensitively, so ids that differ only by case collapse into one
        // entry, and only the first row in each group counts.
        var assignments = prefs
            .Where(p => p.ZoneId.HasValue && liveZoneIds.Contains(p.ZoneId!.Value))
            .GroupBy(p => p.AppId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().ZoneId!.Value, StringComparer.OrdinalIgnoreCase);

        // Built with the same filter and grouping as the assignments, so both dictionaries always
        // have the same key set.
        var zoneOrders = prefs
            .Where(p => p.ZoneId.HasValue && liveZoneIds.Contains(p.ZoneId!.Value))
            .GroupBy(p => p.AppId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().ZoneOrder, StringComparer.OrdinalIgnoreCase);

        return new PortalPreferenceSnapshot(recents, pinned, assignments, zoneOrders, zones);
    }

    /// <summary>
    /// Records a launch handoff: bumps the target's launch count and stamps
    /// <c>LastLaunchedAt</c>. <paramref name="targetId"/> is the raw app id or the
    /// prefixed bookmark key — normalise before storage.
    /// </summary>
    public async Task RecordLaunchAsync(Guid userId, string targetId, CancellationToken ct = default)
    {
        // Normalizing first means the length check below tests the stored form of the key, not the
        // raw input.
        var normalized = NormalizeTargetId(targetId);
        if (userId == Guid.Empty || normalized.Length == 0)
        {
            return;
        }

        // A first launch of an unseen target creates the row here, and the SaveChangesAsync below
        // inserts it together with its launch count.
        var pref = await GetOrCreateAsync(userId, normalized, ct);
        pref.LastLaunchedAt = DateTime.UtcNow;
        pref.LaunchCount += 1;
        pref.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Pins or unpins an app/bookmark. Pinning appends to the end of the
    /// user's pinned tray.
    /// </summary>
    public async Task SetPinnedAsync(Guid userId, string targetId, bool pinned, CancellationToken ct = default)
    {
        var normalized = NormalizeTargetId(targetId);
        if (userId == Guid.Empty || normalized.Length == 0)
        {
            return;
        }

        var pref = await GetOrCreateAsync(userId, normalized, ct);
        if (pref.Pinned == pinned)
        {
            return; // idempotent — no write needed
        }

        if (pinned)
        {
            // The cast to int? makes MaxAsync return null rather than throw when nothing is
            // pinned, so the first pin gets order 1. With pinned orders 1, 2 and 5, the next pin
            // gets 6.
            var maxPinnedOrder = await _db.PortalAppPreferences
                .Where(p => p.UserId == userId && p.Pinned)
                .MaxAsync(p => (int?)p.PinnedOrder, ct) ?? 0;
            pref.PinnedOrder = maxPinnedOrder + 1;
        }

        // Unpinning leaves PinnedOrder unchanged; GetForUserAsync ignores it because it only reads
        // orders from pinned rows.
        pref.Pinned = pinned;
        pref.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("[PortalPreference] User {UserId} {Action} {TargetId}",
            userId, pinned ? "pinned" : "unpinned", normalized);
    }

    /// <summary>Lists the user's zones in stable display order.</summary>
    public async Task<List<PortalZone>> GetZonesAsync(Guid userId, CancellationToken ct = default)
    {
        // Shares the zone ordering used by GetForUserAsync, so the two lists agree.
        if (userId == Guid.Empty)
        {
            return new List<PortalZone>();
        }

        return await _db.PortalZones.AsNoTracking()
            .Where(z => z.UserId == userId)
            .OrderBy(z => z.DisplayOrder)
            .ThenBy(z => z.Name)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Creates a zone appended after the user's existing zones. The name is
    /// trimmed and capped; a case-insensitive duplicate yields a
    /// <see cref="PortalZoneCreateOutcome.DuplicateName"/> result rather than
    /// throwing.
    /// </summary>
    public async Task<PortalZoneCreateResult> TryCreateZoneAsync(
        Guid userId, string name, string? icon = null, CancellationToken ct = default)
    {
        if (userId == Guid.Empty)
        {
            return new PortalZoneCreateResult(PortalZoneCreateOutcome.NoUser, null);
        }

        // Null, empty or whitespace-only names are rejected. Longer names are cut to
        // ZoneNameMaxLength before the duplicate check, so two long names that share their first
        // 60 characters count as duplicates.
        if (!TryNormalizeZoneName(name, out var clean))
        {
            return new PortalZoneCreateResult(PortalZoneCreateOutcome.InvalidName, null);
        }

        // Names are compared in memory with OrdinalIgnoreCase, so "Work" and "work" clash whatever
        // collation the database uses.
        var taken = await _db.PortalZones
            .Where(z => z.UserId == userId)
            .Select(z => z.Name)
            .ToListAsync(ct);

        if (taken.Any(n => string.Equals(n, clean, StringComparison.OrdinalIgnoreCase)))
        {
            return new PortalZoneCreateResult(PortalZoneCreateOutcome.DuplicateName, null);
        }

        // Zone orders 1, 2 and 4 give the new zone order 5, and a user with no zones gets 1.
        var maxOrder = await _db.PortalZones
            .Where(z => z.UserId == userId)
            .MaxAsync(z => (int?)z.DisplayOrder, ct) ?? 0;

        var zone = new PortalZone
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            Name = clean,
            Icon = string.IsNullOrWhiteSpace(icon) ? null : icon.Trim(),
            DisplayOrder = maxOrder + 1,
            CreatedAt = DateTime.UtcNow,
        };

        _db.PortalZones.Add(zone);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("[PortalPreference] User {UserId} created zone {ZoneId} ({Name})",
            userId, zone.Id, zone.Name);

        return new PortalZoneCreateResult(PortalZoneCreateOutcome.Created, zone);
    }

    /// <summary>
    /// Deletes a zone, returning its apps to the Unfiled organizing bucket
    /// (<c>ZoneId</c> → <c>null</c>).
    /// </summary>
    public async Task<bool> DeleteZoneAsync(Guid userId, Guid zoneId, CancellationToken ct = default)
    {
        if (userId == Guid.Empty || zoneId == Guid.Empty)
        {
            return false;
        }

        // Matching on both id and owner makes another user's zone look the same as a missing one,
        // and both return false.
        var zone = await _db.PortalZones
            .FirstOrDefaultAsync(z => z.Id == zoneId && z.UserId == userId, ct);
        if (zone is null)
        {
            return false;
        }

        // Tracked (not bulk-update) so the audit timestamp lands — only the
        // caller's own preference rows in this zone are candidates.
        var members = await _db.PortalAppPreferences
            .Where(p => p.UserId == userId && p.ZoneId == zoneId)
            .ToListAsync(ct);

        // ZoneOrder is reset to 0 to match what AssignToZoneAsync writes for unfiled items.
        foreach (var member in members)
        {
            member.ZoneId = null;
            member.ZoneOrder = 0;
            member.UpdatedAt = DateTime.UtcNow;
        }

        // The unfiled members and the zone removal are written by one SaveChangesAsync call.
        _db.PortalZones.Remove(zone);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation(
            "[PortalPreference] User {UserId} deleted zone {ZoneId}; unfiled {Count} app(s)",
            userId, zoneId, members.Count);

        return true;
    }

    /// <summary>
    /// Files an app/bookmark under a zone (append at the end of that zone)
    /// or returns it to Unfiled when <paramref name="zoneId"/> is
    /// <c>null</c>. Returns false when the zone isn't the caller's.
    /// </summary>
    public async Task<bool> AssignToZoneAsync(
        Guid userId, string targetId, Guid? zoneId, CancellationToken ct = default)
    {
        var normalized = NormalizeTargetId(targetId);
        if (userId == Guid.Empty || normalized.Length == 0)
        {
            return false;
        }

        if (zoneId.HasValue)
        {
            // Ownership gate — never file an app under someone else's zone.
            var zoneOwned = await _db.PortalZones
                .AnyAsync(z => z.Id == zoneId.Value && z.UserId == userId, ct);
            if (!zoneOwned)
            {
                // A missing zone and another user's zone both take this path, and no preference
                // row is created for either.
                _logger.LogWarning(
                    "[PortalPreference] User {UserId} tried to file {AppId} under zone {ZoneId} they do not own",
                    userId, normalized, zoneId);
                return false;
            }
        }

        var pref = await GetOrCreateAsync(userId, normalized, ct);
        // Passing a null zoneId here unfiles the target.
        pref.ZoneId = zoneId;

        if (zoneId.HasValue)
        {
            // Append at end of the destination zone.
            var maxOrder = await _db.PortalAppPreferences
                .Where(p => p.UserId == userId && p.ZoneId == zoneId)
                .MaxAsync(p => (int?)p.ZoneOrder, ct) ?? 0;
            pref.ZoneOrder = maxOrder + 1;
        }
        else
        {
            pref.ZoneOrder = 0;
        }

        pref.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// The lookup matches userId and the already normalized AppId exactly. A new row is only added
    /// to the context, so it exists in the database only once the caller saves.
    /// </summary>
    private async Task<PortalAppPreference> GetOrCreateAsync(
        Guid userId, string normalizedTargetId, CancellationToken ct)
    {
        var existing = await _db.PortalAppPreferences
            .FirstOrDefaultAsync(p => p.UserId == userId && p.AppId == normalizedTargetId, ct);
        if (existing is not null)
        {
            return existing;
        }

        var pref = new PortalAppPreference
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            AppId = normalizedTargetId,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
        };
        _db.PortalAppPreferences.Add(pref);
        return pref;
    }

    /// <summary>
    /// Bookmark keys are trimmed and lower-cased here, and any other id takes the form
    /// PortalPreferenceKeys.ForApp returns. Every public entry point routes its target through this
    /// before lookup, so both forms reach storage the same way.
    /// </summary>
    private static string NormalizeTargetId(string targetId)
        => PortalPreferenceKeys.IsBookmark(targetId)
            ? targetId.Trim().ToLowerInvariant()
            : PortalPreferenceKeys.ForApp(targetId);

    /// <summary>
    /// Example: "  Team tools  " becomes "Team tools"; null or "   " returns false with clean set
    /// to an empty string.
    /// </summary>
    private static bool TryNormalizeZoneName(string? name, out string clean)
    {
        clean = (name ?? string.Empty).Trim();
        if (clean.Length == 0)
        {
            return false;
        }
        if (clean.Length > ZoneNameMaxLength)
        {
            clean = clean[..ZoneNameMaxLength];
        }
        return true;
    }
}

/// <summary>
/// Why zone creation did or didn't happen — the endpoint maps this to
/// HTTP status, keeping the service transport-agnostic.
/// </summary>
public enum PortalZoneCreateOutcome
{
    Created,
    /// <summary>
    /// Returned when the name is null, empty or whitespace after trimming.
    /// </summary>
    InvalidName,
    DuplicateName,
    /// <summary>
    /// Returned when the userId is Guid.Empty, before any name check or database access.
    /// </summary>
    NoUser,
}

/// <summary>Result envelope for <see cref="PortalAppPreferenceService.TryCreateZoneAsync"/>.</summary>
public sealed record PortalZoneCreateResult(PortalZoneCreateOutcome Outcome, PortalZone? Zone)
{
    /// <summary>
    /// Only the Created outcome carries a zone, and every other outcome is built with a null Zone.
    /// </summary>
    public bool Succeeded => Outcome == PortalZoneCreateOutcome.Created;
}
