/*
 * Writes one audit row per publish attempt and answers operator queries over those rows. LogAsync
 * persists through the shared context and never throws. ListAsync and GetStatsAsync both build
 * their queries from ApplyFilter, which chains the extension helpers at the bottom, and shape rows
 * with the shared Projection so both return the same entry type. All reads are untracked.
 */
using MelneVex.Identity.Domain.SsoEvents;
using MelneVex.Identity.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;

namespace MelneVex.Identity.Infrastructure.Services;

/// <summary>
/// Aggregate counters and most recent entries for the SSO publish log.
/// </summary>
public sealed record SsoEventPublishStats
{
    public int Total { get; init; }
    public int SuccessCount { get; init; }
    public int FailureCount { get; init; }
    /// <summary>
    /// LastFailure and LastSuccess honor the subject and time filters but not the success filter,
    /// while LastPublish honors all three; the health flag compares the first two, so a success and
    /// failure with equal timestamps count as unhealthy.
    /// </summary>
    public SsoEventPublishLogEntry? LastFailure { get; init; }
    public SsoEventPublishLogEntry? LastSuccess { get; init; }
    public SsoEventPublishLogEntry? LastPublish { get; init; }

    /// <summary>True when there was no failure, or the latest success is newer than the latest failure.</summary>
    public bool IsPublishingHealthy =>
        LastFailure is null || (LastSuccess is not null && LastSuccess.Timestamp > LastFailure.Timestamp);
}

/// <summary>
/// Persists and queries the audit log of SSO event publishes.
/// </summary>
public sealed class SsoEventPublishLogService
{
    /// <summary>
    /// SaveChangesAsync in LogAsync saves every pending change this context tracks, not only the
    /// new log row.
    /// </summary>
    private readonly IdentityDbContext _db;
    private readonly ILogger<SsoEventPublishLogService> _logger;

    public SsoEventPublishLogService(IdentityDbContext db, ILogger<SsoEventPublishLogService> logger)
    {
        _db     = db;
        _logger = logger;
    }

    /// <summary>
    /// Any failure in creating or saving the row, including cancellation through ct, is caught and
    /// logged, so callers can await this after a publish without their own try block.
    /// </summary>
    public async Task LogAsync(
        string subject,
        string? payloadSummary,
        string? payloadJson,
        bool success,
        string? errorMessage,
        long durationMs,
        long? sequence,
        CancellationToken ct = default)
    {
        try
        {
            var entry = SsoEventPublishLog.Create(
                subject, payloadSummary, payloadJson, success, errorMessage, durationMs, sequence);
            _db.SsoEventPublishLogs.Add(entry);
            await _db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            // OBSERVABILITY MUST NOT TAKE THE WRITER DOWN. We'd rather lose an audit row than
            // surface a persistence error to the caller.
            _logger.LogError(ex,
                "[SsoEventPublishLog] Failed to persist publish log for {Subject}. " +
                "The NATS publish itself was not affected.", subject);
        }
    }

    public async Task<SsoEventPublishLogPage> ListAsync(
        SsoEventSubjectFilter subject = SsoEventSubjectFilter.All,
        SsoEventSuccessFilter success = SsoEventSuccessFilter.All,
        DateTime? fromUtc             = null,
        DateTime? toUtc               = null,
        int page                      = 1,
        int pageSize                  = 50,
        CancellationToken ct          = default)
    {
        // Clamps paging input: page below 1 becomes 1, pageSize below 1 falls back to 50 and above
        // 200 is capped, so pageSize 500 becomes 200.
        if (page < 1)      page     = 1;
        if (pageSize < 1)  pageSize = 50;
        if (pageSize > 200) pageSize = 200;

        var query = ApplyFilter(_db.SsoEventPublishLogs.AsNoTracking(), subject, success, fromUtc, toUtc);

        // Total counts filtered rows before paging; page 3 with pageSize 50 skips the 100 newest
        // rows and returns rows 101 to 150, and a page past the end returns empty items with the
        // real total.
        var total = await query.CountAsync(ct);
        var items = await query
            .OrderByDescending(e => e.Timestamp)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(Projection)
            .ToListAsync(ct);

        return new SsoEventPublishLogPage { Items = items, Total = total, Page = page, PageSize = pageSize };
    }

    public async Task<SsoEventPublishStats> GetStatsAsync(
        SsoEventSubjectFilter subject = SsoEventSubjectFilter.All,
        SsoEventSuccessFilter success = SsoEventSuccessFilter.All,
        DateTime? fromUtc             = null,
        DateTime? toUtc               = null,
        CancellationToken ct          = default)
    {
        var query = ApplyFilter(_db.SsoEventPublishLogs.AsNoTracking(), subject, success, fromUtc, toUtc);

        // Counts respect every filter including success, so filtering on Failed gives SuccessCount
        // 0; failures are derived, e.g. total 10 with 7 successes gives 3.
        var total        = await query.CountAsync(ct);
        var successCount = await query.CountAsync(e => e.Success, ct);
        var failureCount = total - successCount;

        // These two lookups start from the full table and skip ApplySuccess, so each is found even
        // when the success filter excludes it; null when none exists for that subject and window.
        var lastFailure = await _db.SsoEventPublishLogs.AsNoTracking()
            .Where(e => !e.Success)
            .ApplyTimeWindow(fromUtc, toUtc)
            .ApplySubject(subject)
            .OrderByDescending(e => e.Timestamp)
            .Select(Projection)
            .FirstOrDefaultAsync(ct);

        var lastSuccess = await _db.SsoEventPublishLogs.AsNoTracking()
            .Where(e => e.Success)
            .ApplyTimeWindow(fromUtc, toUtc)
            .ApplySubject(subject)
            .OrderByDescending(e => e.Timestamp)
            .Select(Projection)
            .FirstOrDefaultAsync(ct);

        // Newest row of the fully filtered query, or null when nothing matches.
        var lastOverall = await query
            .OrderByDescending(e => e.Timestamp)
            .Select(Projection)
            .FirstOrDefaultAsync(ct);

        return new SsoEventPublishStats
        {
            Total        = total,
            SuccessCount = successCount,
            FailureCount = failureCount,
            LastFailure  = lastFailure,
            LastSuccess  = lastSuccess,
            LastPublish  = lastOverall,
        };
    }

    /// <summary>
    /// Applies the user-chosen filters in order: time window first, then subject (string prefix),
    /// then success (boolean).
    /// </summary>
    private static IQueryable<SsoEventPublishLog> ApplyFilter(
        IQueryable<SsoEventPublishLog> q,
        SsoEventSubjectFilter subject,
        SsoEventSuccessFilter success,
        DateTime? fromUtc,
        DateTime? toUtc)
        => q.ApplyTimeWindow(fromUtc, toUtc)
            .ApplySubject(subject)
            .ApplySuccess(success);

    /// <summary>
    /// Projection from entity to read-DTO, translated by EF into the SQL select. Built once
    /// (static readonly) and re-used across every list / stats query.
    /// </summary>
    private static readonly Expression<Func<SsoEventPublishLog, SsoEventPublishLogEntry>> Projection = e =>
        new SsoEventPublishLogEntry
        {
            Id             = e.Id,
            Subject        = e.Subject,
            PayloadSummary = e.PayloadSummary,
            PayloadJson    = e.PayloadJson,
            Success        = e.Success,
            ErrorMessage   = e.ErrorMessage,
            DurationMs     = e.DurationMs,
            Sequence       = e.Sequence,
            Timestamp      = e.Timestamp,
        };
}

/// <summary>
/// Composable filter helpers for publish log queries.
/// </summary>
internal static class SsoEventPublishLogQueryExtensions
{
    /// <summary>
    /// Both bounds are inclusive and each applies only when given; two nulls leave the query
    /// unchanged.
    /// </summary>
    public static IQueryable<SsoEventPublishLog> ApplyTimeWindow(
        this IQueryable<SsoEventPublishLog> q, DateTime? fromUtc, DateTime? toUtc)
    {
        if (fromUtc.HasValue) q = q.Where(e => e.Timestamp >= fromUtc.Value);
        if (toUtc.HasValue)   q = q.Where(e => e.Timestamp <= toUtc.Value);
        return q;
    }

    /// <summary>
    /// Matching is by prefix including the dot, so a subject of exactly "ROLES" does not match; All
    /// and any other value pass every row.
    /// </summary>
    public static IQueryable<SsoEventPublishLog> ApplySubject(
        this IQueryable<SsoEventPublishLog> q, SsoEventSubjectFilter subject)
        => subject switch
        {
            SsoEventSubjectFilter.Roles => q.Where(e => e.Subject.StartsWith("ROLES.")),
            SsoEventSubjectFilter.Users => q.Where(e => e.Subject.StartsWith("USERS.")),
            _                           => q,
        };

    /// <summary>
    /// All or any unlisted value adds no condition.
    /// </summary>
    public static IQueryable<SsoEventPublishLog> ApplySuccess(
        this IQueryable<SsoEventPublishLog> q, SsoEventSuccessFilter success)
        => success switch
        {
            SsoEventSuccessFilter.Success => q.Where(e => e.Success),
            SsoEventSuccessFilter.Failed  => q.Where(e => !e.Success),
            _                             => q,
        };
}
