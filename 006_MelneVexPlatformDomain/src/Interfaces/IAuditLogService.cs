/*
 * Contract for writing audit entries and for reading or pruning them; only the action and resource
 * type are required when logging.
 */
using MelneVex.Platform.Domain.Entities;

namespace MelneVex.Platform.Domain.Interfaces;

public interface IAuditLogService
{
    Task LogAsync(string action, string resourceType, string? resourceId = null, string? details = null, 
                  string? userId = null, string? ipAddress = null);
    Task<List<AuditLogEntry>> GetRecentAsync(int count = 100);
    Task<int> ClearOlderThanAsync(int days);
    Task<int> EnforceRetentionPolicyAsync(int retentionDays);
}
