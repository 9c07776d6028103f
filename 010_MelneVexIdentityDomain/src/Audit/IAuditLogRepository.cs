/*
 * Storage contract for audit logs: filtered paged listing, a count over the same filters, and
 * appending entries.
 */
namespace MelneVex.Identity.Domain.Audit;

public interface IAuditLogRepository
{
    Task<List<AuditLog>> ListAsync(string? category, string? searchTerm, int skip, int take, CancellationToken cancellationToken);
    Task<int> CountAsync(string? category, string? searchTerm, CancellationToken cancellationToken);
    Task AddAsync(AuditLog auditLog, CancellationToken cancellationToken);
}
