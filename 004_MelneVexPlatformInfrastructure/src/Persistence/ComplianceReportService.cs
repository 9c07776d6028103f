/*
 * Summarises audit log entries over a time window into counts of logins, failed logins, reads,
 * writes and deletions, plus the users seen and a list of failed-login events. All matching
 * entries are loaded once, ordered by time, and every figure is computed in memory from that one
 * list, so the figures stay consistent with each other.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace MelneVex.Platform.Infrastructure.Persistence;

/// <summary>
/// Every count comes from the same entry list; GeneratedAt defaults to the moment the object is
/// built.
/// </summary>
public class ComplianceReport
{
    public DateTime PeriodStart { get; init; }
    public DateTime PeriodEnd { get; init; }
    public int TotalEvents { get; init; }
    public int LoginEvents { get; init; }
    public int FailedLogins { get; init; }
    public int DataAccessEvents { get; init; }
    public int DataModificationEvents { get; init; }
    public int DeletionEvents { get; init; }
    public DateTime GeneratedAt { get; init; } = DateTime.UtcNow;
    public List<string> ActiveUsers { get; init; } = new();
    public List<SecurityEvent> SecurityEvents { get; init; } = new();
}

/// <summary>
/// One failed login found in the audit log; User falls back to "Unknown" when the entry has no user
/// id.
/// </summary>
public class SecurityEvent
{
    public DateTime Timestamp { get; init; }
    public string Type { get; init; } = "";
    public string User { get; init; } = "";
    public string Details { get; init; } = "";
}

public class ComplianceReportService : IComplianceReportService
{
    private readonly MelneVexDbContext _context;
    private readonly ILogger<ComplianceReportService> _logger;

    public ComplianceReportService(MelneVexDbContext context, ILogger<ComplianceReportService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<ComplianceReport> GenerateReportAsync(DateTime from, DateTime to)
    {
        // Both ends of the window are inclusive. Stored timestamps are written in UTC, so from and
        // to are compared against UTC values as given.
        var logs = await _context.AuditLogEntries
            .Where(e => e.Timestamp >= from && e.Timestamp <= to)
            .OrderBy(e => e.Timestamp)
            .ToListAsync();

        var report = new ComplianceReport
        {
            PeriodStart = from,
            PeriodEnd = to,
            TotalEvents = logs.Count,
            LoginEvents = logs.Count(e => e.Action.Equals("Login", StringComparison.OrdinalIgnoreCase)),
            FailedLogins = logs.Count(e => e.Action.Equals("Login", StringComparison.OrdinalIgnoreCase) && e.Details?.Contains("failed", StringComparison.OrdinalIgnoreCase) == true),
            DataAccessEvents = logs.Count(e => e.Action.Equals("View", StringComparison.OrdinalIgnoreCase) || e.Action.Equals("Read", StringComparison.OrdinalIgnoreCase)),
            DataModificationEvents = logs.Count(e => e.Action.Equals("Create", StringComparison.OrdinalIgnoreCase) || e.Action.Equals("Update", StringComparison.OrdinalIgnoreCase)),
            DeletionEvents = logs.Count(e => e.Action.Equals("Delete", StringComparison.OrdinalIgnoreCase)),
            ActiveUsers = logs.Select(e => e.UserId).Distinct().Where(u => !string.IsNullOrEmpty(u)).ToList()!,
            SecurityEvents = logs
                .Where(e => e.Action.Equals("Login", StringComparison.OrdinalIgnoreCase) && e.Details?.Contains("failed", StringComparison.OrdinalIgnoreCase) == true)
                .Select(e => new SecurityEvent
                {
                    Timestamp = e.Timestamp,
                    Type = "Failed Login",
                    User = e.UserId ?? "Unknown",
                    Details = e.Details ?? ""
                })
                .ToList()
        };

        _logger.LogInformation("Compliance report generated: {TotalEvents} events, {FailedLogins} failed logins", report.TotalEvents, report.FailedLogins);
        return report;
    }
}
