/*
 * Lists, counts and appends identity audit records through the shared IdentityDbContext. Both the
 * listing and the count take the same filters: an exact category and a search term matched as a
 * substring of the action, actor e-mail, target id or details. Listing is newest first. AddAsync
 * only begins tracking; the row is written on the next save.
 */
using MelneVex.Identity.Domain.Audit;
using Microsoft.EntityFrameworkCore;

namespace MelneVex.Identity.Infrastructure.Persistence.Repositories;

public class AuditLogRepository : IAuditLogRepository
{
    private readonly IdentityDbContext _context;

    public AuditLogRepository(IdentityDbContext context)
    {
        _context = context;
    }

    public async Task<List<AuditLog>> ListAsync(string? category, string? searchTerm, int skip, int take, CancellationToken cancellationToken)
        => await Filter(category, searchTerm)
            .OrderByDescending(a => a.Timestamp)
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken);

    public async Task<int> CountAsync(string? category, string? searchTerm, CancellationToken cancellationToken)
        => await Filter(category, searchTerm).CountAsync(cancellationToken);

    public async Task AddAsync(AuditLog auditLog, CancellationToken cancellationToken)
        => await _context.AuditLogs.AddAsync(auditLog, cancellationToken);

    private IQueryable<AuditLog> Filter(string? category, string? searchTerm)
    {
        var query = _context.AuditLogs.AsNoTracking();

        if (!string.IsNullOrWhiteSpace(category))
            query = query.Where(a => a.Category == category);

        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            var term = searchTerm.Trim();
            query = query.Where(a =>
                a.Action.Contains(term) ||
                (a.ActorEmail != null && a.ActorEmail.Contains(term)) ||
                (a.TargetId != null && a.TargetId.Contains(term)) ||
                (a.Details != null && a.Details.Contains(term)));
        }

        return query;
    }
}
