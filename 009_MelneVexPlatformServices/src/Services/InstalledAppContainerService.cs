/*
 * Keeps database bookkeeping of which containers belong to which installed-app instance, all
 * through one EF Core context. RecordAsync upserts a row keyed by container id.
 * ListForInstanceAsync reads the rows for one instance or for all of them. The two remove methods
 * delete rows by container id or by instance. Every write method calls SaveChangesAsync itself, so
 * each call commits on its own and callers need no extra save step.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Services.Services;

/// <summary>
/// Persistent mapping of installed apps to their Docker containers. Replaces
/// the compose-project-name guessing that the Add/Remove UX relied on —
/// after this ships, container lifecycle is tracked in postgres instead of
/// inferred from <c>com.docker.compose.project</c> labels.
///
/// See MelneVex.Platform.Domain.Entities.InstalledAppContainer for design notes.
/// </summary>
public class InstalledAppContainerService
{
    /// <summary>
    /// All methods read and write through this one context, and its change tracker holds the rows
    /// that RecordAsync and the remove methods load until their save.
    /// </summary>
    private readonly MelneVexDbContext _db;
    private readonly ILogger<InstalledAppContainerService> _logger;

    public InstalledAppContainerService(MelneVexDbContext db, ILogger<InstalledAppContainerService> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Inserts or updates a row for a specific Docker container. Idempotent on
    /// containerId — re-running for the same container just refreshes
    /// LastSeenAt and any of the metadata that may have changed.
    /// </summary>
    public async Task RecordAsync(string instanceId, string appId, string containerId, string containerName, string? composeProject, string? image, CancellationToken ct = default)
    {
        // The lookup uses ContainerId only, so a container that moves to another instance or app
        // id has its existing row rewritten instead of getting a second row.
        var existing = await _db.InstalledAppContainers
            .FirstOrDefaultAsync(c => c.ContainerId == containerId, ct);

        if (existing is not null)
        {
            existing.InstanceId = instanceId;
            existing.AppId = appId;
            existing.ContainerName = containerName;
            existing.ComposeProject = composeProject;
            existing.Image = image;
            // CreatedAt and ContainerId keep their stored values; only the metadata and the
            // last-seen time change.
            existing.LastSeenAt = DateTime.UtcNow;
            _db.InstalledAppContainers.Update(existing);
        }
        else
        {
            _db.InstalledAppContainers.Add(new InstalledAppContainer
            {
                InstanceId = instanceId,
                AppId = appId,
                ContainerId = containerId,
                ContainerName = containerName,
                ComposeProject = composeProject,
                Image = image,
                CreatedAt = DateTime.UtcNow,
                LastSeenAt = DateTime.UtcNow,
            });
        }

        // Commits the insert or update at once, so each call writes on its own.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>All container records for one installed-app instance. Used by
    /// orphan/removal flows to enumerate candidate targets.</summary>
    public Task<List<InstalledAppContainer>> ListForInstanceAsync(string? instanceId, CancellationToken ct = default)
    {
        // AsNoTracking means edits made to the returned entities are not picked up by a later
        // SaveChangesAsync on this context.
        IQueryable<InstalledAppContainer> q = _db.InstalledAppContainers.AsNoTracking();
        // A null, empty or whitespace instanceId applies no filter and returns every row in the
        // table, oldest CreatedAt first.
        if (!string.IsNullOrWhiteSpace(instanceId))
            q = q.Where(c => c.InstanceId == instanceId);
        return q.OrderBy(c => c.CreatedAt).ToListAsync(ct);
    }

    /// <summary>Removes table rows for a set of Docker container IDs (Sentinel / operator purge).</summary>
    public async Task<int> RemoveByContainerIdsAsync(IEnumerable<string> containerIds, CancellationToken ct = default)
    {
        // Duplicate ids are dropped case-insensitively before the query. An empty input returns 0
        // without touching the database.
        var ids = containerIds.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (ids.Count == 0)
            return 0;

        // Ids with no matching row are ignored, so the returned count can be lower than the number
        // of ids passed in.
        var rows = await _db.InstalledAppContainers
            .Where(c => ids.Contains(c.ContainerId))
            .ToListAsync(ct);

        _db.InstalledAppContainers.RemoveRange(rows);
        return await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Removes all records for an instance. Called from DeleteAsync after
    /// the actual containers have been torn down — the records are just
    /// bookkeeping over Docker state, so once the containers are gone these
    /// rows become stale.
    /// </summary>
    public async Task RemoveForInstanceAsync(string instanceId, CancellationToken ct = default)
    {
        var records = await _db.InstalledAppContainers
            .Where(c => c.InstanceId == instanceId)
            .ToListAsync(ct);

        // When the instance has no rows, nothing is saved and nothing is logged.
        if (records.Count == 0) return;

        _db.InstalledAppContainers.RemoveRange(records);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation(
            "[InstalledAppContainer] Removed {Count} container record(s) for instance {InstanceId}",
            records.Count, instanceId);
    }
}
