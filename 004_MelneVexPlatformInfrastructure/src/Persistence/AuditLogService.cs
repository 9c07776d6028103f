/*
 * Adds audit entries to the database context and reads or deletes them by timestamp. Every write
 * saves at once, so each call is its own unit of work on the shared context.
 */
using MelneVex.Platform.Domain.Entities;
using MelneVex.Platform.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Platform.Infrastructure.Persistence;

public class AuditLogService : IAuditLogService
{
    private readonly MelneVexDbContext _db;

    public AuditLogService(MelneVexDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// The timestamp is always set here in UTC and never taken from the caller, so the UTC cutoffs
    /// below compare like with like.
    /// </summary>
    public async Task LogAsync(string action, string resourceType, string? resourceId = null, string? details = null, string? userId = null, string? ipAddress = null)
    {
        var entry = new AuditLogEntry
        {
            Action = action,
            ResourceType = resourceType,
            ResourceId = resourceId,
            Details = details,
            UserId = userId,
            IpAddress = ipAddress,
            Timestamp = DateTime.UtcNow
        };

        _db.AuditLogEntries.Add(entry);
        await _db.SaveChangesAsync();
    }

    public async Task<List<AuditLogEntry>> GetRecentAsync(int count = 100)
    {
        return await _db.AuditLogEntries
            .OrderByDescending(e => e.Timestamp)
            .Take(count)
            .ToListAsync();
    }

    public async Task<int> ClearOlderThanAsync(int days)
    {
        // Example: with days = 30, entries older than this moment thirty days ago are removed. A
        // negative value moves the cutoff into the future and removes every entry before it.
        var cutoff = DateTime.UtcNow.AddDays(-days);
        // Matching rows are loaded before removal, so the returned count is the number of entries
        // loaded and deleted.
        var old = await _db.AuditLogEntries
            .Where(e => e.Timestamp < cutoff)
            .ToListAsync();
        _db.AuditLogEntries.RemoveRange(old);
        await _db.SaveChangesAsync();
        return old.Count;
    }

    public async Task<int> EnforceRetentionPolicyAsync(int retentionDays)
    {
        // Uses the same rule as ClearOlderThanAsync: only entries strictly older than the cutoff
        // go, and an entry stamped exactly at the cutoff stays.
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
        var entries = await _db.AuditLogEntries.Where(e => e.Timestamp < cutoff).ToListAsync();
        _db.AuditLogEntries.RemoveRange(entries);
        await _db.SaveChangesAsync();
        return entries.Count;
    }
}
